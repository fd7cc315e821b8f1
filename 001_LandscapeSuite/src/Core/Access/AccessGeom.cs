using System.Collections.Generic;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>A local frame: an origin, a unit direction along and a unit direction
    /// across.</summary>
    public struct AccessFrame
    {
        public LayPt O;   // origin
        public LayPt U;   // along, unit
        public LayPt N;   // across, unit

        public AccessFrame(LayPt o, LayPt u, int side = 1)
        {
            O = o;
            double l = u.Length;
            // A zero direction falls back to +X so the frame always has unit axes.
            U = l > 1e-9 ? new LayPt(u.X / l, u.Y / l) : new LayPt(1, 0);
            // N is U turned a quarter turn anticlockwise; a negative side flips it to the other
            // side.
            N = new LayPt(-U.Y, U.X) * (side < 0 ? -1 : 1);
        }

        public LayPt At(double along, double across)
        {
            return O + U * along + N * across;
        }
    }

    /// <summary>One piece of access with the level at each end, in survey points.</summary>
    public sealed class AccessPiece
    {
        /// <summary>The corners of the piece, two at its low end and two at its high end.</summary>
        public LayPt LowA;
        public LayPt LowB;
        public LayPt HighA;
        public LayPt HighB;

        public double AreaMm2 => CarParkGeom.Area(Pts);

        public string Role = "";
        public double SlopeN;
        public List<LayPt> Pts = new List<LayPt>();

        // Survey levels.
        public double Z0;
        public double Z1;
    }

    /// <summary>One line of access, open or closed, in survey points.</summary>
    public sealed class AccessLine
    {
        public bool Closed;
        public double WidthMm;
        public double Length => AccessGeom.Length(Pts, Closed);
        public string Role = "";
        public List<LayPt> Pts = new List<LayPt>();
    }

    /// <summary>One drawn piece of text, with where it sits and its angle.</summary>
    public sealed class AccessText
    {
        public string Role = "";
        public string Text = "";
        public LayPt At;
        public LayPt Away;
        public double AngleRad;
    }

    /// <summary>One obstacle, named, with its outline.</summary>
    public sealed class AccessObstacle
    {
        public string Name = "";
        public List<LayPt> Loop = new List<LayPt>();
    }
}
