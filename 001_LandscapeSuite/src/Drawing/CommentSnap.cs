using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;

namespace LandscapeSuite.Drawing
{
    /// Snap a Comment — the spot being read where it is: the view as the spot was taken is read
    /// back out of the drawing, the drawing is named by its saved file, and a thing is recorded by
    /// its Handle and type. A spot over a thing — the whole view, a frame dragged round the place,
    /// a thing picked — and a picture of it.
    internal static class CommentSnap
    {
        private static string F(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        internal sealed class Taken
        {
            public CommentSpot Spot;
            public byte[] Picture;
            public string Pointing = "";
        }

        // --- Snap a Comment ---

        internal static Taken Take(Document doc, string prompt)
        {
            Editor ed = doc.Editor;
            string drawing = DrawingPath.Saved(doc.Name);
            // Without a saved file there is nothing to point at, so the snap stops before any
            // prompt.
            if (drawing == null) { Say(doc, "save the drawing first — a comment points at a drawing by its file."); return null; }
            var pp = new PromptPointOptions("\n" + (prompt ?? "Snap a Comment: drag a frame round the spot, Enter for the whole view, or pick a thing")
                                            + " [View/Thing]: ");
            pp.AppendKeywordsToMessage = false;
            pp.Keywords.Add("View"); pp.Keywords.Add("Thing"); pp.AllowNone = true;
            PromptPointResult pr = ed.GetPoint(pp);
            // Read once, right after the first prompt, and used for every dragged corner; ReadView
            // reads the UCS again for the record.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;

            Point3d[] corners = null;
            string pointing = "", things = "";

            // Cancel or Error ends the snap with nothing. Enter with AllowNone, or the View
            // keyword, falls through as the whole view.
            if (pr.Status == PromptStatus.Cancel || pr.Status == PromptStatus.Error) return null;

            if (pr.Status == PromptStatus.OK)
            {
                // A frame, dragged round the spot.
                PromptPointResult pr2 = ed.GetCorner(new PromptCornerOptions("\nThe other corner: ", pr.Value));
                if (pr2.Status != PromptStatus.OK) return null;
                Point3d a = pr.Value, b = pr2.Value;
                // The corners are sorted so they always run min/min, max/min, max/max, min/max,
                // whichever way the frame was dragged. Z is dropped to 0 before the move to WCS.
                corners = new[] {
                    new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), 0),
                    new Point3d(Math.Max(a.X, b.X), Math.Min(a.Y, b.Y), 0),
                    new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), 0),
                    new Point3d(Math.Min(a.X, b.X), Math.Max(a.Y, b.Y), 0) };
                // The points came in UCS, and the box is squared up in the UCS before each corner
                // is moved to WCS. With a rotated UCS the four stored corners are therefore a
                // turned rectangle, not an axis-aligned one.
                for (int k = 0; k < 4; k++) corners[k] = corners[k].TransformBy(ucs);
            }
            else if (pr.Status == PromptStatus.Keyword && pr.StringResult == "Thing")
            {
                PromptEntityResult pe = ed.GetEntity("\nPick what the comment is about: ");
                if (pe.Status != PromptStatus.OK) return null;
                using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var e = t.GetObject(pe.ObjectId, OpenMode.ForRead) as Entity;
                    if (e != null)
                    {
                        // The thing is recorded as Handle~DXF name, the same form AroundShow joins
                        // with pipes.
                        things = e.Handle.ToString() + "~" + e.GetRXClass().DxfName;
                        pointing = Describe(e);
                        try
                        {
                            Extents3d ext;
                            // A thing without extents is caught below and leaves corners null, so
                            // the spot becomes the whole view while the thing's Handle stays
                            // recorded.
                            if (!SafeExtents.TryGet(e, out ext)) throw new InvalidOperationException("no extents");
                            // The margin is 15% of the longer side, plus a millionth so a point or
                            // a zero-length thing still gets a frame of some size. Extents 200 by
                            // 50 give a margin of 30 on every side, a 260 by 110 frame.
                            double m = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y) * 0.15 + 0.000001;
                            corners = new[] {
                                new Point3d(ext.MinPoint.X - m, ext.MinPoint.Y - m, 0),
                                new Point3d(ext.MaxPoint.X + m, ext.MinPoint.Y - m, 0),
                                new Point3d(ext.MaxPoint.X + m, ext.MaxPoint.Y + m, 0),
                                new Point3d(ext.MinPoint.X - m, ext.MaxPoint.Y + m, 0) };
                        }
                        catch { corners = null; }
                    }
                    t.Commit();
                }
            }
            // Enter / View → the whole view: corners left null, and ReadView takes the view.

            var taken = new Taken { Spot = new CommentSpot { Drawing = drawing, Things = things, FoundBy = "Snapped by hand" },
                                     Pointing = pointing };
            ReadView(doc, taken.Spot, corners);
            taken.Picture = Picture(doc);
            return taken;
        }

        /// Around the Show the check was opened from: the things it lights up, framed with a margin.
        internal static Taken AroundShow(Document doc)
        {
            string drawing = DrawingPath.Saved(doc.Name);
            if (drawing == null) return null;
            // Around the lights the check leaves standing, with a margin. A check that leaves no
            // lights is taken as the whole view.
            Point3d[] corners = null;
            var things = new List<string>();
            try
            {
                var lights = Lights.ShownIn(doc);
                if (lights.Count > 0)
                {
                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (var id in lights)
                        {
                            var e = t.GetObject(id, OpenMode.ForRead) as Entity;
                            if (e == null) continue;
                            // Only the first 20 lights are named, but every light is framed.
                            if (things.Count < 20) things.Add(e.Handle.ToString() + "~" + e.GetRXClass().DxfName);
                            try
                            {
                                Extents3d ext;
                                if (!SafeExtents.TryGet(e, out ext)) continue;
                                minX = Math.Min(minX, ext.MinPoint.X); minY = Math.Min(minY, ext.MinPoint.Y);
                                maxX = Math.Max(maxX, ext.MaxPoint.X); maxY = Math.Max(maxY, ext.MaxPoint.Y);
                            }
                            catch { }
                        }
                        t.Commit();
                    }
                    // Only one axis needs to have grown: a row of lights lying on a single
                    // horizontal or vertical line still gets a frame. If every light lacked
                    // extents, both maxima are still MinValue, the test fails and the whole view
                    // is the spot.
                    if (maxX > minX || maxY > minY)
                    {
                        // The same 15% margin as a picked thing. Lights spanning 0..100 by 0..40
                        // give a margin of 15, a frame from -15,-15 to 115,55.
                        double m = Math.Max(maxX - minX, maxY - minY) * 0.15 + 0.000001;
                        corners = new[] {
                            new Point3d(minX - m, minY - m, 0), new Point3d(maxX + m, minY - m, 0),
                            new Point3d(maxX + m, maxY + m, 0), new Point3d(minX - m, maxY + m, 0) };
                    }
                }
            }
            catch (System.Exception ex) { Fault.Note("CommentSnap.AroundShow — the Show's things were not framed; the whole view is the spot", ex); corners = null; }

            var taken = new Taken { Spot = new CommentSpot
            {
                Drawing = drawing, Things = string.Join("|", things.ToArray()), FoundBy = "From Project Health"
            } };
            ReadView(doc, taken.Spot, corners);
            taken.Picture = Picture(doc);
            return taken;
        }

        private static string Describe(Entity ent)
        {
            try
            {
                var br = ent as BlockReference;
                // The DXF name is cased as the first letter kept and the rest lowered, so
                // LWPOLYLINE reads Lwpolyline. Any failure gives a neutral "a thing".
                return (br != null ? "Block " + br.Name
                        : ent.GetRXClass().DxfName.Substring(0, 1) + ent.GetRXClass().DxfName.Substring(1).ToLowerInvariant())
                       + " on " + ent.Layer;
            }
            catch { return "a thing"; }
        }

        // --- the view, as it is — read back out of the drawing ---

        /// Records the space, the current view's size, centre, twist, target and view direction,
        /// the spot's four corners in WCS with their bounds, the UCS — its origin and both axes —
        /// in WCS, and the layers that are lit.
        internal static void ReadView(Document doc, CommentSpot s, Point3d[] corners)
        {
            Editor ed = doc.Editor;
            bool paperSpace = false;
            // Paper space only when the layout tab is active and no viewport is entered: CVPORT 1
            // is the paper-space viewport itself. If the variable can't be read, the space falls
            // back to Model.
            try { paperSpace = !doc.Database.TileMode && Convert.ToInt32(Application.GetSystemVariable("CVPORT")) == 1; }
            catch { paperSpace = false; }
            s.Space = paperSpace ? Convert.ToString(Application.GetSystemVariable("CTAB")) : "Model";

            using (ViewTableRecord v = ed.GetCurrentView())
            {
                s.ViewCx = v.CenterPoint.X; s.ViewCy = v.CenterPoint.Y;
                s.ViewH = v.Height; s.ViewW = v.Width; s.Twist = v.ViewTwist;
                s.TargetX = v.Target.X; s.TargetY = v.Target.Y; s.TargetZ = v.Target.Z;
                s.DirX = v.ViewDirection.X; s.DirY = v.ViewDirection.Y; s.DirZ = v.ViewDirection.Z;
                if (corners == null)
                {
                    // The view's four corners: the centre, half the view either side in the view's
                    // own plane, turned by the view's twist.
                    var wv = Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target)
                              * Matrix3d.Displacement(v.Target - Point3d.Origin)
                              * Matrix3d.PlaneToWorld(v.ViewDirection);
                    double hw = v.Width / 2, hh = v.Height / 2;
                    corners = new[] {
                        new Point3d(v.CenterPoint.X - hw, v.CenterPoint.Y - hh, 0),
                        new Point3d(v.CenterPoint.X + hw, v.CenterPoint.Y - hh, 0),
                        new Point3d(v.CenterPoint.X + hw, v.CenterPoint.Y + hh, 0),
                        new Point3d(v.CenterPoint.X - hw, v.CenterPoint.Y + hh, 0) };
                    for (int i = 0; i < 4; i++) corners[i] = corners[i].TransformBy(wv);
                }
            }
            // The bounds are taken from whichever corners were chosen, so X0/Y0/X1/Y1 always
            // enclose the stored Corners. For a turned frame they are larger than it.
            double lo = double.MaxValue, ly = double.MaxValue, hix = double.MinValue, hiy = double.MinValue;
            var cs = new List<string>();
            // Written with "R" in the invariant culture so every double reads back exactly,
            // whatever the user's locale. Inside a corner a comma splits X from Y, and a semicolon
            // splits the corners.
            foreach (var p in corners) { lo = Math.Min(lo, p.X); ly = Math.Min(ly, p.Y); hix = Math.Max(hix, p.X); hiy = Math.Max(hiy, p.Y); cs.Add(F(p.X) + "," + F(p.Y)); }
            s.X0 = lo; s.Y0 = ly; s.X1 = hix; s.Y1 = hiy; s.Corners = string.Join(";", cs.ToArray());

            // The UCS — origin and both axes in WCS — or the World.
            try
            {
                CoordinateSystem3d ocs = ed.CurrentUserCoordinateSystem.CoordinateSystem3d;
                // World is recognised by the origin and both axes. An empty Ucs string then stands
                // for World, and only a non-World UCS stores its nine numbers.
                bool world = ocs.Origin.DistanceTo(Point3d.Origin) < 1e-9 && ocs.Xaxis.IsEqualTo(Vector3d.XAxis) && ocs.Yaxis.IsEqualTo(Vector3d.YAxis);
                s.Ucs = world ? "" : string.Join(",", new[] { ocs.Origin.X, ocs.Origin.Y, ocs.Origin.Z, ocs.Xaxis.X, ocs.Xaxis.Y, ocs.Xaxis.Z, ocs.Yaxis.X, ocs.Yaxis.Y, ocs.Yaxis.Z }.Select(F).ToArray());
                s.UcsName = world ? "World" : Convert.ToString(Application.GetSystemVariable("UCSNAME"));
            }
            catch { s.Ucs = ""; }

            // The layers that are on and thawed — so the view comes back lit as the creator saw it.
            try
            {
                var lays = new List<string>();
                using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in (LayerTable)t.GetObject(doc.Database.LayerTableId, OpenMode.ForRead))
                    {
                        var rec = t.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                        // The pipe joins the layer list, so a pipe inside a name, as an xref layer
                        // has, is turned into a slash to keep the list splittable. Off or frozen
                        // layers are left out.
                        if (rec != null && !rec.IsOff && !rec.IsFrozen) lays.Add(rec.Name.Replace("|", "/"));
                    }
                    t.Commit();
                }
                s.Layers = string.Join("|", lays.ToArray());
            }
            catch (System.Exception ex) { Fault.Note("CommentSnap — the layers were not read", ex); }
        }

        // --- a picture: the view as it is, or a photo from a file ---

        /// The AutoCAD view as it is, as a JPEG; null if none was taken.
        internal static byte[] Picture(Document doc)
        {
            try
            {
                // A fixed 640 by 400 preview; a null bitmap means no picture.
                using (Bitmap bmp = doc.CapturePreviewImage(640, 400))
                {
                    if (bmp == null) return null;
                    return Jpeg(bmp);
                }
            }
            catch (System.Exception ex) { Fault.Note("CommentSnap — the picture was not taken (spike S1)", ex); return null; }
        }

        /// A bitmap encoded as JPEG, at quality 82 where the JPEG encoder is found.
        internal static byte[] Jpeg(Bitmap bmp)
        {
            ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), e => e.MimeType == "image/jpeg");
            using (var ms = new MemoryStream())
            {
                // If no encoder reports image/jpeg, GDI+'s default JPEG save is used and the
                // quality of 82 is not applied.
                if (jpeg == null) bmp.Save(ms, ImageFormat.Jpeg);
                else
                {
                    using (var p = new EncoderParameters(1))
                    {
                        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 82L);
                        bmp.Save(ms, jpeg, p);
                    }
                }
                return ms.ToArray();
            }
        }

        /// A photo from disk — phone, camera, anything GDI+ reads — shrunk to at most 1280 pixels
        /// on its longer side so the comment stays small.
        internal static byte[] Photo(string file)
        {
            try
            {
                // Image.FromFile holds the file until it is disposed, which happens here before
                // the method returns.
                using (Image img = Image.FromFile(file))
                {
                    const int max = 1280;
                    // The scale is never more than 1, so small images are never enlarged. A 4000
                    // by 3000 photo gets k = 0.32 and becomes 1280 by 960.
                    double k = Math.Min(1.0, (double)max / Math.Max(img.Width, img.Height));
                    // Truncation could give 0 on a very thin image, and a Bitmap can't be 0 wide,
                    // so each side is at least 1.
                    int w = Math.Max(1, (int)(img.Width * k)), h = Math.Max(1, (int)(img.Height * k));
                    using (var bmp = new Bitmap(w, h))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(img, 0, 0, w, h);
                        }
                        return Jpeg(bmp);
                    }
                }
            }
            catch (System.Exception ex) { Fault.Note("CommentSnap — a photo was not taken in: " + file, ex); return null; }
        }

        internal static void Say(Document doc, string s)
        {
            // Reporting is best effort; a missing document or a failing editor never stops the
            // snap.
            try { if (doc != null) Brand.Say(doc.Editor, s); } catch { }
        }
    }
}
