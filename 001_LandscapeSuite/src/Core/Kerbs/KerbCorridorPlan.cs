/*
 * Enumerations for kerb curve handling, host checks and kerb piece kinds.
 */
namespace LandscapeSuite.Core.Kerbs
{
    public enum CurveTake { Straight, RadiusUnit, Half, CutStraights, Tapered }

    public enum HostVerdict { Fine, Moved, Missing }

    public enum KerbPieceKind { Whole, Cut, Mitre, Taper, RadiusUnit, Quadrant, Hand }
}
