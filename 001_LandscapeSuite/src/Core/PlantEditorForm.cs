namespace LandscapeSuite.Core
{
    /// <summary>What the editor knows how to ask.</summary>
    public enum PlantEditControl
    {
        None, Text, Prose, Num, Range, Months, Seg, Pills, Tiles, Pick,
        WaterGroup, Shelf, Photos
    }

    /// <summary>
    /// The routes by which the plant editor can be opened.
    /// </summary>
    public enum PlantEditDoor
    {
        Add,
        Library,
        Project,
    }
}
