// Stand-in for the AutoCAD API: page setups, layouts and the layout manager. Layouts live in the ACAD_LAYOUT
// dictionary, each tied to its block (model space, or a paper space block). As in the host, the current paper
// layout's block is the one named *Paper_Space; switching layouts swaps the names.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class PlotSettings
    {
        public PlotSettings(bool modelType) { SetModelType(modelType); }
        protected internal PlotSettings() { }

        public bool ModelType => GetVar("ModelType", false);
        internal void SetModelType(bool model) => SetVar("ModelType", model);

        public string CanonicalMediaName => GetVar("Media", "ISO_full_bleed_A3_(420.00_x_297.00_MM)");
        public string CurrentStyleSheet { get => GetVar("StyleSheet", ""); internal set => SetVar("StyleSheet", value); }
        public Point2d PlotPaperSize => GetVar("PaperSize", new Point2d(420, 297));
        public PlotPaperUnit PlotPaperUnits => GetVar("PaperUnits", PlotPaperUnit.Millimeters);
        public Point2d PlotOrigin => GetVar("Origin", Point2d.Origin);
        public PlotRotation PlotRotation => GetVar("Rotation", PlotRotation.Degrees000);
        public Extents2d PlotPaperMargins => new Extents2d(GetVar("MarginMin", Point2d.Origin), GetVar("MarginMax", Point2d.Origin));
        public bool PlotPlotStyles { get => GetVar("PlotStyles", true); set => SetVar("PlotStyles", value); }
        public bool PlotTransparency { get => GetVar("PlotTransparency", false); set => SetVar("PlotTransparency", value); }

        // Takes over the other page setup's plot settings (not its name or what it belongs to).
        public void CopyFrom(PlotSettings source)
        {
            AssertWriteEnabled();
            foreach (var key in PageKeys) SetVar(key, source.GetVar<object>(key, null));
        }

        private static readonly string[] PageKeys = { "Media", "StyleSheet", "PaperSize", "PaperUnits", "Origin", "Rotation", "MarginMin", "MarginMax",
            "PlotStyles", "PlotTransparency" };
    }

    public partial class Layout
    {
        public Layout() { }

        public string LayoutName { get => GetVar("LayoutName", ""); set => SetVar("LayoutName", value); }
        public int TabOrder { get => GetVar("TabOrder", 0); set => SetVar("TabOrder", value); }
        public ObjectId BlockTableRecordId => GetVar("Block", ObjectId.Null);
        public Extents2d Limits
        {
            get => new Extents2d(GetVar("LimMin", Point2d.Origin), GetVar("LimMax", PlotPaperSize));
            set { SetVar("LimMin", value.MinPoint); SetVar("LimMax", value.MaxPoint); }
        }

        internal void AttachTo(ObjectId layoutId, BlockTableRecord block)
        {
            SetVar("Block", block.ObjectId);
            block.LayoutId = layoutId;
        }

        // Puts the layout into the database's layout dictionary, tied to the given paper space block.
        public ObjectId AddToLayoutDictionary(Database towhichDb, ObjectId blockTableRecordId)
        {
            var d = (DBDictionary)towhichDb.LayoutDictionaryId.Target;
            if (d.Contains(LayoutName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "'" + LayoutName + "' is already a layout");
            var id = d.SetAt(LayoutName, this);
            AttachTo(id, (BlockTableRecord)blockTableRecordId.Target);
            return id;
        }

        // The viewports on the layout's paper, the paper's own (overall) viewport first.
        public ObjectIdCollection GetViewports()
        {
            var block = BlockTableRecordId.Target as BlockTableRecord;
            if (block == null) return new ObjectIdCollection();
            return new ObjectIdCollection(block.Entities.Where(e => !e.IsErased && e.Target is Viewport).ToArray());
        }

        // A paper layout with no viewports gets its overall (paper) viewport and one viewport onto model space
        // filling the printable area.
        public void Initialize()
        {
            if (ModelType || GetViewports().Count > 0) return;
            var block = (BlockTableRecord)BlockTableRecordId.Target;
            var paper = PlotRotation == PlotRotation.Degrees090 || PlotRotation == PlotRotation.Degrees270
                ? new Point2d(PlotPaperSize.Y, PlotPaperSize.X) : PlotPaperSize;
            var overall = new Viewport { CenterPoint = new Point3d(paper.X / 2, paper.Y / 2, 0), Width = paper.X, Height = paper.Y, On = true };
            overall.ViewCenter = new Point2d(paper.X / 2, paper.Y / 2);
            overall.ViewHeight = paper.Y;
            block.AppendEntity(overall);
            var m = PlotPaperMargins;
            double w = paper.X - m.MinPoint.X - m.MaxPoint.X, h = paper.Y - m.MinPoint.Y - m.MaxPoint.Y;
            var model = new Viewport { CenterPoint = new Point3d(m.MinPoint.X + w / 2, m.MinPoint.Y + h / 2, 0), Width = w, Height = h, On = true };
            var db = Db;
            if (db != null && db.Extmax.X >= db.Extmin.X)
            {
                model.ViewCenter = new Point2d((db.Extmin.X + db.Extmax.X) / 2, (db.Extmin.Y + db.Extmax.Y) / 2);
                model.ViewHeight = System.Math.Max(db.Extmax.Y - db.Extmin.Y, (db.Extmax.X - db.Extmin.X) * h / w);
            }
            else model.ViewHeight = h;
            block.AppendEntity(model);
        }
    }

    public partial class LayoutEventArgs : EventArgs
    {
        public LayoutEventArgs(ObjectId layoutId, string layoutName) { LayoutId = layoutId; Name = layoutName; }
        public ObjectId LayoutId { get; }
        public string Name { get; }
    }

    public partial class LayoutRenamedEventArgs : LayoutEventArgs
    {
        public LayoutRenamedEventArgs(ObjectId layoutId, string oldName, string newName) : base(layoutId, newName) { OldName = oldName; }
        public string OldName { get; }
        public string NewName => Name;
    }

    public partial class LayoutManager
    {
        private static readonly LayoutManager _current = new LayoutManager();

        // Works on the working database, as the host's does.
        public static LayoutManager Current => _current;

        public event LayoutEventHandler LayoutCreated;
        public event LayoutEventHandler LayoutRemoved;
        public event LayoutEventHandler LayoutSwitched;
        public event LayoutRenamedEventHandler LayoutRenamed;

        private static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);

        internal static ObjectId LayoutIdIn(Database db, string name)
        {
            var d = (DBDictionary)db.LayoutDictionaryId.Target;
            return d.Contains(name) ? d.GetAt(name) : ObjectId.Null;
        }

        public bool LayoutExists(string name) => !LayoutIdIn(Db, name).IsNull;
        public ObjectId GetLayoutId(string name) => LayoutIdIn(Db, name);

        public string CurrentLayout
        {
            get => Db.CurrentLayoutName;
            set
            {
                var db = Db;
                var id = LayoutIdIn(db, value);
                if (id.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No layout '" + value + "'");
                var lay = (Layout)id.Target;
                if (!lay.ModelType)
                {
                    var bt = db.BlockTable;
                    var mine = (BlockTableRecord)lay.BlockTableRecordId.Target;
                    var shown = bt.Has(BlockTableRecord.PaperSpace) ? (BlockTableRecord)bt[BlockTableRecord.PaperSpace].Target : null;
                    if (shown != null && shown != mine)
                    {
                        string name = mine.Name;
                        shown.Name = "*Paper_Space_swap";
                        mine.Name = BlockTableRecord.PaperSpace;
                        shown.Name = name;
                    }
                }
                db.CurrentLayoutName = lay.LayoutName;
                db.TileMode = lay.ModelType;
                LayoutSwitched?.Invoke(this, new LayoutEventArgs(id, lay.LayoutName));
            }
        }

        // A new paper layout with its own paper space block ("*Paper_Space0", "*Paper_Space1", ...).
        public ObjectId CreateLayout(string newLayoutName)
        {
            var db = Db;
            if (LayoutExists(newLayoutName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "'" + newLayoutName + "' is already a layout");
            var bt = db.BlockTable;
            int n = 0;
            while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var block = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
            bt.Add(block);
            var dict = (DBDictionary)db.LayoutDictionaryId.Target;
            var lay = new Layout { LayoutName = newLayoutName };
            lay.TabOrder = dict.Select(e => ((Layout)e.Value.Target).TabOrder).DefaultIfEmpty(0).Max() + 1;
            var id = lay.AddToLayoutDictionary(db, block.ObjectId);
            LayoutCreated?.Invoke(this, new LayoutEventArgs(id, newLayoutName));
            return id;
        }

        public void RenameLayout(string oldName, string newName)
        {
            var db = Db;
            var dict = (DBDictionary)db.LayoutDictionaryId.Target;
            var id = LayoutIdIn(db, oldName);
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No layout '" + oldName + "'");
            if (LayoutExists(newName)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "'" + newName + "' is already a layout");
            dict.SetName(oldName, newName);
            var lay = (Layout)id.Target;
            lay.LayoutName = newName;
            if (string.Equals(db.CurrentLayoutName, oldName, StringComparison.OrdinalIgnoreCase)) db.CurrentLayoutName = newName;
            LayoutRenamed?.Invoke(this, new LayoutRenamedEventArgs(id, oldName, newName));
        }

        // A layout object erased: the host tells the layout's watchers.
        internal void Removed(Layout lay) => LayoutRemoved?.Invoke(this, new LayoutEventArgs(lay.ObjectId, lay.LayoutName));
    }

    // Page setup values against what the host has: the style sheets are the .ctb/.stb files in the folders of
    // the host's printer style sheet path.
    public partial class PlotSettingsValidator
    {
        private static readonly PlotSettingsValidator _current = new PlotSettingsValidator();
        private readonly StringCollection _sheets = new StringCollection();

        public static PlotSettingsValidator Current => _current;

        /// <summary>
        /// The page setup passed in is ignored here, and only the style sheet names from the
        /// printer style sheet folders are gathered; AutoCAD's RefreshLists also refreshes the
        /// device and media lists for that page setup's plot device.
        /// </summary>
        public void RefreshLists(PlotSettings plotSettings)
        {
            _sheets.Clear();
            foreach (var dir in HostApplicationServices.Folders(HostApplicationServices.Files.PrinterStyleSheetPath).Where(Directory.Exists))
                foreach (var f in Directory.GetFiles(dir).Where(f => f.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".stb", StringComparison.OrdinalIgnoreCase)))
                    if (!_sheets.Contains(Path.GetFileName(f))) _sheets.Add(Path.GetFileName(f));
        }

        public StringCollection GetPlotStyleSheetList()
        {
            if (_sheets.Count == 0) RefreshLists(null);
            var copy = new StringCollection();
            foreach (string s in _sheets) copy.Add(s);
            return copy;
        }

        /// <summary>
        /// This stub stores any name, or an empty string for null, without checking it against the
        /// style sheet list; AutoCAD's validator throws when the style sheet is not one it knows.
        /// </summary>
        public void SetCurrentStyleSheet(PlotSettings plotSettings, string styleSheetName) => plotSettings.CurrentStyleSheet = styleSheetName ?? "";
    }
}
