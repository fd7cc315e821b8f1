/*
 * Holds the result of a check for tags that have drifted from their plants, small records for
 * plants, tag targets and laid tags, and a jig that previews a manual tag while the user picks a
 * point. In the jig, Sampler stores each new cursor point and WorldDraw redraws from it. In the
 * knee step WorldDraw draws only a line from the arrow to the cursor. Otherwise it moves the
 * cursor into UCS coordinates, asks the ManualTag for the shoulder and bubble positions, then
 * draws the leader and the bubble outline back in world space.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Annotation;
using static LandscapeSuite.Core.TagRuns;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // The outcome of one check for tags that have drifted away from their plants.
        public class AdriftRoll
        {
            public bool Ran;
            public string Failed;
            public int Unjudged;

            /// <summary>
            /// Read straight from Tags, so it always matches the list's size.
            /// </summary>
            public int Count
            {
                get { return Tags.Count; }
            }

            public readonly List<AdriftTag> Tags = new List<AdriftTag>();
        }

        private sealed class OnePlant
        {
            public ObjectId Id;
            public BlockInfo Info;
            public double R;
        }

        private sealed class OneTarget
        {
            public Core.TagRuns.Kind Kind;
            public ObjectId Id;
            public string Pid;        // the plant the tag is for
            public string Pname;      // its displayed name
            public string Vkey;       // its variety key
            public string BedSfx = ""; // the suffix a bed tag carries
            public string Handle;
            public Point3d Arrow; // where the line goes
            public double Area;
            public double LenM;
            public int HedgePlants = -1; // the hedge's plant count, -1 = not a hedge tag
        }

        private sealed class OneLaid
        {
            public ObjectId Id;
            public bool NoRoom;
            public string Limits;
        }

        // Drags a manual tag: either a plain line from the arrow (knee step) or the full leader with the bubble outline.
        private sealed class ManualTagJig : DrawJig
        {
            private readonly ManualTag _m;
            private readonly Point3d _arrow;
            private readonly bool _knee;
            private readonly Matrix3d _ucs;
            private readonly Matrix3d _toUcs;
            private readonly Vector3d _n;
            private readonly double _bhw;
            private readonly double _bhh;
            private readonly double _bdy;
            private readonly string _prompt;
            private Point3d _p;

            public ManualTagJig(ManualTag m, Point3d arrow, bool knee, Matrix3d ucs, double bubbleHalfW, double bubbleHalfH, double bubbleDy, string prompt)
            {
                _m = m;
                _arrow = arrow;
                _knee = knee;
                // Starting at the arrow means a first sample at the arrow itself reports NoChange.
                _p = arrow;
                _ucs = ucs;
                // The inverse is computed once here, so each redraw can map the cursor into the
                // UCS without inverting the matrix again.
                _toUcs = ucs.Inverse();
                Vector3d normal = Vector3d.ZAxis;
                normal = normal.TransformBy(ucs);
                _n = normal.GetNormal();
                // A zero or negative half width becomes 1, and a missing half height copies the
                // half width, so the bubble is never drawn flat; inputs (0, 0) give a 2 by 2
                // square.
                _bhw = bubbleHalfW > 0d ? bubbleHalfW : 1d;
                _bhh = bubbleHalfH > 0d ? bubbleHalfH : _bhw;
                _bdy = bubbleDy;
                _prompt = prompt;
            }

            public Point3d Point
            {
                get { return _p; }
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions options = new JigPromptPointOptions(_prompt);
                options.UserInputControls = UserInputControls.Accept3dCoordinates;
                PromptPointResult result = prompts.AcquirePoint(options);
                // Any status other than OK ends the drag as cancelled.
                if (result.Status != PromptStatus.OK)
                {
                    return SamplerStatus.Cancel;
                }
                // An unmoved cursor reports NoChange, which skips a redraw.
                if (result.Value.IsEqualTo(_p))
                {
                    return SamplerStatus.NoChange;
                }
                _p = result.Value;
                return SamplerStatus.OK;
            }

            protected override bool WorldDraw(WorldDraw draw)
            {
                // Exceptions during drawing are caught and true is still returned, so a failing
                // frame does not stop the drag.
                try
                {
                    if (_knee)
                    {
                        draw.Geometry.WorldLine(_arrow, _p);
                        return true;
                    }
                    // Preview and the knee coordinates Kx and Ky are in UCS plane terms, and
                    // local.Z keeps every drawn point at the cursor's UCS elevation.
                    Point3d local = _p.TransformBy(_toUcs);
                    double shoulderX, shoulderY, bubbleX, bubbleY;
                    _m.Preview(local.X, local.Y, _bhw, out shoulderX, out shoulderY, out bubbleX, out bubbleY);
                    // The knee comes from the values held on _m, not from the cursor, so only the
                    // shoulder and bubble follow the mouse.
                    Point3d knee = new Point3d(_m.Kx, _m.Ky, local.Z).TransformBy(_ucs);
                    Point3d shoulder = new Point3d(shoulderX, shoulderY, local.Z).TransformBy(_ucs);
                    draw.Geometry.WorldLine(_arrow, knee);
                    draw.Geometry.WorldLine(knee, shoulder);
                    // The box is centred at bubbleX and bubbleY plus _bdy; a bubble at (10, 5)
                    // with half sizes 3 and 1 and _bdy 0.5 spans x 7 to 13 and y 4.5 to 6.5.
                    Point3d c1 = new Point3d(bubbleX - _bhw, bubbleY + _bdy - _bhh, local.Z).TransformBy(_ucs);
                    Point3d c2 = new Point3d(bubbleX + _bhw, bubbleY + _bdy - _bhh, local.Z).TransformBy(_ucs);
                    Point3d c3 = new Point3d(bubbleX + _bhw, bubbleY + _bdy + _bhh, local.Z).TransformBy(_ucs);
                    Point3d c4 = new Point3d(bubbleX - _bhw, bubbleY + _bdy + _bhh, local.Z).TransformBy(_ucs);
                    draw.Geometry.WorldLine(c1, c2);
                    draw.Geometry.WorldLine(c2, c3);
                    draw.Geometry.WorldLine(c3, c4);
                    draw.Geometry.WorldLine(c4, c1);
                }
                catch
                {
                }
                return true;
            }
        }
    }
}
