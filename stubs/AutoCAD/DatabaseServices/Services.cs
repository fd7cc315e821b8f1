// Stand-in for the AutoCAD API: the host's services to the database (working database, file search, user
// break), symbol name checks, layer states, overrules on close and grips, and sub-entity paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class HostApplicationServices
    {
        private static readonly HostApplicationServices _current = new HostApplicationServices();

        public static HostApplicationServices Current => _current;

        // The database commands work on; the host sets it to the active document's.
        public static Database WorkingDatabase { get; set; }

        // The host's options: Files.SupportPath and Files.PrinterStyleSheetPath, lists of folders split by ';'.
        internal static PreferencesFiles Files => ((Preferences)ApplicationServices.Application.Preferences).Files;
        internal static IEnumerable<string> Folders(string list) => (list ?? "").Split(';').Select(f => f.Trim()).Where(f => f.Length > 0);

        // The user has asked to stop: the running command's prompts were answered with Esc (cancel).
        public bool UserBreak() => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.CancelSeen ?? false;

        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            var found = Find(fileName, database, hint);
            if (found == null) throw new Runtime.Exception(ErrorStatus.FileNotFound, "Cannot find " + fileName);
            return found;
        }

        internal static string Find(string fileName, Database database, FindFileHint hint)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            var names = new List<string> { fileName };
            if (!Path.HasExtension(fileName))
            {
                if (hint == FindFileHint.FontFile) names.Add(fileName + ".shx");
                if (hint == FindFileHint.TrueTypeFontFile) names.Add(fileName + ".ttf");
                if (hint == FindFileHint.PatternFile) names.Add(fileName + ".pat");
            }
            if (Path.IsPathRooted(fileName)) return names.FirstOrDefault(File.Exists);
            var folders = new List<string>();
            if (!string.IsNullOrEmpty(database?.Filename)) folders.Add(Path.GetDirectoryName(database.Filename));
            folders.Add(Directory.GetCurrentDirectory());
            folders.AddRange(Folders(Files.SupportPath));
            if (hint == FindFileHint.TrueTypeFontFile) folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
            folders.Add(AppDomain.CurrentDomain.BaseDirectory);
            foreach (var dir in folders.Where(d => !string.IsNullOrEmpty(d)))
                foreach (var n in names)
                {
                    var p = Path.Combine(dir, n);
                    if (File.Exists(p)) return Path.GetFullPath(p);
                }
            return null;
        }
    }

    // Where an external reference's file is: its path as given, else searched like any other file.
    internal static class XrefFiles
    {
        public static string Find(string pathName, Database host) =>
            File.Exists(pathName) ? pathName : HostApplicationServices.Find(Path.GetFileName(pathName), host, FindFileHint.Default);
    }

    public partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.SymbolId(db.BlockTableId, BlockTableRecord.ModelSpace);

        private const string Forbidden = "<>/\\\":;?*|,=`";

        // Throws when the name cannot be a symbol name (empty, too long, or with a forbidden character).
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 255 || name.Trim() != name
                || name.Any(c => c < ' ' || (Forbidden.IndexOf(c) >= 0 && !(allowVerticalBar && c == '|'))))
                throw new Runtime.Exception(ErrorStatus.InvalidSymbolTableName, "'" + name + "' is not a valid name");
        }
    }

    // Layer states: kept as Xrecords in the layer table's extension dictionary, under ACAD_LAYERSTATES.
    public partial class LayerStateManager
    {
        private readonly Database _db;

        internal LayerStateManager(Database db) { _db = db; }

        public ObjectId LayerStatesDictionaryId(bool createIfNotPresent)
        {
            var lt = _db.LayerTable;
            if (lt.ExtensionDictionary.IsNull)
            {
                if (!createIfNotPresent) return ObjectId.Null;
                lt.CreateExtensionDictionary();
            }
            var x = (DBDictionary)lt.ExtensionDictionary.Target;
            if (x.Contains("ACAD_LAYERSTATES")) return x.GetAt("ACAD_LAYERSTATES");
            return createIfNotPresent ? x.SetAt("ACAD_LAYERSTATES", new DBDictionary()) : ObjectId.Null;
        }

        private DBDictionary States(bool create) { var id = LayerStatesDictionaryId(create); return id.IsNull ? null : (DBDictionary)id.Target; }

        public bool HasLayerState(string name) => States(false)?.Contains(name) ?? false;

        public void DeleteLayerState(string name)
        {
            var d = States(false);
            if (d == null || !d.Contains(name)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No layer state '" + name + "'");
            d.GetAt(name).Target.Erase();
        }

        public void SaveLayerState(string name, LayerStateMasks mask, ObjectId viewportId)
        {
            var d = States(true);
            if (d.Contains(name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "Layer state '" + name + "' already exists");
            var data = new List<TypedValue> { new TypedValue(90, (int)mask), new TypedValue(330, viewportId) };
            // Every layer's on, frozen, locked, plot, color, lineweight and transparency settings
            // are written, plus its viewport settings, whatever mask holds. No linetype or plot
            // style is kept, unlike AutoCAD, whose layer states can hold both.
            foreach (var l in _db.LayerTable.LiveRecords.OfType<LayerTableRecord>())
            {
                data.Add(new TypedValue(8, l.Name));
                data.Add(new TypedValue(290, l.IsOff ? 1 : 0));
                data.Add(new TypedValue(291, l.IsFrozen ? 1 : 0));
                data.Add(new TypedValue(292, l.IsLocked ? 1 : 0));
                data.Add(new TypedValue(293, l.IsPlottable ? 1 : 0));
                data.Add(new TypedValue(62, (int)l.Color.ColorMethod));
                data.Add(new TypedValue(63, (int)l.Color.ColorIndex));
                data.Add(new TypedValue(420, (l.Color.Red << 16) | (l.Color.Green << 8) | l.Color.Blue));
                data.Add(new TypedValue(370, (int)l.LineWeight));
                data.Add(new TypedValue(440, l.Transparency.IsByAlpha ? (int)l.Transparency.Alpha : -1 - (int)l.Transparency.TransparencyMethod));
                if (viewportId.Target is Viewport vp) data.Add(new TypedValue(294, vp.IsLayerFrozenInViewport(l.ObjectId) ? 1 : 0));
                if (!viewportId.IsNull && l.HasViewportOverrides(viewportId))
                {
                    var o = l.GetViewportOverrides(viewportId);
                    if (o.IsColorOverridden) { data.Add(new TypedValue(64, (int)o.Color.ColorIndex)); data.Add(new TypedValue(421, (o.Color.Red << 16) | (o.Color.Green << 8) | o.Color.Blue)); data.Add(new TypedValue(65, (int)o.Color.ColorMethod)); }
                    if (o.IsTransparencyOverridden) data.Add(new TypedValue(441, o.Transparency.IsByAlpha ? (int)o.Transparency.Alpha : -1 - (int)o.Transparency.TransparencyMethod));
                }
            }
            d.SetAt(name, new Xrecord { Data = new ResultBuffer(data.ToArray()) });
        }

        // Puts the saved values named by mask back on the layers; flag 1 turns off the layers the state does not list.
        public void RestoreLayerState(string name, ObjectId viewportId, int restoreFlags, LayerStateMasks mask)
        {
            var d = States(false);
            if (d == null || !d.Contains(name)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "No layer state '" + name + "'");
            var data = ((Xrecord)d.GetAt(name).Target).Data?.AsArray() ?? new TypedValue[0];
            var lt = _db.LayerTable;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LayerTableRecord layer = null;
            int colorMethod = 0, colorIndex = 7, rgb = 0, vpMethod = -1, vpIndex = 7, vpRgb = 0;
            void Flush()
            {
                if (layer == null) return;
                if ((mask & LayerStateMasks.Color) != 0)
                    layer.Color = colorMethod == (int)ColorMethod.ByColor ? Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) : Color.FromColorIndex((ColorMethod)colorMethod, (short)colorIndex);
                if ((mask & LayerStateMasks.CurrentViewport) != 0 && !viewportId.IsNull && vpMethod >= 0)
                    layer.GetViewportOverrides(viewportId).Color = vpMethod == (int)ColorMethod.ByColor ? Color.FromRgb((byte)(vpRgb >> 16), (byte)(vpRgb >> 8), (byte)vpRgb) : Color.FromColorIndex((ColorMethod)vpMethod, (short)vpIndex);
                vpMethod = -1;
            }
            Transparency Tr(int v) => v >= 0 ? new Transparency((byte)v) : new Transparency((TransparencyMethod)(-1 - v));
            foreach (var tv in data)
            {
                int v = tv.Value is string ? 0 : Convert.ToInt32(tv.Value is ObjectId ? 0 : tv.Value);
                switch (tv.TypeCode)
                {
                    case 8:
                        Flush();
                        var n = (string)tv.Value;
                        seen.Add(n);
                        layer = lt.Has(n) ? (LayerTableRecord)lt[n].Target : null;
                        break;
                    case 290: if (layer != null && (mask & LayerStateMasks.On) != 0) layer.IsOff = v != 0; break;
                    case 291: if (layer != null && (mask & LayerStateMasks.Frozen) != 0 && layer.ObjectId != _db.Clayer) layer.IsFrozen = v != 0; break;
                    case 292: if (layer != null && (mask & LayerStateMasks.Locked) != 0) layer.IsLocked = v != 0; break;
                    case 293: if (layer != null && (mask & LayerStateMasks.Plot) != 0) layer.IsPlottable = v != 0; break;
                    case 62: colorMethod = v; break;
                    case 63: colorIndex = v; break;
                    case 420: rgb = v; break;
                    case 370: if (layer != null && (mask & LayerStateMasks.LineWeight) != 0) layer.LineWeight = (LineWeight)v; break;
                    case 440: if (layer != null && (mask & LayerStateMasks.Transparency) != 0) layer.Transparency = Tr(v); break;
                    case 64: vpIndex = v; break;
                    case 421: vpRgb = v; break;
                    case 65: vpMethod = v; break;
                    case 294:
                        if (layer != null && (mask & LayerStateMasks.CurrentViewport) != 0 && viewportId.Target is Viewport vp)
                        {
                            var one = new ObjectId[] { layer.ObjectId }.GetEnumerator();
                            if (v != 0) vp.FreezeLayersInViewport(one); else vp.ThawLayersInViewport(one);
                        }
                        break;
                    case 441: if (layer != null && (mask & LayerStateMasks.CurrentViewport) != 0 && !viewportId.IsNull) layer.GetViewportOverrides(viewportId).Transparency = Tr(v); break;
                }
            }
            Flush();
            // Only bit 1 of restoreFlags is read here, so layers the state does not list can be
            // turned off but never frozen, and the flags never restore anything as viewport
            // overrides. In AutoCAD, bit 2 freezes those layers and bit 4 restores the properties
            // as viewport overrides.
            if ((restoreFlags & 1) != 0)
                foreach (var l in lt.LiveRecords.OfType<LayerTableRecord>().Where(l => !seen.Contains(l.Name))) l.IsOff = true;
        }
    }

    // Overrules on an object's close: the first applicable one runs; its base.Close hands on to the next.
    public partial class ObjectOverrule
    {
        [ThreadStatic] private static List<ObjectOverrule> _chain;

        public virtual void Close(DBObject dbObject)
        {
            var chain = _chain;
            int i = chain == null ? -1 : chain.IndexOf(this);
            if (i >= 0 && i + 1 < chain.Count) chain[i + 1].Close(dbObject);
        }

        internal static void RunClose(DBObject obj)
        {
            var rules = Overrule.Applicable<ObjectOverrule>(obj).ToList();
            if (rules.Count == 0) return;
            var outer = _chain;
            _chain = rules;
            try { rules[0].Close(obj); }
            finally { _chain = outer; }
        }
    }

    // Overrules on an entity's grips. The base calls hand on to the next applicable overrule, and after the last
    // one to the entity's own grips (DBObject.GetGripPointsCore / MoveGripPointsAtCore).
    public partial class GripOverrule
    {
        [ThreadStatic] private static List<GripOverrule> _chain;

        private GripOverrule Next()
        {
            int i = _chain == null ? -1 : _chain.IndexOf(this);
            return i >= 0 && i + 1 < _chain.Count ? _chain[i + 1] : null;
        }

        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            var next = Next();
            if (next != null) next.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            else entity.GetGripPointsCore(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }

        public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            var next = Next();
            if (next != null) next.MoveGripPointsAt(entity, grips, offset, bitFlags);
            else entity.MoveGripPointsAtCore(grips, offset, bitFlags);
        }
    }

    public partial class DBObject
    {
        // An object's own grips: one at each point it keeps (see ObjectFields.PointSlots); a class may do better.
        internal virtual void GetGripPointsCore(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            var slots = Fields().PointSlots();
            for (int i = 0; i < slots.Count; i++)
            {
                var v = slots[i].Key();
                grips.Add(new OwnGripData(i, v is Point2d p2 ? new Point3d(p2.X, p2.Y, 0) : (Point3d)v));
            }
        }

        // Moves the points behind the given own grips by offset.
        internal virtual void MoveGripPointsAtCore(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            var f = Fields();
            var slots = f.PointSlots();
            foreach (var g in grips.OfType<OwnGripData>().Where(g => g.Index < slots.Count))
            {
                var v = slots[g.Index].Key();
                slots[g.Index].Value(v is Point2d p2 ? (object)new Point2d(p2.X + offset.X, p2.Y + offset.Y) : (Point3d)v + offset);
                g.GripPoint += offset;
            }
            AssertWriteEnabled();
            ReadFields(f);
        }
    }

    public partial class GripData
    {
        protected GripData() { }
        public virtual Point3d GripPoint { get; set; }
        public virtual string GetTooltip() => null;
    }

    // A grip standing for one of the entity's own points (index into its grip points).
    internal sealed class OwnGripData : GripData
    {
        public OwnGripData(int index, Point3d point) { Index = index; GripPoint = point; }
        public int Index { get; }
    }

    public partial class GripDataCollection : IList<GripData>
    {
        private readonly List<GripData> _grips = new List<GripData>();

        public GripDataCollection() { }

        public int Count => _grips.Count;
        public bool IsReadOnly => false;
        public GripData this[int index] { get => _grips[index]; set => _grips[index] = value; }
        public int Add(GripData value) { _grips.Add(value); return _grips.Count - 1; }
        void ICollection<GripData>.Add(GripData value) => _grips.Add(value);
        public bool Contains(GripData value) => _grips.Contains(value);
        public int IndexOf(GripData value) => _grips.IndexOf(value);
        public void Insert(int index, GripData value) => _grips.Insert(index, value);
        public bool Remove(GripData value) => _grips.Remove(value);
        public void RemoveAt(int index) => _grips.RemoveAt(index);
        public void Clear() => _grips.Clear();
        public void CopyTo(GripData[] array, int index) => _grips.CopyTo(array, index);
        public IEnumerator<GripData> GetEnumerator() => _grips.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The path from the outermost picked object down to a nested one.
    public partial struct FullSubentityPath
    {
        private readonly ObjectId[] _ids;

        public FullSubentityPath(ObjectId[] objectIds) { _ids = (ObjectId[])objectIds.Clone(); }

        public ObjectId[] GetObjectIds() => _ids == null ? new ObjectId[0] : (ObjectId[])_ids.Clone();
    }
}
