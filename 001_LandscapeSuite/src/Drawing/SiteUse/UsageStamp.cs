using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.SiteUse;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// The usages a thing wears, as US: words (UsageTag) inside the thing's own suite XData — a
    /// placed item's identity, a zone's record, a tool's own stamp — so they travel with it.
    /// </summary>
    public static class UsageStamp
    {
        private const string Identity = "LS_PLANT";

        /// <summary>Every application's values on the thing, by application, in order.</summary>
        private static List<KeyValuePair<string, List<TypedValue>>> Apps(DBObject o)
        {
            var apps = new List<KeyValuePair<string, List<TypedValue>>>();
            ResultBuffer rb;
            try { rb = o == null ? null : o.XData; } catch { rb = null; }
            if (rb == null) return apps;
            List<TypedValue> cur = null;
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    cur = new List<TypedValue>();
                    apps.Add(new KeyValuePair<string, List<TypedValue>>(tv.Value as string ?? "", cur));
                }
                else if (cur != null) cur.Add(tv);
            }
            return apps;
        }

        /// <summary>
        /// The suite application the thing's usages are written under: its item identity first,
        /// a zone's record next, else the first stamp of the suite it carries; null when the thing
        /// carries none (it is not the suite's).
        /// </summary>
        public static string AppOf(DBObject o)
        {
            var names = Apps(o).Select(a => a.Key).ToList();
            if (names.Contains(Identity)) return Identity;
            if (names.Contains(UsageZones.App)) return UsageZones.App;
            return names.FirstOrDefault(n => n.StartsWith("LS_", StringComparison.Ordinal)
                && n != Drawing.AssignEngine.MemoApp);
        }

        /// <summary>The usage ids the thing wears, each once; empty when none.</summary>
        public static List<string> Read(DBObject o)
        {
            var words = new List<string>();
            foreach (var a in Apps(o))
                foreach (var tv in a.Value)
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString) words.Add(tv.Value as string);
            return UsageTag.Decode(words);
        }

        /// <summary>The first usage the thing wears, or null.</summary>
        public static string First(DBObject o)
        {
            return Read(o).FirstOrDefault();
        }

        /// <summary>
        /// The thing wears exactly these usages from now on (none clears them). False when it
        /// carries no stamp of the suite to write them under.
        /// </summary>
        public static bool Write(DBObject o, IList<string> ids)
        {
            string app = AppOf(o);
            if (app == null) return false;
            var mine = Apps(o).First(a => a.Key == app).Value;
            var keep = mine.Where(tv => !(tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString && UsageTag.Is(tv.Value as string))).ToList();
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app));
            foreach (var tv in keep) rb.Add(tv);
            foreach (var w in UsageTag.Encode(ids ?? new List<string>()))
                rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, w));
            if (!o.IsWriteEnabled) o.UpgradeOpen();
            o.XData = rb;
            return true;
        }
    }
}
