// Stand-in for the AutoCAD API: the editor (command line) of a document. Messages go to the host's output;
// every prompt is answered by the next answer line (StandIn.Host.HostIO.Input):
//   a point "x,y[,z]"; a keyword (its name, or the start of one name); a number; a string; an entity by its
//   handle (hex, optionally followed by a pick point); a selection as handles (or ALL); an empty line is
//   Enter; "*Cancel*" (or an exhausted input) is Esc. An answer that does not fit is refused and asked again,
//   as the command line does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StandIn.Host;

namespace Autodesk.AutoCAD.EditorInput
{
    public partial class Editor
    {
        readonly Document _doc;
        ObjectId[] _implied = new ObjectId[0];

        internal Editor(Document doc) { _doc = doc; }

        public Document Document => _doc;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>True when no command is running in the document.</summary>
        public bool IsQuiescent => _doc.CommandInProgress.Length == 0;
        /// <summary>Set when a prompt of the running command was answered with Esc.</summary>
        internal bool CancelSeen;

        /// <summary>
        /// This stub raises the event through RaisePointMonitor, which the prompts here call once a
        /// typed point or a picked entity is accepted, not as a cursor moves. AutoCAD raises it
        /// while the cursor moves over the drawing.
        /// </summary>
        public event PointMonitorEventHandler PointMonitor;

        public void WriteMessage(string message, params object[] parameter)
        {
            HostIO.Out.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        /// <summary>Nothing is drawn: the output is flushed so everything written shows.</summary>
        public void UpdateScreen() => HostIO.Out.Flush();
        /// <summary>
        /// Nothing is regenerated in this stub: the output is only flushed, as UpdateScreen does.
        /// AutoCAD's Regen regenerates the drawing's display.
        /// </summary>
        public void Regen() => HostIO.Out.Flush();

        // ---- reading answers

        string Ask(string shown)
        {
            HostIO.Out.Write(shown);
            string line = HostIO.Input.Next(out bool echo);
            if (line == null || echo) HostIO.Out.WriteLine(line ?? AnswerInput.Cancel);
            if (line == null || IsCancel(line)) { CancelSeen = true; return null; }
            return line.Trim();
        }

        static bool IsCancel(string line) =>
            line.IndexOf('\x03') >= 0 || string.Equals(line.Trim(), AnswerInput.Cancel, StringComparison.OrdinalIgnoreCase);

        void Refuse(string why) => HostIO.Out.WriteLine(why);

        internal static bool TryPoint(string text, out Point3d p)
        {
            p = Point3d.Origin;
            string[] parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        static bool TryNumber(string text, out double d) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d);

        /// <summary>The point a typed UCS coordinate stands for in the world.</summary>
        Point3d ToWorld(Point3d ucs) => ucs.TransformBy(CurrentUserCoordinateSystem);

        internal void RaisePointMonitor(Point3d ucsPoint)
        {
            if (PointMonitor == null) return;
            Point3d w = ToWorld(ucsPoint);
            PointMonitor(this, new PointMonitorEventArgs(new InputPointContext(w, w, PickedAt(w))));
        }

        // ---- points

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options) => AskPoint(options.Shown, options.Keywords, options.AllowNone);

