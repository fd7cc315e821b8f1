using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>The tags a referenced drawing holds, read as the spacing check reads the host's
        /// (bubble corners, leader segments, arrow, name and layer), so a sheet judges them with
        /// its own. The host document gives the view the corners are read in.</summary>
        internal static List<TagSpacing.Tag> ReadXrefTags(Document doc, Database xdb, Transaction xtr)
        {
            var tags = new List<TagSpacing.Tag>();
            foreach (ObjectId id in ModelSpaceRead(xdb, xtr))
            {
                if (!IsLeaderId(id)) continue;
                MLeader ml;
                try { ml = xtr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
                if (ml == null || ml.IsErased) continue;
                string name, code;
                bool ok = ReadCallout(ml, out name, out code);
                bool isArea = IsAreaTag(ml);
                Core.SetOut.CoordStampData coord = null;
                if (!ok && !isArea)
                {
                    try { coord = Core.SetOut.CoordStamp.Decode(ReadCoordWords(ml, "LS_COORDTAG")); } catch { coord = null; }
                }
                if (!TagSpacing.Judged(ok, isArea, coord != null)) continue;
                var t = new TagSpacing.Tag { Key = id, FromArrow = new List<bool>(), Area = isArea };
                try { t.Layer = ml.Layer ?? ""; } catch { t.Layer = ""; }
                try { t.Handle = ml.Handle.ToString(); } catch { t.Handle = null; }
                t.Quad = SpacingQuad(doc, ml, false);
                string nm = null;
                if (coord != null) nm = TagSpacing.CoordName(coord.East, coord.North);
                else { try { nm = ReadCodeAttr(ml, xtr); } catch { nm = null; } }
                t.Name = !string.IsNullOrEmpty(nm) ? nm : name;
                ReadLeader(ml, t);
                tags.Add(t);
            }
            return tags;
        }
    }
}
