using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// A board's own follow: its tiles stack a picture row (when it shows one) over one text
        /// row per field, so the row of the picked cell within its tile names the field the chip
        /// box follows. The title row picks nothing.
        /// </summary>
        private void BoardFollowCell(Document doc, ObjectId id, StripState s)
        {
            if (s == null || doc == null || id.IsNull || id.IsErased || RedoGuard.Holds()) return;
            int row = -1;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var t = tr.GetObject(id, OpenMode.ForRead) as Table;
                    if (t != null && t.HasSubSelection && t.SubSelection != null) row = t.SubSelection.TopRow;
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.BoardFollowCell", ex); return; }
            if (row < 1) return;
            // A field is a picture when the columns on offer say it is not text; the board shows
            // one picture row, a photo field first, then a row per text field in the strip's order.
            Func<string, ScheduleBuilder.CellKind> kindOf = k =>
            {
                var d = s.Available.FirstOrDefault(c => c != null && c.Key == k);
                return d == null ? ScheduleBuilder.CellKind.Text : d.Kind;
            };
            List<string> pictures = s.Cols.Where(k => kindOf(k) != ScheduleBuilder.CellKind.Text).ToList();
            List<string> lines = s.Cols.Where(k => kindOf(k) == ScheduleBuilder.CellKind.Text).ToList();
            int pic = pictures.Count > 0 ? 1 : 0;
            int perTile = pic + Math.Max(1, lines.Count);
            int within = (row - 1) % perTile;
            string key = within < pic
                ? (pictures.FirstOrDefault(k => kindOf(k) == ScheduleBuilder.CellKind.Photo) ?? pictures[0])
                : (within - pic < lines.Count ? lines[within - pic] : null);
            if (key == null || key == s.Picked) return;
            s.Picked = key;
            if (_strip != null) _strip.Fill(s);
        }
    }
}
