using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.Drawing.Presentation
{
    // One hard-landscape area as read off the drawing — the hatch, where it
    // stands, the row it was laid from and what it is finished in.
    public sealed class PresHardArea
    {
        /// <summary>
        /// Fields other than those with defaults start null or zero and are filled by whatever
        /// reads the area off the drawing.
        /// </summary>
        public ObjectId HatchId;
        public ObjectId OwnerId;
        public ObjectId TopId;
        public bool InBlock;
        public bool Laid;
        public bool Grey;
        public bool H1Solid;
        public bool TopSolid;
        public double Elevation;
        public LayRecord Record;
        public List<IList<LayPt>> LoopsMm;
        public LayPlace Place;

        public string Handle = "";
        public string ItemId = "";
        public string ItemName = "";
        public string VariantKey = "";
        /// <summary>
        /// Millimetres per drawing unit, 1 until set, matching the fallback the draw classes use.
        /// </summary>
        public double MmPerU = 1.0;
        /// <summary>
        /// Defaults to the plan's +Z normal.
        /// </summary>
        public double[] Normal = new double[] { 0, 0, 1 };
        public PaveFinish Finish = new PaveFinish();
        public List<PaveColour> Colours = new List<PaveColour>();
        public readonly List<PresLoop> LoopData = new List<PresLoop>();
        public string Sig = "";
        internal string TopKey = "";

        // Two colours or more make a mix.
        public bool Mix
        {
            // A single colour or none is not a mix.
            get { return Colours.Count >= 2; }
        }

        // The floor the laid row stands on; nothing for an area not laid.
        public string Floor
        {
            get
            {
                // Returns an empty string rather than null whenever the area is not laid, has no
                // row, or its row has no floor.
                if (!Laid || Record == null) return "";
                return Record.Floor ?? "";
            }
        }
    }
}
