// Stand-in for the AutoCAD API: selection. Candidates are the entities of the drawing's current space; a
// SelectionFilter keeps those whose DXF name (group 0) and layer (group 8) fit its comma lists (with * and ?
// wildcards). Window and crossing tests use each entity's extents in plan.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StandIn.Host;

namespace Autodesk.AutoCAD.EditorInput
{
    public partial class SelectionFilter
    {
        readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] value) { _values = value ?? new TypedValue[0]; }

        internal bool Matches(Entity ent)
        {
            foreach (TypedValue tv in _values)
            {
                string wanted = Convert.ToString(tv.Value, CultureInfo.InvariantCulture);
                if (tv.TypeCode == 0 && !Fits(ent.GetRXClass().DxfName, wanted)) return false;
                if (tv.TypeCode == 8 && !Fits(ent.Layer, wanted)) return false;
            }
            return true;
        }

        static bool Fits(string name, string patterns)
        {
            foreach (string p in (patterns ?? "").Split(','))
            {
                string rx = "^" + Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(name ?? "", rx, RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }

    public partial class Editor
    {
        /// <summary>The entities of the current space that pass the filter and the test.</summary>
        List<ObjectId> Candidates(SelectionFilter filter, Func<Entity, bool> test)
        {
            var found = new List<ObjectId>();
            Database db = _doc.Database;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    if (id.IsErased || !(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                    if (filter != null && !filter.Matches(ent)) continue;
                    if (test == null || test(ent)) found.Add(id);
                }
            }
            return found;
        }

        static bool TryExtents(Entity ent, out Extents3d ext)
        {
            try { ext = ent.GeometricExtents; return true; }
            catch (Runtime.Exception) { ext = new Extents3d(); return false; }
        }

        PromptSelectionResult Result(List<ObjectId> ids) =>
            ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>
        /// One answer line selects: handles (space or comma separated), or ALL. A keyword raises KeywordInput and
        /// asks again; Enter with nothing selected is an Error, as it is at the command line.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string shown = options.MessageForAdding ?? "\nSelect objects: ";
            for (;;)
            {
                string t = Ask(shown);
                if (t == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (t.Length == 0) return new PromptSelectionResult(PromptStatus.Error, null);
                Keyword kw = options.Keywords.Match(t);
                if (kw != null) { options.RaiseKeywordInput(kw.GlobalName); continue; }
                if (string.Equals(t, "ALL", StringComparison.OrdinalIgnoreCase)) return Report(Candidates(filter, null));
                var ids = new List<ObjectId>();
                bool bad = false;
                foreach (string h in t.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    ObjectId id = EntityByHandle(h);
                    if (id.IsNull) { bad = true; break; }
                    ids.Add(id);
                }
                if (bad) { Refuse("*Invalid selection*"); continue; }
                if (filter != null)
                    using (var tr = _doc.Database.TransactionManager.StartOpenCloseTransaction())
                        ids = ids.Where(i => tr.GetObject(i, OpenMode.ForRead) is Entity e && filter.Matches(e)).ToList();
                return Report(ids);
            }
        }

        PromptSelectionResult Report(List<ObjectId> ids)
        {
            HostIO.Out.WriteLine(ids.Count + " found");
            return Result(ids);
        }

        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2) => SelectCrossingWindow(pt1, pt2, null);

        /// <summary>Entities whose extents meet the window (corners in UCS).</summary>
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        {
            Point3d a = pt1.TransformBy(CurrentUserCoordinateSystem), b = pt2.TransformBy(CurrentUserCoordinateSystem);
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            return Result(Candidates(filter, e => TryExtents(e, out Extents3d x)
                && x.MinPoint.X <= x1 && x.MaxPoint.X >= x0 && x.MinPoint.Y <= y1 && x.MaxPoint.Y >= y0));
        }

        /// <summary>The pickfirst set: OK with it when something is selected, else Error.</summary>
        public PromptSelectionResult SelectImplied()
        {
            var live = _implied.Where(i => !i.IsNull && !i.IsErased).ToList();
            return Result(live);
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            _implied = (ObjectId[])(selectedObjects ?? new ObjectId[0]).Clone();
            _doc.RaiseImpliedSelectionChanged();
        }

        /// <summary>The command that does not take the pickfirst set starts with it emptied.</summary>
        internal void ClearImplied()
        {
            if (_implied.Length == 0) return;
            SetImpliedSelection(new ObjectId[0]);
        }

        /// <summary>The entities under a world point (their extents hold it), as paths for the point monitor.</summary>
        FullSubentityPath[] PickedAt(Point3d w)
        {
            var ids = Candidates(null, e => TryExtents(e, out Extents3d x)
                && w.X >= x.MinPoint.X && w.X <= x.MaxPoint.X && w.Y >= x.MinPoint.Y && w.Y <= x.MaxPoint.Y);
            return ids.Select(i => new FullSubentityPath(new[] { i })).ToArray();
        }
    }
}
