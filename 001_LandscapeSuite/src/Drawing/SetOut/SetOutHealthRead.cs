using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using System.Collections.Generic;

namespace LandscapeSuite.Drawing.SetOut
{
    /// <summary>
    /// What the Health scan reads for the setting out: the reading, the
    /// planned follow, and the rows it adds.
    /// </summary>
    public sealed class SetOutHealthRead
    {
        /// <summary>The setting out reading the from-a-line rows are judged on.</summary>
        public SetOutReading Reading = null;
        /// <summary>The planned follow, if any.</summary>
        public FollowPlan Follow = null;
        /// <summary>How many things carry no readable tag.</summary>
        public int UntaggedThings = 0;
        /// <summary>Handles of the untagged things.</summary>
        public List<string> Untagged = new List<string>();
        /// <summary>Rows the Health scan appends.</summary>
        public List<Problem> More = new List<Problem>();
    }
}
