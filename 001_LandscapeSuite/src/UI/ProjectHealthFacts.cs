using System;
using System.Collections.Generic;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;

namespace LandscapeSuite.UI
{
    /// <summary>Plain data for the Project Health card.</summary>
    public class HealthFacts
    {
        /// <summary>
        /// Empty string, not null, marks no active drawing, though the field itself starts null.
        /// </summary>
        public string ActivePath;            // the drawing you are working on (full path); "" if none
        public string Job = "", Rev = "", Set = "", Checked = "", Ran = "";
        public List<string> ReadFromSave = new List<string>();   // drawings still showing their last save in memory
        public DateTime ReadAt;
        /// <summary>
        /// Kept apart from notes so an unread drawing can never add up to a clean result.
        /// </summary>
        public int CouldNotRead;             // drawings no step could open: flagged, never "clean"
        public int MutedCount;               // problems ignored before — counted, not shown
        /// <summary>
        /// Checked before a zero note count, so an empty session never reads as "No problems
        /// found".
        /// </summary>
        public bool NoDrawingOpen;           // the session has no drawing — the sheet and the bars must say so, never "No problems found"

        public List<HealthNote> Notes = new List<HealthNote>();
        public string LastRecord = "";                            // the last record written this session
        /// <summary>
        /// Called with two strings to get a drawing's comment corner; left null, no comments are
        /// looked up.
        /// </summary>
        public Func<string, string, HealthComment.Hold> Holds;    // a drawing's comment corner — null: none is asked
    }

    public class HealthNote
    {
        public string Path, Text;        // one problem and where it is
        /// <summary>
        /// An empty Door means the line gets no button; an empty Word is shown as "Show".
        /// </summary>
        public string Word, Door, Tip;   // the thing that answers it, and what pressing it does
    }

    /// <summary>One problem nobody is asking about.</summary>
    public class HealthMuted
    {
        public string Key = "", Text = "", When = "";
    }
}
