using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Comments;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    // The comments' pins on the Plan, "the spreadsheet pinned over its map":
    // a LIVE PIN at the spot, lit only inside the seat's own session (the
    // drawing is saved clean); CLICK it in the drawing and the comment CARD
    // opens. Show on the Plan is on by default; the off switch is the seat's
    // setting 'seat_cmt.<Host>.pins'.
    internal static class CommentPins
    {
        // A pin was pressed: the comment's number, the card will show it.
        public static Action<int> OpenCard;

        // The comment the card is on — the pins strengthen around it while it is
        // on screen. Set by the card; the pins follow it.
        public static int Hot;

        private static bool _wired;

        public static void Wire()
        {
            // Wiring runs once; a second call would add the activation handler again and refresh
            // twice on each switch.
            if (_wired) return;
            _wired = true;
            // The pins' press is the drawing's single-click reaction; the pins
            // are lit again whenever another drawing comes in front.
            Core.DoubleClickHook.OnSingleClickComments = Press;
            try
            {
                AcApp.DocumentManager.DocumentActivated +=
                    delegate(object s, DocumentCollectionEventArgs e)
                    { try { Refresh(); } catch (Exception ex) { Core.Fault.Note("CommentPins — the drawing switch", ex); } };
            }
            catch (Exception ex) { Core.Fault.Note("CommentPins.Wire", ex); }
        }

        // The four corners the comment's own area was picked at. A comment
        // snapped before the corners were written has none, and is kept with
        // the axis box it always was.
        internal static Point2d[] CornersOf(CommentSpot s)
        {
            List<Point2d> pts = new List<Point2d>();
            foreach (string part in (s.Corners ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] r = part.Split(',');
                double a, b;
                if (r.Length == 2 &&
                    double.TryParse(r[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a) &&
                    double.TryParse(r[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b))
                    pts.Add(new Point2d(a, b));
            }
            // Only exactly four readable corners are used; three or five, or any unreadable pair,
            // fall back to the axis box from X0,Y0 to X1,Y1.
            if (pts.Count == 4) return pts.ToArray();
            // The box goes round in order: lower left, lower right, upper right, upper left.
            return new[] { new Point2d(s.X0, s.Y0), new Point2d(s.X1, s.Y0), new Point2d(s.X1, s.Y1), new Point2d(s.X0, s.Y1) };
        }

        // Light this drawing's comment spots — in the seat's session only. The
        // spots are read from the seat's own comments (SeatLook's last read;
        // read from the project file if not); no project open, nothing lit.
        // Comments that are no longer open are not lit.
        public static void Refresh()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!Core.ManySeats.On || !On)
            {
                Lights.ClearComments();
                return;
            }

            Data.Project p;
            try { p = Data.Db.GetCurrentProject(); } catch { p = null; }
            if (p == null) { Lights.ClearComments(); return; }

            string path = Core.DrawingPath.Saved(doc.Name);
            if (path == null) { Lights.ClearComments(); return; }             // a new drawing has no path

            var ar = Core.SeatLook.Last;
            List<Comment> comments;
            // The last read is used only when it is for the project now open; otherwise the
            // project file is read, and a project with no file lights nothing.
            if (ar != null && ar.Pid == p.Id) comments = ar.Comments;
            else
            {
                string pfile = Data.Db.ProjectFileOf(p.Id);
                comments = string.IsNullOrEmpty(pfile) ? new List<Comment>() : CommentStore.ReadAll(pfile);
            }

            // Every pin carries the drawing's next letter; none known, none shown.
            string letter = "";
            // A failure or null gives an empty letter, so the pins still show without one.
            try { letter = RevClouds.NextLetter(null) ?? ""; } catch { letter = ""; }

            var marks = new List<CommentMark>();
            foreach (Comment c in comments)
            {
                if (!c.Open) continue;                    // no pin for a left-behind comment
                foreach (CommentSpot s in c.Spots)
                    if (Core.DrawingPath.Same(s.Drawing, path))
                        marks.Add(new CommentMark
                        {
                            Number = c.Number,
                            No = c.No,
                            State = c.State == CommentState.ToCheck ? 'C' : 'F',
                            Letter = letter,
                            // which space the spot sits in —
                            // the drawing's model, or a layout by name.
                            Space = string.Equals(s.Space, "Model", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(s.Space) ? "Model" : "Layout " + s.Space,
                            Corners = CornersOf(s),
                            Bound = c.Bound.Exists(b => Core.DrawingPath.Same(b.Drawing, path)),
                            Hot = c.Number == Hot,
                        });
            }
            // With no marks the old pins are cleared, so a drawing with no open comments does not
            // keep another drawing's pins.
            if (marks.Count == 0) { Lights.ClearComments(); return; }
            Lights.Comments(doc, marks);
        }

        // ---- the press ------------------------------------------------------

        // The bare-select idle reaction. A press on a lit pin opens the
        // comment's CARD — on the dispatcher, off the press's hands — and
        // reports it consumed. Everything not a lit pin is left alone and
        // returns false. The hit detection is Lights.CommentAt's.
        private static bool Press(Point3d raw)
        {
            try
            {
                if (!Core.ManySeats.On || !On) return false;
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                // A press while a command runs is left to that command.
                if (doc == null || !string.IsNullOrEmpty(doc.CommandInProgress)) return false;
                int number = Lights.CommentAt(doc, raw);
                // Zero or below means no pin was hit; with no card handler the press is not taken
                // either.
                if (number <= 0 || OpenCard == null) return false;
                // The handler is copied so the queued call uses the one seen now even if OpenCard
                // changes before it runs.
                Action<int> open = OpenCard;
                // Opening the card is queued at background priority so the click returns at once
                // and reports the press as taken.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                    (Action)(() => { try { open(number); } catch (Exception ex) { Core.Fault.Note("CommentPins — a comment pressed", ex); } }));
                return true;
            }
            catch { return false; }
        }

        private static string Key()
        {
            string host;
            // A missing machine name falls back to "seat", so the key is still well formed.
            try { host = Environment.MachineName ?? "seat"; } catch { host = "seat"; }
            return "seat_cmt." + host + ".pins";
        }

        public static bool On
        {
            // Only a stored "0" turns the pins off; no setting, any other value, or a failed read
            // leaves them on.
            get { try { return Data.Db.GetSetting(Key()) != "0"; } catch { return true; } }   // default ON
            set { try { Data.Db.SetSetting(Key(), value ? "1" : "0"); } catch (Exception ex) { Core.Fault.Note("CommentPins — Show on the Plan was not kept", ex); } }
        }
    }
}
