/*
 * Names the sides a hover can sit on and its display stages.
 */
namespace LandscapeSuite.Core
{
    public enum HoverSide { Right, Left, Below, Above }

    public enum HoverStage { None, Label, Card }
}
