/*
 * Names eight placement controls; their declaration order sets their numbers.
 */
namespace LandscapeSuite.Annotation
{
    enum PlaceCtl
    {
        Switch,
        Quick,
        Lead,
        Land,
        Gap,
        Angle,
        Stepper,
        Pill,
    }
}
