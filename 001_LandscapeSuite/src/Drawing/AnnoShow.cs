/*
 * Finds model-space texts, dimensions, multileaders and tables drawn through a style that
 * AnnoStandard.DriftEach reports as drifted, then lights them. Under a read lock and one
 * transaction, Show builds family|name keys for the drifted styles, then builds the same key for
 * each annotation entity. The matching ids go to Lights.Show only after the transaction ends.
 */
namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Lights the annotation in the active drawing that is drawn through a style differing from
    /// the saved standard: its texts, dimensions, leaders and tables.
    /// </summary>
    public static class AnnoShow
    {
        /// <summary>
        /// Text and dimension styles arrive as symbol table records; multileader and table styles
        /// have their own types. A null id, or any other object, gives null.
        /// </summary>
        private static string StyleName(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            if (id.IsNull) return null;
            var o = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            if (o is Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord r) return r.Name;
            if (o is Autodesk.AutoCAD.DatabaseServices.MLeaderStyle m) return m.Name;
            if (o is Autodesk.AutoCAD.DatabaseServices.TableStyle t) return t.Name;
            return null;
        }

        /// <summary>Lights what is drawn through an off-standard style; says how many, never null.</summary>
        public static string Show()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "Show: no drawing is open.";
            var std = LandscapeSuite.Data.Db.GetAnnoStandard();
            // The styles the drawing holds that read differently from the standard, by family.
            var off = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var ids = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var held = AnnoStandardWriter.Read(doc.Database, tr, std);
                // Keys join Family and DrawingName with a bar and compare without case, so
                // "Text|Notes" and "text|notes" count as one; entries with a null Key are skipped.
                foreach (var kv in LandscapeSuite.Core.AnnoStandard.DriftEach(std, held))
                    if (kv.Key != null) off.Add(kv.Key.Family + "|" + kv.Key.DrawingName);
                // Model space is walked only when some style drifted; entities inside block
                // definitions or layouts are not visited.
                if (off.Count > 0)
                {
                    var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(doc.Database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        // The as cast leaves e null for non-entities, so no type test below
                        // matches and key stays null.
                        var e = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                        string key = null;
                        // An exception while reading a style leaves key null, which skips that
                        // entity instead of ending the scan.
                        try
                        {
                            if (e is Autodesk.AutoCAD.DatabaseServices.DBText dt) key = LandscapeSuite.Core.AnnoStandard.Text + "|" + StyleName(tr, dt.TextStyleId);
                            else if (e is Autodesk.AutoCAD.DatabaseServices.MText mt) key = LandscapeSuite.Core.AnnoStandard.Text + "|" + StyleName(tr, mt.TextStyleId);
                            else if (e is Autodesk.AutoCAD.DatabaseServices.Dimension dm) key = LandscapeSuite.Core.AnnoStandard.Dimension + "|" + StyleName(tr, dm.DimensionStyle);
                            else if (e is Autodesk.AutoCAD.DatabaseServices.MLeader ml) key = LandscapeSuite.Core.AnnoStandard.Leader + "|" + StyleName(tr, ml.MLeaderStyle);
                            else if (e is Autodesk.AutoCAD.DatabaseServices.Table tb) key = LandscapeSuite.Core.AnnoStandard.Table + "|" + StyleName(tr, tb.TableStyle);
                        }
                        catch { key = null; }
                        if (key != null && off.Contains(key)) ids.Add(id);
                    }
                }
                // The lock and transaction are released before Lights.Show runs.
                tr.Commit();
            }
            if (off.Count == 0) return "Show: every annotation style here holds the standard — nothing to light.";
            if (ids.Count == 0) return "Show: " + off.Count + " style(s) differ from the standard, but nothing in the model is drawn through them.";
            // The label pluralises by count: one style gives "1 off-standard style", and three
            // give "3 off-standard styles".
            Lights.Show(doc, ids, LandscapeSuite.Core.LightCase.HealthShow, off.Count + " off-standard style" + (off.Count == 1 ? "" : "s"), null);
            return "Show: " + ids.Count + " piece(s) of annotation drawn through " + off.Count + " off-standard style" + (off.Count == 1 ? "" : "s") + " lit — Esc clears them.";
        }
    }
}

namespace LandscapeSuite.Core
{
    public enum Recognised { Stranger, Same, TakeRowId, RowTakesFileId, Moved, Copy, Twin, Adopt }

    public enum ScalePair { Agree, NotSet, Disagree }
}
