using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Comments;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// A comment carries the view it was snapped from: the centre of it, its height,
// its width, the twist, the direction, the target, and the plane it was drawn on.
// Go There finds the drawing, opens it if it is not already open, brings it in
// front, and sets the view (ViewTableRecord, no zoom extents). A drawing held at
// another seat opens READ-ONLY and says so: the fix waits for the holder.
// Bind and Unbind are queued behind the view change as LSCOMMENTBIND and
// LSCOMMENTUNBIND.
namespace LandscapeSuite.Drawing
{
    internal static class CommentGo
    {
        // The comment to go to next, and the spot within it the next reaction will
        // happen in. The card sets these, then queues LSCOMMENTGO — a queued
        // self-typed command cannot carry an argument.
        internal static LandscapeSuite.Core.Comments.Comment Next;
        internal static int NextSpot;

        // The comment last gone to, and the spot — Layers as Snapped reads them.
        internal static LandscapeSuite.Core.Comments.Comment Last;
        internal static int LastSpot;

        // What Bind / Unbind want: GO THERE then DO IT.
        // LSCOMMENTGO cannot carry a verb, so the Right Menu's pick SETS the
        // want and queues the go; the reaction reads it WHEN IT RUNS and queues
        // LSCOMMENTBIND / LSCOMMENTUNBIND behind the view change. The flags are
        // put down as soon as they are read.
        internal static bool BindAfter;
        internal static bool UnbindAfter;

        internal static readonly Dictionary<int, byte[]> Now = new Dictionary<int, byte[]>();

        // The snapped UCS as nine numbers "ox,oy,oz,xax,xay,xaz,yax,yay,yaz", into
        // the matrix that carries the WCS to it. An empty string gives the world
        // (an old comment, whose bearing was never kept); an unreadable one gives
        // false, and the UCS is left as it is.
        internal static bool UcsOf(string ucs, out Matrix3d m)
        {
            m = Matrix3d.Identity;
            if (string.IsNullOrEmpty(ucs)) return true;
            string[] f = ucs.Split(',');
            if (f.Length != 9) return false;
            double[] v = new double[9];
            for (int i = 0; i < 9; i++)
                if (!double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            var o = new Point3d(v[0], v[1], v[2]);
            var xa = new Vector3d(v[3], v[4], v[5]);
            var ya = new Vector3d(v[6], v[7], v[8]);
            // Zero-length axes or parallel ones (cross product near zero) give no plane, so the
            // string is refused and the UCS is left unchanged.
            if (xa.Length < 1e-12 || ya.Length < 1e-12 || xa.CrossProduct(ya).Length < 1e-12) return false;
            // The world axes at the origin are carried onto the snapped origin and axes, with Z
            // taken as X cross Y.
            m = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                                               o, xa, ya, xa.CrossProduct(ya));
            return true;
        }

        // The comment's UCS in the drawing that snapped it, whatever the
        // drawing's own UCS happens to be now.
        private static void SetUcs(Document doc, string ucs)
        {
            try
            {
                Matrix3d m;
                if (UcsOf(ucs, out m)) doc.Editor.CurrentUserCoordinateSystem = m;
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("CommentGo — the UCS was not set", ex); }
        }

        internal static string Go(Func<Document, IDisposable> lockFor)
        {
            // Next is cleared at once, so a second LSCOMMENTGO without a fresh pick from the card
            // finds nothing and answers with the hint rather than going again.
            Comment c = Next; int spot = NextSpot; Next = null;
            if (c == null || spot < 0 || spot >= c.Spots.Count)
                return "Go There is pressed from a comment (Comments, or a comment's card).";
            CommentSpot s = c.Spots[spot];
            string path = s.Drawing ?? "";
            var dm = AcApp.DocumentManager;

            // Open it if it is not already open — read-only when it is held elsewhere.
            Document doc = Core.DrawingFactsReader.OpenDocFor(path);
            string openedNote = "";
            if (doc == null)
            {
                if (!File.Exists(path))
                    return c.No + "'s drawing is not where it was: " + path + ".";
                bool held = Core.SafeDwg.HeldElsewhere(path);
                try { doc = dm.Open(path, held); }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("CommentGo — the drawing did not open", ex);
                    return c.No + ": " + Path.GetFileNameWithoutExtension(path) + " did not open (" + ex.Message + ").";
                }
                openedNote = held
                    ? Path.GetFileNameWithoutExtension(path) + " opened read-only (" + Who(path) + " has it): the fix waits for them"
                    : Path.GetFileNameWithoutExtension(path) + " opened";
            }
            // The opener may return null without throwing; this stops the go before the lock is
            // taken.
            if (doc == null) return c.No + ": the drawing could not be brought in front.";

            // Without a lock the go is not run here: it is queued to the drawing
            // as LSCOMMENTGO and runs there as a command of its own.
            if (lockFor == null)
            {
                // Next is set back before sending, because the queued LSCOMMENTGO reads it when it
                // runs; if the send throws it is cleared so a later go does not pick up this
                // comment.
                Next = c; NextSpot = spot;
                try { Core.QueuedCommand.Mark(); doc.SendStringToExecute("_.LSCOMMENTGO ", true, false, true); }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("CommentGo — LSCOMMENTGO was not sent", ex);
                    Next = null;
                    return c.No + ": Go There was not sent to the drawing.";
                }
                return c.No + " · " + (openedNote.Length > 0 ? openedNote + " · " : "") +
                       "the view follows in the drawing.";
            }
            try
            {
                if (!ReferenceEquals(dm.MdiActiveDocument, doc)) dm.MdiActiveDocument = doc;
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("CommentGo — the drawing was not brought in front", ex); }

