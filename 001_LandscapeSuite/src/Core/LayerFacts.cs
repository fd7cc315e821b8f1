namespace LandscapeSuite.Core
{
    /// <summary>What a drawing's own switches say about a layer — ON/OFF,
    /// frozen in the drawing, locked against edits — so every caller
    /// hides the same way.</summary>
    public class LayerFacts
    {
        public string Name;
        public bool Exists;
        public bool Locked;
        public bool Frozen;
        public bool Off;

        /// <summary>
        /// Blocked includes Locked, which hides nothing; use Invisible for whether the layer can be
        /// seen.
        /// </summary>
        public bool Blocked { get { return Locked || Frozen || Off; } }

        /// <summary>The layer a viewport would photograph empty — frozen
        /// or off, named apart from Blocked, which adds Locked.</summary>
        public bool Invisible { get { return Frozen || Off; } }

        /// <summary>The one spelling of why a visible-looking thing is
        /// hidden; "" where it is not.</summary>
        public string HiddenNote()
        {
            // Both states are named together so the note says both must be undone before the thing
            // shows.
            if (Frozen && Off) return "frozen and turned off — you will not see it until it is thawed and turned back on";
            if (Frozen) return "frozen — you will not see it until it is thawed";
            if (Off) return "turned off — you will not see it until it is turned back on";
            return "";
        }
    }

}
