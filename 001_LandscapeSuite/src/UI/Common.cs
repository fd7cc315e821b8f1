using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.IO;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI {
    /// <summary>What one element of an anatomy diagram is.</summary>
    internal enum AnatKind { Line, Circle, Poly, Arc, Text, Path }

    /// <summary>The answer to a question.</summary>
    internal enum AskAnswer { Keep, Act, Second, Cancel = Keep, No = Keep, None = Keep }

    /// <summary>How far in a card sits: in the library, in a project, on a
    /// card, or placed.</summary>
    public enum CardTier { Library, Project, Card, Placed, Size }

    /// <summary>The unit a code's value is in.</summary>
    public enum CodeUnit { Length, Ratio, Count, Slope, Mm, Kind, Text, Deg, Area, None }

    /// <summary>What to do with changes when a card closes.</summary>
    internal enum CloseChoice { Keep, Throw, Save }
    /// <summary>The kind of one facet of a flash screen.</summary>
    internal enum FacetKind { Chips, Icons, Range, Wheel, Group, CatGroups, Sources, Months, List, Tree }

    /// <summary>A control that holds the one open selection-wheel at a
    /// time.</summary>
    internal interface IWheelOwner {
        /// <summary>
        /// Only one open selection-wheel is held at a time, by whichever owner returns true here.
        /// </summary>
        bool OwnsWheel { get; }
    }
}
