/*
 * Stores a car park area as an outer point list plus a list of hole point lists, each starting
 * empty.
 */
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;
namespace LandscapeSuite.Core.CarParks;

/* ----------------------------- carparking ----------------------------- */
public sealed class CarParkArea
{
    public List<LayPt> Outer = new();
    public List<List<LayPt>> Holes = new();
}
