using System.Collections.Generic;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// The surface a laying run is drawn on. Hit takes world coordinates and returns what lies
    /// under the cursor.
    /// </summary>
    public interface ILayCanvas
    {
        void Show(LayingRun run);
        void ViewChanged();
        void Highlight(LayClick hit);
        LayClick Hit(double wcsX, double wcsY, double wcsZ);
        void Clear();
        string LastRedraw { get; }
    }

    /// <summary>
    /// A running list of notes, with the latest one also available on its own.
    /// </summary>
    public interface ILayCanvasNotes
    {
        IList<string> Notes { get; }
        string LastNote { get; }
    }

    /// <summary>
    /// Live is the number of items the ink is currently showing.
    /// </summary>
    public interface ILayInk
    {
        void Show(LayPicture p);
        void Clear();
        int Live { get; }
    }
}
