using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    // Writes the working layer standard, and its annotation styles, to a .dwt template.

    public static class StandardDwtWriter
    {
        public static int LastStyles;       // the annotation styles written on the last save

        // Build a template at path: the standard's unit and measurement, its layers with their
        // own settings, its current layer and its annotation styles.
        // Returns how many layers were written, or -1 with error set. replace=true overwrites.
        //
        // project=true takes the project's layer names and annotation standard instead of
        // the office's.
        public static int Write(string path, bool project, bool replace, out string error)
        {
            error = null;
            // The .dwt extension is applied before the existence check, so the check looks at the
            // file really written.
            path = StandardDwt.WithDwt(path);
            if (string.IsNullOrWhiteSpace(path)) { error = "no file was named"; return -1; }
            if (System.IO.File.Exists(path) && !replace)
            { error = System.IO.Path.GetFileName(path) + " is already there and was not to be replaced"; return -1; }

            var layers = new List<StandardLayer>();
            LayerStandardInfo info;
            // The office standard is always read, even for a project export, since its settings
            // shape every matching layer.
            try { layers = Db.GetLayerStandard(false) ?? new List<StandardLayer>(); info = Db.GetLayerStandardInfo(false); }
            catch (Exception ex) { error = "the office standard was not read (" + ex.Message + ")"; return -1; }
            // The set to write: the whole drawing standard or the project's, in file order.
            List<string> names = project
                ? StandardDwt.ProjectNames(StandardBook.Read(true).Select(b => b.Name), null)
                : layers.Select(s => s.Name).ToList();
            if (names.Count == 0)
            {
                error = "Nothing to export yet: Import From the Office .dwt… brings the office's layers in first.";
                return -1;
            }

            int made = 0, anno = 0; var refused = new List<string>();
            // A fresh, default-filled database with no document, so nothing in the open drawing is
            // touched.
            using (var db = new Database(true, true))
            {
                try
                {
                    // The unit first: insunits is what every later insert reads.
                    if (info != null && info.Insunits >= 0)
                    { try { db.Insunits = (UnitsValue)info.Insunits; } catch { } }
                    if (info != null && info.Measurement >= 0)
                    { try { db.Measurement = info.Measurement == 0 ? MeasurementValue.English : MeasurementValue.Metric; } catch { } }

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                        // Every name gets its layer, from the standard's settings where it has
                        // them. Names the drawing refuses are counted, not thrown away silently.
                        var bySpec = new Dictionary<string, StandardLayer>(StringComparer.OrdinalIgnoreCase);
                        // The first entry wins for a name, compared trimmed and without case;
                        // later duplicates are ignored.
                        foreach (StandardLayer s in layers)
                            if (s != null && !string.IsNullOrWhiteSpace(s.Name) && !bySpec.ContainsKey(s.Name.Trim()))
                                bySpec[s.Name.Trim()] = s;
                        foreach (string name in names)
                        {
                            try
                            {
                                // Layers already in the new database, such as layer 0, are skipped
                                // and not counted.
                                if (lt.Has(name)) { continue; }
                                StandardLayer s;
                                if (bySpec.TryGetValue(name, out s))
                                { MakeFromStandard(db, tr, lt, s); made++; }
                                else if (!LayerState.Ensure(db, tr, name, 0).IsNull) { made++; }
                            }
                            catch (Exception ex)
                            { refused.Add(name); Fault.Note("StandardDwtWriter — " + name + " was not made", ex); }
                        }
                        // The standard may set the layer a new drawing opens on — only when that
                        // layer is there and not frozen.
                        try
                        {
                            string cur = info == null ? "" : (info.CurrentLayer ?? "").Trim();
                            if (cur.Length > 0 && lt.Has(cur) &&
                                !((LayerTableRecord)tr.GetObject(lt[cur], OpenMode.ForRead)).IsFrozen)
                            { db.Clayer = lt[cur]; }
                        }
                        catch { }
                        // The annotation styles after the layers: their layers have to exist
                        // before a style can be pointed at one.
                        try { anno = AnnoStandardWriter.Write(db, tr, project ? Db.GetAnnoStandard() : Db.GetAnnoStandardOffice()); }
                        catch (Exception ex) { Fault.Note("StandardDwtWriter — the annotation styles were not written", ex); }
                        // Commit before saving, so the file holds the layers and styles.
                        tr.Commit();
                    }

                    // An existing file is saved over and a new one created, each reporting its own
                    // error.
                    if (!(System.IO.File.Exists(path) ? SafeDwg.SaveOver(db, path, out error) : SafeDwg.SaveNew(db, path, out error)))
                    { return -1; }
                }
                catch (Exception ex)
                {
                    Fault.Note("StandardDwtWriter.Write", ex);
                    error = ex.Message;
                    return -1;
                }
            }
            // LastStyles only changes after a successful save; a failed run leaves the previous
            // count.
            LastStyles = anno;
            if (refused.Count > 0)
                error = refused.Count + " layer name(s) AutoCAD refused were left out: " + string.Join(", ", refused.Take(5).ToArray()); 
            return made;
        }

        private static void MakeFromStandard(Database db, Transaction tr, LayerTable lt, StandardLayer s)
        {
            var rec = new LayerTableRecord { Name = s.Name.Trim() };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
            Color col = string.IsNullOrWhiteSpace(s.Color) ? null : HatchImporter.SpecToColor(s.Color);
            if (col != null) { rec.Color = col; }
            string lt_ = (s.Linetype ?? "").Trim();
            // Continuous, ByLayer and ByBlock are not loaded as linetypes; the layer keeps its
            // default.
            if (lt_.Length > 0 && !lt_.Equals("Continuous", StringComparison.OrdinalIgnoreCase)
                && !lt_.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) && !lt_.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
            {
                ObjectId lt0 = LayerState.EnsureLinetype(db, tr, lt_);
                if (!lt0.IsNull) { rec.LinetypeObjectId = lt0; }
            }
            if (!string.IsNullOrWhiteSpace(s.Lineweight)) { rec.LineWeight = LayerState.WeightOf(s.Lineweight); }
            rec.IsPlottable = s.Plot;
            if (s.Described) { try { rec.Description = s.Description.Trim(); } catch { } }
            // Transparency: the standard's 0–90 (% transparent) is stored as the layer's
            // 0–255 alpha.
            if (s.Transparency > 0)
            { rec.Transparency = new Transparency((byte)Math.Round(255 * (100 - Math.Min(90, s.Transparency)) / 100.0)); }
            // Off, frozen and locked are set last, after all other settings on the record.
            if (s.Off) { rec.IsOff = true; }
            if (s.Frozen) { rec.IsFrozen = true; }
            if (s.Locked) { rec.IsLocked = true; }
        }
    }
}
