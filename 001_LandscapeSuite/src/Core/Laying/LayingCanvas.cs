namespace LandscapeSuite.Core.Laying
{
    using System;

    /// <summary>One chip on the page: where it sits, its key and its words.</summary>
    public sealed class LayChip
    {
        /// <summary>
        /// The chip's position; it is null until set, unlike Key and Words, which default to "".
        /// </summary>
        public LandscapeSuite.Core.Lay.LayPt At;
        public string Key = "";
        public string Words = "";
    }

    /// <summary>What a click on the page hit: an edge, the loupe, the field,
    /// a chip, an area or a shape.</summary>
    public sealed class LayClick
    {
        public EdgeHit Edge;
        public bool Loupe;
        public bool Field;
        /// <summary>
        /// -1 means no area was hit; 0 is a real index.
        /// </summary>
        public int Area = -1;
        public string ChipKey = "";
        /// <summary>
        /// -1 means no shape was hit, which Nothing tests as Shape &lt; 0.
        /// </summary>
        public int Shape = -1;

        /// <summary>True where the click hit nothing at all.</summary>
        public bool Nothing
            => (Edge == null || Edge.Kind == EdgeHitKind.None)
               && ChipKey.Length == 0 && !Loupe && Shape < 0 && !Field && Area < 0;
    }

    /// <summary>The host that draws the run's pattern and answers back what
    /// the operator picked.</summary>
    public interface ILayCanvas
    {
        /// <summary>Draw (or redraw) the run.</summary>
        void Show(LayingRun run);

        /// <summary>The view moved or turned: draw again.</summary>
        void ViewChanged();

        /// <summary>Show the operator's last pick.</summary>
        void Highlight(LayClick hit);

        /// <summary>What lies at one world point.</summary>
        LayClick Hit(double wcsX, double wcsY, double wcsZ);

        /// <summary>Erase the run's pattern from the page.</summary>
        void Clear();

        /// <summary>The last redraw's words.</summary>
        string LastRedraw { get; }
    }

    /// <summary>The default host: draws nothing, finds nothing.</summary>
    public sealed class NullLayCanvas : ILayCanvas
    {
        public void Show(LayingRun run) { }
        public void ViewChanged() { }
        public void Highlight(LayClick hit) { }
        /// <summary>
        /// A fresh empty hit, whose Nothing is true, so callers never get null back.
        /// </summary>
        public LayClick Hit(double wcsX, double wcsY, double wcsZ) => new LayClick();
        public void Clear() { }
        public string LastRedraw => "";
    }

    /// <summary>Where the host registers its canvas; until it does, the null
    /// canvas.</summary>
    public static class LayingCanvas
    {
        /// <summary>
        /// A replaceable factory: the host assigns its own before a run asks for a canvas, and
        /// every call makes a new instance.
        /// </summary>
        public static Func<ILayCanvas> Make = () => new NullLayCanvas();
    }
}
