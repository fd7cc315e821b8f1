using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A suite tag's own record of who made it (see <see cref="TagOrigin"/>): the door that
    /// laid it, its own handle, what it labels, the project and the drawing, and the day. Kept
    /// as XData strings under LS_TAGORIGIN, the first of them the stamp's mark.
    /// </summary>
    public sealed class OriginStamp
    {
        public string How = "";
        /// <summary>The handle the tag was laid under.</summary>
        public string Own = "";
        /// <summary>What the tag labels: "bed:" and the bed's key, a block or a hatch handle.</summary>
        public string Target = "";
        public string Project = "";
        public string DrawingId = "";
        public string DrawingKey = "";
        /// <summary>The day it was laid, yyyy-MM-dd.</summary>
        public string Date = "";

        /// <summary>The stamp as its strings: the mark, then each field as key=value.</summary>
        public List<string> Write()
        {
            return new List<string>
            {
                TagOrigin.Mark,
                "how=" + (How ?? ""), "own=" + (Own ?? ""), "target=" + (Target ?? ""),
                "project=" + (Project ?? ""), "drawingid=" + (DrawingId ?? ""),
                "drawingkey=" + (DrawingKey ?? ""), "date=" + (Date ?? ""),
            };
        }

        /// <summary>The stamp back from its strings; null when they do not start with the
        /// mark. A field it does not know is skipped.</summary>
        public static OriginStamp Read(IList<string> vals)
        {
            if (vals == null || vals.Count == 0 || vals[0] != TagOrigin.Mark) return null;
            var s = new OriginStamp();
            for (int i = 1; i < vals.Count; i++)
            {
                string v = vals[i] ?? "";
                int eq = v.IndexOf('=');
                if (eq <= 0) continue;
                string val = v.Substring(eq + 1);
                switch (v.Substring(0, eq))
                {
                    case "how": s.How = val; break;
                    case "own": s.Own = val; break;
                    case "target": s.Target = val; break;
                    case "project": s.Project = val; break;
                    case "drawingid": s.DrawingId = val; break;
                    case "drawingkey": s.DrawingKey = val; break;
                    case "date": s.Date = val; break;
                }
            }
            return s;
        }
    }

    /// <summary>The drawing a tag stands in now: its project, its id and its key.</summary>
    public sealed class OriginHere
    {
        public string Project = "";
        public string DrawingId = "";
        public string DrawingKey = "";
    }

    /// <summary>What one leader structure shows, as <see cref="TagOrigin.Judge"/> reads
    /// it.</summary>
    public sealed class OriginFacts
    {
        public string Handle = "";
        /// <summary>Its stamp, or null when it carries none.</summary>
        public OriginStamp Stamp;
        /// <summary>It carries the suite's own tag XData.</summary>
        public bool SuiteTag;
        /// <summary>The tag its stamp names still stands under its own handle.</summary>
        public bool StampedTagStands;
        /// <summary>Another tag with the same stamp stands too.</summary>
        public bool TwiceCopy;
        /// <summary>Dressed as a suite tag: its layer, style and arrow.</summary>
        public bool LooksOurs;
        /// <summary>Its words carry a suite tag code.</summary>
        public bool PrintsOurCode;
        /// <summary>Its arrow lands on one of the suite's things.</summary>
        public bool LandsOnOurs;
    }
}
