namespace LandscapeSuite.Drawing
{
    using System.Collections.Generic;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Runtime;
    using LandscapeSuite.Core;
    using SendCheck = LandscapeSuite.Core.SendOut.SendCheck;

    public static class SheetFileActs
    {
        // Re-point every full-path xref of the drawing in front to a
        // relative path, measured from where the drawing is saved; an xref
        // whose file is not found, or gets no relative path, is left as it
        // was. One undoable transaction, nothing saved (Ctrl+S keeps it;
        // Ctrl+Z puts the paths back). Hands back how many were re-pointed.
        public static int MakeRelative()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var host = DrawingPath.Saved(doc.Name);
            // A drawing never saved has no folder to measure a relative path from.
            if (host == null)
            {
                doc.Editor.WriteMessage(string.Format("\n{0} Save the drawing first: a relative path is measured from where it is saved.\n", Brand.LinePrefix));
                return 0;
            }
            int done = 0, left = 0;
            var leftNames = new List<string>();
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (ObjectId id in (BlockTable)tr.GetObject(d.Database.BlockTableId, OpenMode.ForRead))
                {
                    var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || !btr.IsFromExternalReference || btr.IsDependent) continue;
                    var saved = btr.PathName ?? "";
                    // Only full paths are changed; relative ones are left alone.
                    if (!XrefPaths.IsFull(saved)) continue;   // already relative
                    // where the xref's file is found, then its path from the drawing
                    var found = XrefPaths.Find(host, saved);
                    var rel = found == null ? null : XrefPaths.Relative(host, found);
                    // An xref with no file found, or no relative path possible, is counted and
                    // named in the message.
                    if (rel == null) { left++; leftNames.Add(btr.Name); continue; }
                    btr.UpgradeOpen();
                    btr.PathName = rel;
                    done++;
                }
            });
            // The report is wrapped so a failing message never undoes the count returned.
            try { doc.Editor.WriteMessage(string.Format("\n{0} Make the Paths Relative › {1} xref{2} re-pointed by a relative path{3}{4}.\n",
                Brand.LinePrefix, done, done == 1 ? "" : "s",
                left > 0 ? " · " + left + " left as they were (" + string.Join(", ", leftNames.ToArray()) + ": not found, or on another drive)" : "",
                done > 0 ? " · save the drawing to keep it · Ctrl+Z puts them back" : "")); } catch { }
            // The drawing's kept facts are dropped so the next look sees the new paths.
            SheetFiles.Forget(host);
            return done;
        }
    }
}
