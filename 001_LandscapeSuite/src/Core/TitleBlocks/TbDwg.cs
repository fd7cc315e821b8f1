/*
 * Recognises title block references made by the suite on paper layouts and reads back what each
 * one recorded. That is the LS_TB XData strings, the attribute values, and the values written last
 * time, kept as an Xrecord in the reference's extension dictionary. OnLayout walks a layout's
 * block table record, filters references with IsSuite and builds one TbOnSheet per match through
 * Read. Each read step is wrapped on its own, so a failing step leaves only its fields at their
 * empty defaults. Callers supply an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>What a suite box recorded on a sheet (XData LS_TB and the attributes).</summary>
    public sealed class TbOnSheet
    {
        public string Layout = "";
        public string BlockName = "";
        public string TemplateId = "";
        public string SheetId = "";
        public string Signature = "";      // "" for a box from before the signature existed
        public string Handle = "";         // the block reference itself
        /// <summary>
        /// Both maps key on attribute tag, ignoring case.
        /// </summary>
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Values as last written by the suite, read from the WrittenKey Xrecord and compared
        /// against Values to spot outside edits.
        /// </summary>
        public Dictionary<string, string> Written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Telling our boxes from a client's, and reading them back.</summary>
    public static class TbDwg
    {
        /// <summary>
        /// Registered application name under which the suite's XData is stored.
        /// </summary>
        public const string App = "LS_TB";
        public const string Prefix = "LS-TB ";
        public const string WrittenKey = "LS_TB_WRITTEN";

        public static bool IsSuite(BlockReference br, Transaction tr)
        {
            if (br == null) return false;
            // Having XData under App marks a box as ours. Errors are swallowed and the name prefix
            // is tried instead.
            try { using (var b = br.GetXDataForApplication(App)) if (b != null) return true; } catch { }
            string n = "";
            try { n = br.Name ?? ""; } catch { }
            return n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static TbOnSheet Read(BlockReference br, Transaction tr, string layout)
        {
            var o = new TbOnSheet { Layout = layout ?? "" };
            if (br == null) return o;
            try { o.BlockName = br.Name ?? ""; } catch { }
            try { o.Handle = br.Handle.ToString(); } catch { }
            try
            {
                using (var data = br.GetXDataForApplication(App))
                {
                    if (data != null)
                    {
                        var tv = data.AsArray();
                        var strs = new List<string>();
                        // Only ASCII string entries are kept, taken in order as template id, sheet
                        // id and signature; any missing one stays "".
                        foreach (var t in tv) if (t.TypeCode == (short)DxfCode.ExtendedDataAsciiString) strs.Add(Convert.ToString(t.Value));
                        if (strs.Count >= 1) o.TemplateId = strs[0];
                        if (strs.Count >= 2) o.SheetId = strs[1];
                        if (strs.Count >= 3) o.Signature = strs[2];
                    }
                }
            }
            catch { }
            try
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    var ar = tr.GetObject(id, OpenMode.ForRead) as AttributeReference;
                    if (ar == null) continue;
                    string v;
                    // A multiline attribute gives its MText contents, falling back to TextString
                    // if that fails.
                    try { v = ar.IsMTextAttribute ? ar.MTextAttribute.Contents : ar.TextString; }
                    catch { v = ar.TextString; }
                    // Tags differing only in case overwrite each other, and the last one read
                    // wins.
                    o.Values[ar.Tag ?? ""] = v ?? "";
                }
            }
            catch { }
            // What we wrote last time, so a client's edit shows up.
            try
            {
                if (!br.ExtensionDictionary.IsNull)
                {
                    var xd = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                    if (xd != null && xd.Contains(WrittenKey))
                    {
                        var x = tr.GetObject(xd.GetAt(WrittenKey), OpenMode.ForRead) as Xrecord;
                        if (x != null && x.Data != null)
                        {
                            var tv = x.Data.AsArray();
                            // The Xrecord is read as alternating key and value entries, and a
                            // trailing unpaired entry is ignored.
                            for (int i = 0; i + 1 < tv.Length; i += 2)
                                o.Written[Convert.ToString(tv[i].Value)] = Convert.ToString(tv[i + 1].Value);
                        }
                    }
                }
            }
            catch { }
            return o;
        }

        /// <summary>Every suite box on a paper layout.</summary>
        public static List<TbOnSheet> OnLayout(Transaction tr, Layout lay)
        {
            var outList = new List<TbOnSheet>();
            if (lay == null) return outList;
            // A layout's own block table record holds what is drawn on that paper space.
            var space = tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
            if (space == null) return outList;
            var brType = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(BlockReference));
            foreach (ObjectId id in space)
            {
                // The class check runs before opening, so only block references are opened.
                if (!id.ObjectClass.IsDerivedFrom(brType)) continue;
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null || !IsSuite(br, tr)) continue;
                outList.Add(Read(br, tr, lay.LayoutName));
            }
            return outList;
        }
    }
}