            try
            {
                using (lockFor(doc))
                {
                    string space = s.Space ?? "Model";
                    if (!string.Equals(space, "Model", StringComparison.OrdinalIgnoreCase))
                    {
                        try { LayoutManager.Current.CurrentLayout = space; }
                        catch (Exception ex) { LandscapeSuite.Core.Fault.Note("CommentGo — the layout", ex); }
                    }
                    else
                    {
                        // Back to model space only when a layout is in front; a failure here is
                        // let pass and the view is still set.
                        try { if (!doc.Database.TileMode) LayoutManager.Current.CurrentLayout = "Model"; } catch { }
                    }

                    // With a verb queued behind the go, the UCS is left as it is.
                    bool chained = BindAfter || UnbindAfter;
                    if (!chained) SetUcs(doc, s.Ucs);

                    if (s.ViewH > 0)
                    {
                        using (var v = new ViewTableRecord())
                        {
                            v.CenterPoint = new Point2d(s.ViewCx, s.ViewCy);
                            v.Height = s.ViewH;
                            // A comment with no width kept gets a 1.6 ratio, so a height of 50
                            // gives a width of 80.
                            v.Width = s.ViewW > 0 ? s.ViewW : v.Height * 1.6;
                            v.ViewTwist = s.Twist;
                            v.Target = new Point3d(s.TargetX, s.TargetY, s.TargetZ);
                            var dir = new Vector3d(s.DirX, s.DirY, s.DirZ);
                            // A zero or near-zero direction would make no view, so the plan view
                            // along Z is used instead.
                            v.ViewDirection = dir.Length > 1e-9 ? dir : Vector3d.ZAxis;
                            doc.Editor.SetCurrentView(v);
                        }
                    }
                }
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("CommentGo — the view was not set (spike S2)", ex); }

            // Kept even when the view failed, so Layers as Snapped still follows this go.
            Last = c; LastSpot = spot;
            CommentPins.Hot = c.Number;

            // Now — the comment's layout as it is here.
            try { var jpg = CommentSnap.Picture(doc); if (jpg != null) lock (Now) Now[c.Number] = jpg; }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("CommentGo — Now was not read", ex); }

            // A set verb is queued behind the view change.
            if (BindAfter || UnbindAfter)
            {
                // Bind wins when both flags are set; both are cleared before sending so a failed
                // send is not retried by the next go.
                string verb = BindAfter ? "_.LSCOMMENTBIND " : "_.LSCOMMENTUNBIND ";
                BindAfter = false;
                UnbindAfter = false;
                try { Core.QueuedCommand.Mark(); doc.SendStringToExecute(verb, true, false, true); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("CommentGo — " + verb.Trim() + " was not sent", ex); }
            }

            // The pins follow the comment gone to.
            try { CommentPins.Refresh(); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("CommentGo — the light", ex); }

            return c.No + " · " + (openedNote.Length > 0 ? openedNote + " · " : "") +
                   "the view as snapped" + (string.IsNullOrEmpty(s.Layers) ? "" : " · Layers as Snapped: LSCOMMENTLAYERS") + ".";
        }

        // Who holds a drawing, read from the project's people. Anything that
        // goes wrong gives "someone".
        private static string Who(string path)
        {
            try
            {
                string pfile = Data.Db.ProjectFileOf(Data.Db.CurrentProjectId());
                return Core.WhoIsIn.Read(path, Core.ManySeats.On ? Core.People.ReadAll(pfile) : null).Name;
            }
            catch { return "someone"; }
        }

        // Layers as Snapped: the layers kept with the last comment gone to are
        // turned on and all others off, in the drawing that snapped them. One
        // step, so one Ctrl+Z turns them all back.
        internal static string LayersAsSnapped()
        {
            Comment c = Last; int spot = LastSpot;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (c == null || doc == null || spot < 0 || spot >= c.Spots.Count)
                return "Layers as Snapped follows a Go There.";
            CommentSpot s = c.Spots[spot];
            // The layer list belongs to one drawing; it is applied only when that drawing is the
            // one in front.
            if (!Core.DrawingPath.Same(s.Drawing, doc.Name))
                return c.No + "'s layers belong to " + Path.GetFileNameWithoutExtension(s.Drawing) + ", not the drawing in front.";

            // the names as kept, '|'-separated
            var on = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Empty pieces, from a leading, trailing or doubled '|', are skipped.
            foreach (string name in (s.Layers ?? "").Split('|'))
                if (name.Length > 0) on.Add(name);
            if (on.Count == 0)
                return c.No + " kept no layer list.";

            int changed = 0;
            if (!Core.CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                LayerTable lt = (LayerTable)tr.GetObject(d.Database.LayerTableId, OpenMode.ForRead);
                ObjectId current = d.Database.Clayer;
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Kept names use '/' where the drawing uses '|', so the layer name is turned
                    // the same way before the lookup.
                    bool wanted = on.Contains(l.Name.Replace("|", "/"));
                    // The current layer is never turned off, even when it is not in the kept list.
                    if (id == current) wanted = true;          // the current layer stays on
                    // Only layers whose state differs are opened for write and counted, so the
                    // count is the layers actually changed.
                    if (l.IsOff != wanted) continue;
                    l.UpgradeOpen();
                    l.IsOff = !wanted;
                    changed++;
                }
            }))
                return c.No + ": the layers were not changed.";
            return c.No + ": " + changed + " layer" + (changed == 1 ? "" : "s") + " turned as snapped — one Ctrl+Z puts them back.";
        }
    }
}