        public PromptPointResult GetCorner(PromptCornerOptions options) => AskPoint(options.Shown, options.Keywords, options.AllowNone);

        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));

        /// <summary>A point for a drop: the same answer as a point prompt, with no keywords.</summary>
        internal PromptPointResult AskDropPoint(string message) => AskPoint(message, new KeywordCollection(), false);

        internal PromptPointResult AskPoint(string shown, KeywordCollection keywords, bool allowNone)
        {
            for (;;)
            {
                string t = Ask(shown);
                if (t == null) return new PromptPointResult(PromptStatus.Cancel, null, Point3d.Origin);
                if (t.Length == 0)
                {
                    if (!string.IsNullOrEmpty(keywords.Default)) return new PromptPointResult(PromptStatus.Keyword, keywords.Default, Point3d.Origin);
                    if (allowNone) return new PromptPointResult(PromptStatus.None, null, Point3d.Origin);
                    Refuse("Point or option keyword required.");
                    continue;
                }
                if (TryPoint(t, out Point3d p))
                {
                    RaisePointMonitor(p);
                    return new PromptPointResult(PromptStatus.OK, null, p);
                }
                Keyword kw = keywords.Match(t);
                if (kw != null) return new PromptPointResult(PromptStatus.Keyword, kw.GlobalName, Point3d.Origin);
                Refuse("Invalid point.");
            }
        }

        // ---- keywords and strings

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            for (;;)
            {
                string t = Ask(options.Shown);
                if (t == null) return new PromptResult(PromptStatus.Cancel, null);
                if (t.Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default)) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, null);
                    Refuse("Invalid option keyword.");
                    continue;
                }
                Keyword kw = options.Keywords.Match(t);
                if (kw != null) return new PromptResult(PromptStatus.OK, kw.GlobalName);
                Refuse("Invalid option keyword.");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string t = Ask(options.Shown);
            if (t == null) return new PromptResult(PromptStatus.Cancel, null);
            if (t.Length == 0 && options.UseDefaultValue) return new PromptResult(PromptStatus.OK, options.DefaultValue);
            // Without AllowSpaces a space ends the answer, as Enter would.
            if (!options.AllowSpaces && t.IndexOf(' ') >= 0) t = t.Substring(0, t.IndexOf(' '));
            Keyword kw = options.Keywords.Match(t);
            if (kw != null) return new PromptResult(PromptStatus.Keyword, kw.GlobalName);
            return new PromptResult(PromptStatus.OK, t);
        }

        /// <summary>
        /// No file dialog appears in this stub: the typed answer is the path, with surrounding
        /// double quotes dropped ("a b.dwg" gives a b.dwg). AutoCAD shows a dialog here unless
        /// FILEDIA is 0.
        /// </summary>
        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            string t = Ask(options.Shown);
            if (t == null) return new PromptFileNameResult(PromptStatus.Cancel, null);
            if (t.Length == 0) return new PromptFileNameResult(PromptStatus.None, null);
            return new PromptFileNameResult(PromptStatus.OK, t.Trim('"'));
        }

        // ---- numbers

        /// <summary>The shared part of the number prompts: Esc, Enter (default or None), a keyword, or a number
        /// that passes the zero/negative rules. Null when the answer is for the caller to read (a point).</summary>
        PromptDoubleResult Numeric(string t, PromptNumericalOptions o, double defaultValue, out bool again, out Point3d? point)
        {
            again = false; point = null;
            if (t == null) return new PromptDoubleResult(PromptStatus.Cancel, null, 0);
            if (t.Length == 0)
            {
                if (o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, null, defaultValue);
                if (!string.IsNullOrEmpty(o.Keywords.Default)) return new PromptDoubleResult(PromptStatus.Keyword, o.Keywords.Default, 0);
                if (o.AllowNone) return new PromptDoubleResult(PromptStatus.None, null, 0);
                Refuse("Requires a value."); again = true; return null;
            }
            if (TryNumber(t, out double d))
            {
                if (d == 0 && !o.AllowZero) { Refuse("Value must not be zero."); again = true; return null; }
                if (d < 0 && !o.AllowNegative) { Refuse("Value must be positive."); again = true; return null; }
                return new PromptDoubleResult(PromptStatus.OK, null, d);
            }
            Keyword kw = o.Keywords.Match(t);
            if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, kw.GlobalName, 0);
            if (TryPoint(t, out Point3d p)) { point = p; return null; }
            Refuse("Requires a number."); again = true; return null;
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            for (;;)
            {
                var r = Numeric(Ask(options.Shown), options, options.DefaultValue, out bool again, out Point3d? p);
                if (r != null) return r;
                if (!again) Refuse("Requires a number.");
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            for (;;)
            {
                var r = Numeric(Ask(options.Shown), options, options.DefaultValue, out bool again, out Point3d? p);
                if (r == null) { if (!again) Refuse("Requires an integer value."); continue; }
                if (r.Status != PromptStatus.OK) return new PromptIntegerResult(r.Status, r.StringResult, 0);
                if (r.Value != Math.Floor(r.Value) || Math.Abs(r.Value) > int.MaxValue) { Refuse("Requires an integer value."); continue; }
                int i = (int)r.Value;
                if (i < options.LowerLimit || i > options.UpperLimit)
                {
                    Refuse("Value must be between " + options.LowerLimit + " and " + options.UpperLimit + ".");
                    continue;
                }
                return new PromptIntegerResult(PromptStatus.OK, null, i);
            }
        }

        /// <summary>A number, or a point: the distance to it from the base point (or from a first point asked for).</summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options)
        {
            for (;;)
            {
                var r = Numeric(Ask(options.Shown), options, options.DefaultValue, out bool again, out Point3d? p);
                if (r != null) return r;
                if (again) continue;
                Point3d from = p.Value;
                if (options.UseBasePoint) return new PromptDoubleResult(PromptStatus.OK, null, options.BasePoint.DistanceTo(from));
                var second = AskPoint("\nSpecify second point: ", new KeywordCollection(), false);
                if (second.Status != PromptStatus.OK) return new PromptDoubleResult(second.Status, null, 0);
                return new PromptDoubleResult(PromptStatus.OK, null, from.DistanceTo(second.Value));
            }
        }

        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));

        /// <summary>An angle typed in degrees, or a point seen from the base point; the value is in radians.</summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions options)
        {
            for (;;)
            {
                string t = Ask(options.Shown);
                if (t == null) return new PromptDoubleResult(PromptStatus.Cancel, null, 0);
                if (t.Length == 0)
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, null, options.DefaultValue);
                    if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, null, 0);
                    Refuse("Requires a valid angle or two points."); continue;
                }
                // This stub always takes the number as degrees counterclockwise from the X axis
                // (90 gives pi/2). AutoCAD reads a typed angle in the drawing's current angle
                // units.
                if (TryNumber(t, out double deg))
                {
                    if (deg == 0 && !options.AllowZero) { Refuse("Value must not be zero."); continue; }
                    return new PromptDoubleResult(PromptStatus.OK, null, deg * Math.PI / 180.0);
                }
                Keyword kw = options.Keywords.Match(t);
                if (kw != null) return new PromptDoubleResult(PromptStatus.Keyword, kw.GlobalName, 0);
                if (TryPoint(t, out Point3d p))
                {
                    Point3d from = options.BasePoint;
                    if (!options.UseBasePoint)
                    {
                        var second = AskPoint("\nSpecify second point: ", new KeywordCollection(), false);
                        if (second.Status != PromptStatus.OK) return new PromptDoubleResult(second.Status, null, 0);
                        from = p; p = second.Value;
                    }
                    double a = Math.Atan2(p.Y - from.Y, p.X - from.X);
                    return new PromptDoubleResult(PromptStatus.OK, null, a < 0 ? a + 2 * Math.PI : a);
                }
                Refuse("Requires a valid angle or two points.");
            }
        }

        // ---- entities

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            for (;;)
            {
                string t = Ask(options.Shown);
                if (t == null) return new PromptEntityResult(PromptStatus.Cancel, null, ObjectId.Null, Point3d.Origin);
                if (t.Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default)) return new PromptEntityResult(PromptStatus.Keyword, options.Keywords.Default, ObjectId.Null, Point3d.Origin);
                    return new PromptEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, null, ObjectId.Null, Point3d.Origin);
                }
                Keyword kw = options.Keywords.Match(t);
                if (kw != null) return new PromptEntityResult(PromptStatus.Keyword, kw.GlobalName, ObjectId.Null, Point3d.Origin);
                string[] parts = t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ObjectId id = EntityByHandle(parts[0]);
                if (id.IsNull) { Refuse("*Invalid selection*"); continue; }
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.Value ? id.ObjectClass == a.Key : id.ObjectClass.IsDerivedFrom(a.Key)))
                {
                    WriteMessage(options.RejectMessage ?? "");
                    HostIO.Out.WriteLine();
                    continue;
                }
                Point3d picked = parts.Length > 1 && TryPoint(parts[1], out Point3d pp) ? pp : PointOn(id);
                RaisePointMonitor(picked);
                return new PromptEntityResult(PromptStatus.OK, null, id, picked);
            }
        }

        /// <summary>"h1 h2 ... hn": the entity hn, picked inside the block references h1 (outermost) to hn-1.</summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            for (;;)
            {
                string t = Ask(options.Shown);
                var none = new ObjectId[0];
                if (t == null) return new PromptNestedEntityResult(PromptStatus.Cancel, null, ObjectId.Null, Point3d.Origin, none, Matrix3d.Identity);
                if (t.Length == 0)
                    return new PromptNestedEntityResult(options.AllowNone ? PromptStatus.None : PromptStatus.Error, null, ObjectId.Null, Point3d.Origin, none, Matrix3d.Identity);
                Keyword kw = options.Keywords.Match(t);
                if (kw != null) return new PromptNestedEntityResult(PromptStatus.Keyword, kw.GlobalName, ObjectId.Null, Point3d.Origin, none, Matrix3d.Identity);
                var ids = t.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(EntityByHandle).ToList();
                if (ids.Count == 0 || ids.Any(i => i.IsNull)) { Refuse("*Invalid selection*"); continue; }
                Matrix3d xf = Matrix3d.Identity;
                using (var tr = _doc.Database.TransactionManager.StartOpenCloseTransaction())
                    for (int i = 0; i < ids.Count - 1; i++)
                        if (tr.GetObject(ids[i], OpenMode.ForRead) is BlockReference br) xf = xf * br.BlockTransform;
                var containers = ids.Take(ids.Count - 1).Reverse().ToArray();
                Point3d picked = PointOn(ids[ids.Count - 1]).TransformBy(xf);
                return new PromptNestedEntityResult(PromptStatus.OK, null, ids[ids.Count - 1], picked, containers, xf);
            }
        }

        /// <summary>The live entity a hex handle names in this drawing; Null when there is none (a pick finds only
        /// entities: the handle of a layer, a dictionary or another record names nothing that can be picked).</summary>
        internal ObjectId EntityByHandle(string hex)
        {
            if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)) return ObjectId.Null;
            if (!_doc.Database.TryGetObjectId(new Handle(value), out ObjectId id) || id.IsErased || !(id.Target is Entity)) return ObjectId.Null;
            return id;
        }

        /// <summary>Where a pick on the entity lands when none was typed: the start of a curve, else the middle of its extents.</summary>
        Point3d PointOn(ObjectId id)
        {
            using (var tr = _doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent is Curve c) return c.StartPoint;
                if (ent is BlockReference br) return br.Position;
                try
                {
                    Extents3d e = ent.GeometricExtents;
                    return e.MinPoint + (e.MaxPoint - e.MinPoint) * 0.5;
                }
                catch (Runtime.Exception) { return Point3d.Origin; }
            }
        }

        // ---- the command line's other doors

        public Point3d PointToWorld(System.Windows.Point screen) => Views.ScreenToWorld(this, screen.X, screen.Y);

        /// <summary>Hides the window while the command line asks, and brings it back when disposed.</summary>
        public EditorUserInteraction StartUserInteraction(System.Windows.Window window) => new EditorUserInteraction(window);

        public void Command(params object[] parameter) => Session.Dispatcher.RunInline(_doc, parameter);

        /// <summary>
        /// The command runs to its end before this returns, so the task is already finished, or
        /// faulted with the exception the command threw rather than throwing it here. AutoCAD's
        /// CommandAsync returns a CommandResult to await instead of a Task.
        /// </summary>
        public System.Threading.Tasks.Task CommandAsync(params object[] parameter)
        {
            try
            {
                Session.Dispatcher.RunInline(_doc, parameter);
                return System.Threading.Tasks.Task.FromResult(true);
            }
            catch (System.Exception ex)
            {
                var failed = new System.Threading.Tasks.TaskCompletionSource<bool>();
                failed.SetException(ex);
                return failed.Task;
            }
        }
    }

    public sealed class EditorUserInteraction : IDisposable
    {
        readonly object _window;
        readonly bool _wasVisible;

        internal EditorUserInteraction(System.Windows.Window window)
        {
            _window = window;
            if (window == null) return;
            _wasVisible = window.IsVisible;
            if (_wasVisible) window.Hide();
        }

        public void Dispose()
        {
            if (_window is System.Windows.Window w && _wasVisible) w.Show();
        }
    }
}
