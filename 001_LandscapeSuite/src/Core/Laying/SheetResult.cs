using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>What a check read of a drawing's sheets: its rows, the sheets found and
    /// what each sheet shows. A grey row stays out of the count.</summary>
    public sealed class SheetResult
    {
        public bool NoSheet;
        /// <summary>The scale a sheet layout shows when it is not a plain &lt;n&gt;:&lt;n&gt;,
        /// such as the feet-and-inches engineering form, so the caller can say so.</summary>
        public string NoScale;
        public bool HasInfo;
        public readonly List<SheetRow> Rows = new List<SheetRow>();
        /// <summary>Sheet layouts found in the drawing, whether or not they turn
        /// up anything to look at.</summary>
        public readonly List<string> Sheets = new List<string>();
        /// <summary>Layout name → its name as entered, so the answer reads as
        /// the user titled it.</summary>
        public readonly Dictionary<string, string> SheetWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Every viewport's window on every sheet read, by sheet, so a
        /// sheet that turns up nothing still shows where its cuts are to be
        /// seen.</summary>
        public readonly Dictionary<string, List<LayPt[]>> Windows = new Dictionary<string, List<LayPt[]>>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, HashSet<string>> WindowSheets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Per sheet: the scale, the paper and the drawings it shows, read
        /// together.</summary>
        public readonly List<SheetInfo> Info = new List<SheetInfo>();

        public string Path = "";
        public string Note = "";    // why it is empty, when it is

        public int CountOf(string sheet)
        {
            // Grey rows are left out, and the sheet name matches regardless of case, so "Sheet A"
            // and "SHEET A" count as one sheet.
            return Rows.Count(r => !r.Grey && string.Equals(r.Sheet, sheet, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// This is the total over all sheets, grey rows excluded, so it equals the sum of CountOf
        /// over every sheet name the rows carry.
        /// </summary>
        public int Counted { get { return Rows.Count(r => !r.Grey); } }
        /// <summary>
        /// Unlike CountOf, grey rows are included here, so a caller listing rows sees every row
        /// while the counts leave the grey ones out.
        /// </summary>
        public IEnumerable<SheetRow> Of(string sheet)
        {
            return Rows.Where(r => string.Equals(r.Sheet, sheet, StringComparison.OrdinalIgnoreCase));
        }
        public List<KeyValuePair<string, int>> Counts()
        {
            // The "Not on Any Sheet" bucket and sheets with nothing counted are dropped. The order
            // follows Sheets, not the rows.
            return Sheets.Where(s => s != "Not on Any Sheet").Select(s => new KeyValuePair<string, int>(s, CountOf(s))).Where(kv => kv.Value > 0).ToList();
        }
    }
}
