using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Drawing
{
    public static class NamedUcsDraw
    {
        // ---------- reads ---------------------------------------------------

        public static Dictionary<string, double[]> Table(Database db, Transaction tr)
        {
            // Names are keyed without case, matching the table, so one entry per name.
            var row = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var tab = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
            foreach (ObjectId id in tab)
            {
                // Erased records stay in the table and are skipped, as are records without a name.
                if (id.IsErased) continue;
                var r = tr.GetObject(id, OpenMode.ForRead) as UcsTableRecord;
                if (r == null || string.IsNullOrEmpty(r.Name)) continue;
                row[r.Name] = UcsKeep.Nums(r.Origin, r.XAxis, r.YAxis);
            }
            return row;
        }

        // ---------- writes (transaction required) ---------------------------

        public static void Put(Database db, Transaction tr, NamedUcs u)
        {
            var tab = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
            // The axes always lie in the world XY plane; only the angle about Z and the origin are
            // kept, so a tilted UCS is flattened by this write.
            double ca = Math.Cos(u.Angle), sa = Math.Sin(u.Angle);
            var origin = new Point3d(u.Ox, u.Oy, u.Oz);
            var xAxis = new Vector3d(ca, sa, 0.0);
            var yAxis = new Vector3d(-sa, ca, 0.0);

            // An erased record still answers Has, so it is treated as absent and a fresh record is
            // added.
            if (tab.Has(u.Name) && !tab[u.Name].IsErased)
            {
                var rec = (UcsTableRecord)tr.GetObject(tab[u.Name], OpenMode.ForWrite);
                rec.Origin = origin;
                rec.XAxis = xAxis;
                rec.YAxis = yAxis;
                return;
            }
            var neu = new UcsTableRecord { Name = u.Name, Origin = origin, XAxis = xAxis, YAxis = yAxis };
            // The table is opened for write only when a new record is added; an update writes only
            // the record.
            tab.UpgradeOpen();
            tab.Add(neu);
            tr.AddNewlyCreatedDBObject(neu, true);
        }

        /// <summary>
        /// Carry the saved UCS along with the drawing, by name.
        /// The rule itself is in NamedUcsMath.PlanRename.
        ///
        /// <para>Depending on the plan, the old record is renamed in place, or
        /// the UCS is written under the new name with <see cref="Put"/>.</para>
        /// </summary>
        public static NamedUcsMath.RenameAct Rename(Database db, Transaction tr, string oldName, NamedUcs now)
        {
            var tab = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
            bool oldExists = tab.Has(oldName) && !tab[oldName].IsErased;
            bool newExists = tab.Has(now.Name) && !tab[now.Name].IsErased;

            // Upper and lower case of the same name are one entry to AutoCAD, so
            // "the name is taken" here means another name, and only another name.
            if (oldExists && string.Equals(oldName, now.Name, StringComparison.OrdinalIgnoreCase)) newExists = false;

            var act = NamedUcsMath.PlanRename(oldExists, newExists);

            if (act == NamedUcsMath.RenameAct.Rename)
                ((UcsTableRecord)tr.GetObject(tab[oldName], OpenMode.ForWrite)).Name = now.Name;
            else if (act == NamedUcsMath.RenameAct.Write)
                Put(db, tr, now);

            return act;
        }

        /// <summary>
        /// Read the current UCS: origin, X-axis angle and name.
        /// </summary>
        public static void Current(Document doc, out double ox, out double oy, out double angle, out string name)
        {
            var cs = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
            ox = cs.Origin.X;
            oy = cs.Origin.Y;
            // The angle of the X axis from world X, measured in world XY, normalised by Norm.
            angle = NamedUcsMath.Norm(Math.Atan2(cs.Xaxis.Y, cs.Xaxis.X));
            name = UcsKeep.NameNow(doc);
        }

        /// <summary>
        /// Make the given UCS current (World when <paramref name="u"/> is null),
        /// then square the view to it, keeping the centre, height and width.
        /// Refused in paper space outside a viewport.
        /// </summary>
        public static bool SetCurrent(Document doc, NamedUcs u)
        {
            Editor ed = doc.Editor;
            // Paper space with the paper viewport active (CVPORT 1) has no UCS of its own to
            // change, so the call stops before touching the view.
            if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application
                .GetSystemVariable("TILEMODE")) != 1 &&
                Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application
                .GetSystemVariable("CVPORT")) == 1)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " Go into a viewport first (double-click inside it): paper itself keeps World.\n");
                return false;
            }
            // The old centre, height and width are taken before the UCS changes, because the view
            // is rebuilt from them afterwards.
            ViewTableRecord v0 = ed.GetCurrentView();
            Point3d c0 = WorldCentre(v0);
            double h0 = v0.Height, w0 = v0.Width;

            bool ok;
            if (u == null)
                ok = CommandBridge.RunInDocument((d, tr) => d.Editor.CurrentUserCoordinateSystem = Matrix3d.Identity);
            else
            {
                // Create the named UCS when it is not there yet, then make it
                // current by name (UcsKeep).
                bool made = false;
                // Two separate runs: the record must be committed by the first before the second
                // can make it current by name.
                ok = CommandBridge.RunInDocument((d, tr) =>
                {
                    // An existing entry of the same name, in any case, is left as it is; only a
                    // missing one is written.
                    if (!Table(d.Database, tr).TryGetValue(u.Name, out _)) Put(d.Database, tr, u);
                }) && CommandBridge.RunInDocument((d, tr) =>
                {
                    made = UcsKeep.MakeCurrent(d, u.Name);
                });
                // Success needs both runs to complete and MakeCurrent to report true; a false from
                // it counts as failure even if the runs completed.
                ok = ok && made;
            }
            if (!ok)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " The UCS could not be made current here.\n");
                return false;
            }
            TurnView(ed, c0, h0, w0);
            return true;
        }

        static void TurnView(Editor ed, Point3d c0, double h0, double w0)
        {
            try
            {
                var cs = ed.CurrentUserCoordinateSystem.CoordinateSystem3d;
                var v = ed.GetCurrentView();

                // The UCS X axis as seen in its own plane gives the view twist.
                Vector3d xInPlane = cs.Xaxis.TransformBy(Matrix3d.WorldToPlane(cs.Zaxis));
                // A UCS turned +30° about its Z needs a view twist of -30° (330° after wrapping)
                // for its X axis to lie along the screen.
                double twist = -Math.Atan2(xInPlane.Y, xInPlane.X);
                while (twist < 0.0) twist += 2.0 * Math.PI;

                // Square the view to the new current UCS and aim it at the same
                // world point it faced before.
                v.ViewDirection = cs.Zaxis;
                // The target is the world point the view was centred on, so with CenterPoint at
                // the origin the same spot stays in the middle.
                v.Target = c0;

                // Centre on the target and turn the axes by the UCS angle.
                v.CenterPoint = Point2d.Origin;
                v.ViewTwist = twist;

                // Height/width unchanged: turning is not zooming.
                v.Height = h0;
                v.Width = w0;

                ed.SetCurrentView(v);
            }
            catch (Exception ex)
            {
                // The UCS is current either way; the view move is best-effort.
                Fault.Note("NamedUcsDraw.TurnView — the UCS is current; the view stays as it was", ex);
            }
        }

        /// <summary>
        /// What the current view is centred on, as a world coordinate.
        /// Derived purely from the ViewTableRecord (Target, ViewDirection,
        /// CenterPoint, ViewTwist).
        /// </summary>
        static Point3d WorldCentre(ViewTableRecord v)
        {
            // DCS to world: plane of the view direction, moved to the target, then turned back by
            // the twist; CenterPoint is measured from the target in that plane.
            var toWorld = Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target)
                        * Matrix3d.Displacement(v.Target - Point3d.Origin)
                        * Matrix3d.PlaneToWorld(v.ViewDirection);
            return new Point3d(v.CenterPoint.X, v.CenterPoint.Y, 0.0).TransformBy(toWorld);
        }
    }
}
