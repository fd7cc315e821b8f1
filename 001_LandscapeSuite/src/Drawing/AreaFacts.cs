/*
 * Looks up a hatch in the active drawing by its hexadecimal handle text and builds a ThisArea from
 * it: the drawing's file name, the area in bill units and, when the hatch carries lay data, its
 * tile facts. Null comes back for an empty or unparsable handle, while RedoGuard holds, with no
 * active document, when the handle does not lead to a live hatch, or on any exception, which is
 * noted through Fault.Note. The reading happens under a read lock inside one transaction.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// What one bill line can quote about its own area, carried to the Cost
    /// card. Null when there is no area behind the line.
    /// </summary>
    public static class AreaFacts
    {
        /// <summary>
        /// The slate for the sheet area a pay line carries, found by its hatch
        /// handle. Null when no area is behind the row.
        /// </summary>
        public static ThisArea Read(string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            try
            {
                if (RedoGuard.Holds()) return null;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;
                long raw;
                // The handle is hexadecimal text, so "2A" parses to 42; text that is not hex
                // returns null.
                if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out raw)) return null;
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ThisArea ta = null;
                    ObjectId id = ObjectId.Null;
                    // A handle that is not in the database throws here, and that is treated as no
                    // object.
                    try { id = doc.Database.GetObjectId(false, new Handle(raw), 0); }
                    catch { id = ObjectId.Null; }
                    // An erased object or an object that is not a hatch leaves ta null, so null is
                    // returned after the commit.
                    Hatch h = (id.IsNull || id.IsErased) ? null : tr.GetObject(id, OpenMode.ForRead) as Hatch;
                    if (h != null)
                    {
                        ta = new ThisArea();
                        ta.Handle = handle;
                        try
                        {
                            string p = DrawingPath.Saved(doc.Name);
                            // The saved path's file name is preferred; without one, the document
                            // name is used instead.
                            ta.Drawing = System.IO.Path.GetFileName(string.IsNullOrEmpty(p) ? doc.Name : p);
                        }
                        catch { ta.Drawing = null; }

                        double per = CountEngine.JobPerUnitOf(doc.Database);
                        // per scales one length, so it is applied twice for an area: with per
                        // 0.001, a hatch area of 2,000,000 becomes 2 before AreaFactor.
                        ta.Area = CountEngine.HatchArea(h, tr) * per * per * BillUnits.AreaFactor();
                        ta.Unit   = BillUnits.AreaWord();
                        ta.Unread = BillUnits.Unread();

                        if (LayHatch.Read(h) != null)
                        {
                            LayRecord rec;
                            ta.Laid = LayHatch.IsLaid(h, out rec);
                            // LaidChanged is always the opposite of Laid.
                            ta.LaidChanged = !ta.Laid;
                            if (ta.Laid && rec != null && rec.Spec != null)
                            {
                                ta.LaidAs = LayHatch.TileWords(LayHatch.TileWord(rec.Spec));
                                long pc, ct; bool est;
                                LayHatch.Pieces(h, out pc, out ct, out est);
                                ta.Pieces = pc; ta.Cut = ct; ta.Estimated = est;
                                // Any joint other than TwoLines is reported as "one".
                                ta.Joint = rec.Spec.Joint == LayJoint.TwoLines ? "two" : "one";
                                ta.Gap   = rec.Spec.Gap;
                                ta.Dir      = rec.Dir;
                                ta.DirValue = rec.DirValue;
                                ta.Start    = rec.Start;
                                // Per-floor DWG hatches multiply the modelled tile count — the
                                // card shows the real quantity ("8 floor area(s)" not "8").
                                if (!String.IsNullOrEmpty(rec.Floor))
                                {
                                    // FloorAreas is at least 1, even when FloorOf finds none or
                                    // fails.
                                    try { ta.FloorAreas = System.Math.Max(1, LayHatch.FloorOf(h, rec, tr).Count); }
                                    catch { ta.FloorAreas = 1; }
                                }
                            }
                        }
                    }
                    // The commit comes after every read, whether or not a hatch was found.
                    tr.Commit();
                    return ta;
                }
            }
            catch (Exception e)
            {
                Fault.Note("AreaFacts — the area the card was opened from was not read; the card opens without This Area", e);
                return null;
            }
        }
    }
}
