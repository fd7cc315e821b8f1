namespace LandscapeSuite.UI
{
    public partial class WayPane
    {
        /// <summary>Pick another plant for a clump line in Project Items: the line leaves the clump
        /// and the plant picked joins it. The leading line stays; its pick only asks for a plant to add.</summary>
        public void PickClumpLine(string key)
        {
            var lines = ClumpLines;
            int i = lines.FindIndex(l => l.Key == key);
            if (i > 0) ClumpV.RemovePart(key);
            AskPlants("The Clump");
            SayShown();
        }

        /// <summary>A clump line's count from its chooser: i plants of it; 0 leaves it out of the clump.</summary>
        public void SetClumpLine(string key, int i)
        {
            if (string.IsNullOrEmpty(key) || i < 0) return;
            if (i == 0) ClumpV.RemovePart(key);
            else ClumpV.SetPartCount(key, i);
            SayShown();
        }
    }
}
