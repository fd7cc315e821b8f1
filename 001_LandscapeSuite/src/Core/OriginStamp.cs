using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A suite tag's origin, as it stands in the tag's LS_TAGORIGIN XData: the stamp's mark
    /// (<see cref="TagOrigin.Mark"/>) and then one "key=value" string per field — the door that
    /// made it, the tag's own handle, what it labels, the project, the drawing's id and key, and
    /// the day.
    /// </summary>
    public sealed class OriginStamp
    {
        public string How = "";
        public string Own = "";
        public string Target = "";
        public string Project = "";
        public string DrawingId = "";
        public string DrawingKey = "";
        public string Date = "";

        /// <summary>The strings written after the application name, the mark first.</summary>
        public List<string> Write()
        {
            return new List<string>
            {
                TagOrigin.Mark,
                "how=" + (How ?? ""),
                "own=" + (Own ?? ""),
                "target=" + (Target ?? ""),
                "project=" + (Project ?? ""),
                "dwgid=" + (DrawingId ?? ""),
                "dwgkey=" + (DrawingKey ?? ""),
                "date=" + (Date ?? ""),
            };
        }

        /// <summary>The stamp read back from its strings; null when the first is not the mark.
        /// Keys not known are passed over, so a later stamp with more fields still reads.</summary>
        public static OriginStamp Read(IList<string> vals)
        {
            if (vals == null || vals.Count == 0
                || !string.Equals(vals[0], TagOrigin.Mark, StringComparison.Ordinal)) return null;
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
                    case "dwgid": s.DrawingId = val; break;
                    case "dwgkey": s.DrawingKey = val; break;
                    case "date": s.Date = val; break;
                }
            }
            return s;
        }
    }
}
