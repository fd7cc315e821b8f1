/*
 * Interfaces for reading canvas notes, and for showing, clearing and counting live preview ink.
 */
using System.Collections.Generic;

namespace LandscapeSuite.Core.Laying
{
    public interface ILayCanvasNotes
    {
        IList<string> Notes { get; }
        string LastNote { get; }
    }

    public interface ILayInk
    {
        void Show(LayPicture p);
        void Clear();
        int Live { get; }
    }
}
