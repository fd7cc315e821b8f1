using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Read the SITE UCS a drawing was made in, and offer one when it has none.
    ///
    /// What was decided for a drawing rides the project database under
    /// pj_dwgsite_ plus the drawing's path, never the drawing itself; the
    /// project's own site UCS name is kept under pj_site_ucs.
    /// </summary>
    public static class SiteFrame
    {
        /// <summary>Test seam: when set, answers <see cref="Kept"/> for any path.</summary>
        internal static System.Func<string, string> KeptOverride;

        /// <summary>The settings KEY that remembers <paramref name="path"/> —
        /// DrawingPath.KeyOf owns the lowering. Null for a drawing with no file yet.</summary>
        public static string KeyOf(string path)
        {
            // A drawing that has not been saved has no path and so no key; reads then return ""
            // and writes are skipped.
            return string.IsNullOrWhiteSpace(path) ? null : DrawingPath.KeyOf(Key, path);
        }

        /// <summary>Prefix of the per-drawing key.</summary>
        private const string Key = "pj_dwgsite_";

        /// <summary>The key of the project's own site UCS name.</summary>
        private const string ProjectKey = "pj_site_ucs";

        /// <summary>
        /// What is kept for a drawing, as HatchSite.Text writes it; "" when nothing is
        /// kept. Never null.
        /// </summary>
        public static string Kept(string path)
        {
            // When the override is set, it answers for every path, blank ones included, and the
            // project database is never read.
            if (KeptOverride != null) return KeptOverride(path) ?? "";
            string k = KeyOf(path);
            if (k == null) return "";
            try { return Db.GetSetting(k) ?? ""; }
            catch (Exception ex) { Fault.Note("SiteFrame.Kept", ex); return ""; }
        }

        /// <summary>True when the drawing has already been through the ASK.</summary>
        public static bool Asked(string path) { return HatchSite.Asked(Kept(path)); }

        /// <summary>
        /// Keep a frame against the drawing; a named frame also becomes the project's
        /// site UCS.
        /// </summary>
        public static void Set(string path, HatchSite.Frame f)
        {
            string k = KeyOf(path);
            if (k == null) return;
            try
            {
                // The per-drawing setting is always written, even for a null frame; the project
                // name is only replaced by a named frame.
                Db.SetSetting(k, HatchSite.Text(f));
                if (f != null && !string.IsNullOrWhiteSpace(f.Name))
                    Db.SetSetting(ProjectKey, f.Name);
            }
            catch (Exception ex) { Fault.Note("SiteFrame.Set", ex); }
        }

        /// <summary>The PROJECT's own site UCS name. Empty when it has never been given.</summary>
        public static string ProjectName()
        {
            try { return (Db.GetSetting(ProjectKey) ?? "").Trim(); } catch { return ""; }
        }

        /// <summary>
        /// The drawing's kept frame, or null. READ-ONLY and safe without an editor.
        /// </summary>
        public static HatchSite.Frame Of(Database db)
        {
            if (db == null) return null;
            string path;
            try { path = db.Filename; } catch { return null; }
            HatchSite.Frame f = HatchSite.Parse(Kept(path));
            if (f == null) return null;
            // Prefer the LIVE UCS record: the drawing can be rotated under a kept name.
            Vector3d x, z;
            // When a UCS record under the kept name exists, its live X axis replaces the stored
            // bearing, in the returned frame only.
            if (Record(db, f.Name, out x, out z)) f.Deg = HatchSite.DegOf(x.X, x.Y);
            return f;
        }

        /// <summary>The drawing's site axes: the X axis and normal of the UCS record
        /// under the kept name when the drawing has one, else the axes of the kept
        /// bearing, (cos h, sin h, 0) and Z. False when nothing is kept.</summary>
        public static bool Axes(Database db, out Vector3d x, out Vector3d z, out HatchSite.Frame f)
        {
            x = Vector3d.XAxis; z = Vector3d.ZAxis; f = null;
            if (db == null) return false;
            string path;
            try { path = db.Filename; } catch { return false; }
            f = HatchSite.Parse(Kept(path));
            if (f == null) return false;
            Vector3d rx, rz;
            if (Record(db, f.Name, out rx, out rz))
            {
                f.Deg = HatchSite.DegOf(rx.X, rx.Y);
                x = rx; z = rz;
                return true;
            }
            // Without a record the kept bearing in degrees gives the axes, e.g. 30° gives X =
            // (0.866, 0.5, 0).
            double a = f.Deg * Math.PI / 180.0;
            x = new Vector3d(Math.Cos(a), Math.Sin(a), 0);
            z = Vector3d.ZAxis;
            return true;
        }

        /// <summary>
        /// The bearing of the site axes about the entity's own normal. Null when the
        /// drawing has no kept frame.
        /// </summary>
        public static double? TurnIn(Database db, double[] normal)
        {
            Vector3d x, z;
            HatchSite.Frame f;
            if (!Axes(db, out x, out z, out f)) return null;
            double h, v;
            // A missing normal is taken as world Z.
            Lay.LayFrame.UcsIn(normal ?? new[] { 0.0, 0.0, 1.0 },
                              new[] { x.X, x.Y, x.Z }, new[] { z.X, z.Y, z.Z }, out h, out v);
            return h;
        }

        /// <summary>The X axis and normal of the UCS record of that name, read in a
        /// fresh open-close transaction.</summary>
        private static bool Record(Database db, string name, out Vector3d x, out Vector3d z)
        {
            x = Vector3d.XAxis; z = Vector3d.ZAxis;
            if (db == null || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var t = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
                    if (!t.Has(name)) return false;
                    ObjectId id = t[name];
                    if (id.IsNull || id.IsErased) return false;
                    var r = (UcsTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    x = r.XAxis.GetNormal();
                    // The normal is X × Y, made unit length, so the record's Y axis need not be
                    // unit length or exactly square to X.
                    z = (r.XAxis.CrossProduct(r.YAxis)).GetNormal();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The frame to offer, in order: the PROJECT's name with a live record under it,
        /// else the drawing's own current UCS. Null when neither is worth asking about.
        /// </summary>
        public static HatchSite.Frame Offer(Document doc)
        {
            if (doc == null) return null;
            Database db = doc.Database;
            Vector3d x, z;
            string proj = ProjectName();
            // The project's name is only offered when this drawing holds a UCS record by that name
            // and WorthAsking accepts it; otherwise the current UCS is tried.
            if (proj.Length > 0 && Record(db, proj, out x, out z))
            {
                double dg = HatchSite.DegOf(x.X, x.Y);
                if (HatchSite.WorthAsking(proj, dg)) return new HatchSite.Frame(proj, dg);
            }
            HatchSite.Frame cur = Current(doc);
            return (cur != null && HatchSite.WorthAsking(cur.Name, cur.Deg)) ? cur : null;
        }

        /// <summary>
        /// The drawing's current UCS as a frame, or null when it has no name or the
        /// editor cannot be read.
        /// </summary>
        public static HatchSite.Frame Current(Document doc)
        {
            if (doc == null) return null;
            string name = UcsKeep.NameNow(doc);
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                Vector3d x = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis;
                return new HatchSite.Frame(name, HatchSite.DegOf(x.X, x.Y));
            }
            catch { return null; }
        }
    }
}
