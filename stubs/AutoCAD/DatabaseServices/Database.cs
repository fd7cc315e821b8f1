// Stand-in for the AutoCAD API: the drawing database, held in memory. Objects are kept by handle; each new
// database has the standard symbol tables and records (*Model_Space, *Paper_Space, layer 0, linetypes ByBlock,
// ByLayer and Continuous, text and dimension style Standard, regapp ACAD, viewport *Active), the named objects
// dictionary (ACAD_LAYOUT with Model and Layout1, ACAD_GROUP, ACAD_MLEADERSTYLE, ACAD_TABLESTYLE,
// ACAD_PLOTSETTINGS) and its header values. ReadDwgFile replaces all of it with what the file holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        internal Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        internal long NextHandle = 1;
        internal ObjectFields Header = new ObjectFields();
        private TransactionManager _tm;

        /// <summary>
        /// Both arguments are ignored in this stub: the standard tables, dictionaries and header
        /// values are always built. In AutoCAD, passing false for buildDefaultDrawing gives an
        /// empty database, the usual first step before ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            _tm = new TransactionManager(this);
            BuildDefaults();
            Tdcreate = Tdupdate = DateTime.Now;
        }

        public virtual TransactionManager TransactionManager => _tm;

        // --- events ---
        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;
        public event ObjectEventHandler ObjectUnappended;
        public event ObjectEventHandler ObjectReappended;
        public event DatabaseIOEventHandler BeginSave;
        public event DatabaseIOEventHandler SaveComplete;
        public event EventHandler DatabaseToBeDestroyed;

        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
        internal void RaiseErased(DBObject o, bool erased)
        {
            ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erased));
            if (erased && o is Layout lay) LayoutManager.Current.Removed(lay);
        }
        internal void RaiseBeginSave(string path) => BeginSave?.Invoke(this, new DatabaseIOEventArgs(path));
        internal void RaiseSaveComplete(string path) => SaveComplete?.Invoke(this, new DatabaseIOEventArgs(path));

        // --- objects ---
        // Puts obj into this database under a new handle, owned by owner; the top transaction takes it as new.
        internal ObjectId AddObject(DBObject obj, ObjectId owner, bool notify = true)
        {
            if (obj.Db != null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            obj.Db = this;
            obj.HandleField = new Handle(NextHandle++);
            obj.OwnerIdField = owner;
            obj.Erased = false;
            Objects[obj.HandleField.Value] = obj;
            _tm.TrackAppended(obj, owner.Target);
            if (notify) RaiseAppended(obj);
            return obj.ObjectId;
        }

        internal void RaiseAppended(DBObject obj)
        {
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        }

        // Takes an object added by an aborted transaction out again.
        internal void Unappend(DBObject obj)
        {
            ObjectUnappended?.Invoke(this, new ObjectEventArgs(obj));
            if (obj.OwnerIdField.Target is DBObject owner && owner.Db == this) owner.ForgetOwned(obj.ObjectId);
            Objects.Remove(obj.HandleField.Value);
            obj.Db = null;
            obj.WriteOpens = 0;
        }

        // Puts an object read from a file in place under its own handle.
        internal void Restore(DBObject obj, long handle, ObjectId owner)
        {
            obj.Db = this;
            obj.HandleField = new Handle(handle);
            obj.OwnerIdField = owner;
            Objects[handle] = obj;
            if (handle >= NextHandle) NextHandle = handle + 1;
        }

        internal IEnumerable<DBObject> Live => Objects.Values.Where(o => !o.Erased);

        /// <summary>
        /// This stub ignores createIfNotFound and identifier, so a handle with no object always
        /// throws UnknownHandle. In AutoCAD, passing true for createIfNotFound gives an id for the
        /// handle instead of failing.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (Objects.TryGetValue(objHandle.Value, out var o)) return o.ObjectId;
            throw new Runtime.Exception(ErrorStatus.UnknownHandle);
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = Objects.TryGetValue(handle.Value, out var o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        public Handle Handseed
        {
            get => new Handle(NextHandle);
            set { if (value.Value > NextHandle) NextHandle = value.Value; }
        }

        // --- tables and dictionaries ---
        internal ObjectId BlockTableIdField, LayerTableIdField, LinetypeTableIdField, TextStyleTableIdField, DimStyleTableIdField,
            RegAppTableIdField, UcsTableIdField, ViewTableIdField, ViewportTableIdField, NodIdField;

        public ObjectId BlockTableId => BlockTableIdField;
        public ObjectId LayerTableId => LayerTableIdField;
        public ObjectId LinetypeTableId => LinetypeTableIdField;
        public ObjectId TextStyleTableId => TextStyleTableIdField;
        public ObjectId DimStyleTableId => DimStyleTableIdField;
        public ObjectId RegAppTableId => RegAppTableIdField;
        public ObjectId UcsTableId => UcsTableIdField;
        public ObjectId ViewportTableId => ViewportTableIdField;
        public ObjectId NamedObjectsDictionaryId => NodIdField;
        public ObjectId LayoutDictionaryId => NodEntry("ACAD_LAYOUT");
        public ObjectId GroupDictionaryId => NodEntry("ACAD_GROUP");
        public ObjectId MLeaderStyleDictionaryId => NodEntry("ACAD_MLEADERSTYLE");
        public ObjectId TableStyleDictionaryId => NodEntry("ACAD_TABLESTYLE");
        public ObjectId PlotSettingsDictionaryId => NodEntry("ACAD_PLOTSETTINGS");

        internal T Get<T>(ObjectId id) where T : DBObject => (T)id.Target;
        internal BlockTable BlockTable => Get<BlockTable>(BlockTableIdField);
        internal LayerTable LayerTable => Get<LayerTable>(LayerTableIdField);
        internal DBDictionary Nod => Get<DBDictionary>(NodIdField);

        // The named objects dictionary's entry under key, made (as an empty dictionary) when missing.
        internal ObjectId NodEntry(string key)
        {
            var nod = Nod;
            if (nod.Contains(key)) return nod.GetAt(key);
            var d = new DBDictionary();
            return nod.SetAt(key, d);
        }

        internal ObjectId SymbolId(ObjectId tableId, string name)
        {
            var t = Get<SymbolTable>(tableId);
            return t.Has(name) ? t[name] : ObjectId.Null;
        }

        public ObjectId LayerZero => SymbolId(LayerTableIdField, "0");
        internal ObjectId ContinuousLinetype => SymbolId(LinetypeTableIdField, "Continuous");
        public ObjectId ByLayerLinetype => SymbolId(LinetypeTableIdField, "ByLayer");
        internal ObjectId ByBlockLinetype => SymbolId(LinetypeTableIdField, "ByBlock");

        // The space new entities go to: model space with TILEMODE on, else the current layout's block.
        public ObjectId CurrentSpaceId
        {
            get
            {
                if (TileMode) return SymbolId(BlockTableIdField, BlockTableRecord.ModelSpace);
                var lay = LayoutManager.LayoutIdIn(this, CurrentLayoutName);
                return lay.IsNull ? SymbolId(BlockTableIdField, BlockTableRecord.PaperSpace) : ((Layout)lay.Target).BlockTableRecordId;
            }
        }

        private void BuildDefaults()
        {
            var nod = new DBDictionary();
            NodIdField = AddObject(nod, ObjectId.Null);
            BlockTableIdField = AddObject(new BlockTable(), NodIdField);
            LayerTableIdField = AddObject(new LayerTable(), NodIdField);
            LinetypeTableIdField = AddObject(new LinetypeTable(), NodIdField);
            TextStyleTableIdField = AddObject(new TextStyleTable(), NodIdField);
            DimStyleTableIdField = AddObject(new DimStyleTable(), NodIdField);
            RegAppTableIdField = AddObject(new RegAppTable(), NodIdField);
            UcsTableIdField = AddObject(new UcsTable(), NodIdField);
            ViewTableIdField = AddObject(new ViewTable(), NodIdField);
            ViewportTableIdField = AddObject(new ViewportTable(), NodIdField);
            foreach (var id in new[] { BlockTableIdField, LayerTableIdField, LinetypeTableIdField, TextStyleTableIdField, DimStyleTableIdField, RegAppTableIdField, UcsTableIdField, ViewTableIdField, ViewportTableIdField })
                id.Target.OwnerIdField = ObjectId.Null;

            var lt = Get<LinetypeTable>(LinetypeTableIdField);
            lt.Add(new LinetypeTableRecord { Name = "ByBlock" });
            lt.Add(new LinetypeTableRecord { Name = "ByLayer" });
            lt.Add(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            var layer0 = new LayerTableRecord { Name = "0" };
            LayerTable.Add(layer0);
            Get<TextStyleTable>(TextStyleTableIdField).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt", TextSize = 0 });
            Get<DimStyleTable>(DimStyleTableIdField).Add(new DimStyleTableRecord { Name = "Standard" });
            Get<RegAppTable>(RegAppTableIdField).Add(new RegAppTableRecord { Name = "ACAD" });
            Get<ViewportTable>(ViewportTableIdField).Add(new ViewportTableRecord { Name = "*Active" });

            var bt = BlockTable;
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            bt.Add(ms);
            bt.Add(ps);
            NodEntry("ACAD_GROUP");
            var layouts = Get<DBDictionary>(NodEntry("ACAD_LAYOUT"));
            var model = new Layout { LayoutName = "Model", TabOrder = 0 };
            model.SetModelType(true);
            model.AttachTo(layouts.SetAt("Model", model), ms);
            var l1 = new Layout { LayoutName = "Layout1", TabOrder = 1 };
            l1.AttachTo(layouts.SetAt("Layout1", l1), ps);
            var mls = new MLeaderStyle();
            var mlsId = Get<DBDictionary>(NodEntry("ACAD_MLEADERSTYLE")).SetAt("Standard", mls);
            mls.SetName("Standard");
            var ts = new TableStyle();
            var tsId = Get<DBDictionary>(NodEntry("ACAD_TABLESTYLE")).SetAt("Standard", ts);
            ts.SetName("Standard");
            NodEntry("ACAD_PLOTSETTINGS");

            Header.Set("CLAYER", layer0.ObjectId);
            Header.Set("TEXTSTYLE", SymbolId(TextStyleTableIdField, "Standard"));
            Header.Set("DIMSTYLE", SymbolId(DimStyleTableIdField, "Standard"));
            Header.Set("CTABLESTYLE", tsId);
            Header.Set("CMLEADERSTYLE", mlsId);
            Header.Set("CTAB", "Model");
        }

        // --- header values ---
        private T H<T>(string key, T fallback) => Header.Get(key, fallback);
        private void HSet(string key, object value) => Header.Set(key, value);

        public UnitsValue Insunits { get => H("INSUNITS", UnitsValue.Millimeters); set => HSet("INSUNITS", value); }
        public MeasurementValue Measurement { get => H("MEASUREMENT", MeasurementValue.Metric); set => HSet("MEASUREMENT", value); }
        public double Ltscale { get => H("LTSCALE", 1.0); set => HSet("LTSCALE", value); }
        public bool Psltscale { get => H("PSLTSCALE", true); set => HSet("PSLTSCALE", value); }
        public double Textsize { get => H("TEXTSIZE", 2.5); set => HSet("TEXTSIZE", value); }
        public ObjectId Clayer { get => H("CLAYER", LayerZero); set => HSet("CLAYER", value); }
        public ObjectId Textstyle { get => H("TEXTSTYLE", ObjectId.Null); set => HSet("TEXTSTYLE", value); }
        public ObjectId Dimstyle { get => H("DIMSTYLE", ObjectId.Null); set => HSet("DIMSTYLE", value); }
        public ObjectId Tablestyle { get => H("CTABLESTYLE", ObjectId.Null); set => HSet("CTABLESTYLE", value); }
        public ObjectId MLeaderstyle { get => H("CMLEADERSTYLE", ObjectId.Null); set => HSet("CMLEADERSTYLE", value); }
        public bool TileMode { get => H("TILEMODE", true); set => HSet("TILEMODE", value); }
        // The extents of what model space holds now; the stored values when it holds nothing measurable.
        public Point3d Extmin { get => ModelExtents()?.MinPoint ?? H("EXTMIN", new Point3d(1e20, 1e20, 1e20)); set => HSet("EXTMIN", value); }
        /// <summary>
        /// Here both extents are recomputed from the visible model space entities on every read,
        /// and the stored header value is used only when none has measurable extents. AutoCAD
        /// returns the stored EXTMIN and EXTMAX values, which change only when the extents are
        /// updated, for example by UpdateExt.
        /// </summary>
        public Point3d Extmax { get => ModelExtents()?.MaxPoint ?? H("EXTMAX", new Point3d(-1e20, -1e20, -1e20)); set => HSet("EXTMAX", value); }

        private Extents3d? ModelExtents()
        {
            var ms = SymbolId(BlockTableIdField, BlockTableRecord.ModelSpace).Target as BlockTableRecord;
            Extents3d? all = null;
            foreach (var e in ms.Entities.Where(i => !i.IsErased).Select(i => i.Target).OfType<Entity>())
            {
                Extents3d x;
                try { x = e.GeometricExtents; }
                catch (Runtime.Exception) { continue; }
                if (all == null) all = x; else { var a = all.Value; a.AddExtents(x); all = a; }
            }
            return all;
        }
        public Point3d Insbase { get => H("INSBASE", Point3d.Origin); set => HSet("INSBASE", value); }
        public Vector3d Ucsxdir { get => H("UCSXDIR", Vector3d.XAxis); set => HSet("UCSXDIR", value); }
        public Vector3d Ucsydir { get => H("UCSYDIR", Vector3d.YAxis); set => HSet("UCSYDIR", value); }
        public DateTime Tdcreate { get => H("TDCREATE", DateTime.MinValue); set => HSet("TDCREATE", value); }
        public DateTime Tdupdate { get => H("TDUPDATE", DateTime.MinValue); set => HSet("TDUPDATE", value); }
        // Editing time: what the file had plus the time since it was made or read.
        internal DateTime OpenedAt = DateTime.Now;
        public TimeSpan Tdindwg
        {
            get => new TimeSpan(H("TDINDWG", 0L)) + (DateTime.Now - OpenedAt);
            set { HSet("TDINDWG", value.Ticks); OpenedAt = DateTime.Now; }
        }
        internal string CurrentLayoutName { get => H("CTAB", "Model"); set => HSet("CTAB", value); }

        public AnnotationScale Cannoscale
        {
            get => ObjectContextManager.Scales.Find(H("CANNOSCALE", "1:1")) ?? (AnnotationScale)ObjectContextManager.Scales.First();
            set => HSet("CANNOSCALE", value.Name);
        }

        private ObjectContextManager _contexts;
        public ObjectContextManager ObjectContextManager => _contexts ?? (_contexts = new ObjectContextManager(this));

        private LayerStateManager _layerStates;
        public LayerStateManager LayerStateManager => _layerStates ?? (_layerStates = new LayerStateManager(this));

        private DatabaseSummaryInfo _summary;
        public DatabaseSummaryInfo SummaryInfo
        {
            get => _summary ?? (_summary = DatabaseSummaryInfo.From(Header.GetFields("SUMMARY")));
            set { _summary = value; Header.Set("SUMMARY", value.ToFields()); }
        }

        public System.Drawing.Bitmap ThumbnailBitmap { get; set; }

        protected override void Dispose(bool disposing)
        {
            DatabaseToBeDestroyed?.Invoke(this, EventArgs.Empty);
            CloseInput(true);
            if (HostApplicationServices.WorkingDatabase == this) HostApplicationServices.WorkingDatabase = null;
            base.Dispose(disposing);
        }
    }
}
