namespace LandscapeSuite.Core
{
    /// <summary>
    /// One hardscape material: an id, a name, what it is drawn as and its sort order.
    /// </summary>
    public sealed class HardscapeMaterial
    {
        public int Sort;

        public HardscapeMaterial Copy()
        {
            // Copy takes all four fields; a new field must be added here too or copies will lose
            // it.
            return new HardscapeMaterial { Id = Id, Name = Name, DrawnAs = DrawnAs, Sort = Sort };
        }

        public string Id = "";
        public string Name = "";
        public string DrawnAs = "";
    }
}
