using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    // WHAT THE SELECTION CARD STANDS OVER — the hovered piece's box, the lit group's and the bed's, read for
    // the avoidance around them, kept clear of past a cap that bounds the read's own cost.
    internal static class HoverKeep
    {
        // A bed piled with paths and members still caps the read here.
        public const int Cap = 400;

        // The hover/lit entities and the bed's own plan items, read into the card's own bodies-list shape.
        public static void Read(Document doc, ObjectId hovered, ObjectId self, IEnumerable<ObjectId> others,
                                Lights.Bed bed, List<Point3d[]> hov, List<Point3d[]> lit)
        {
            // Null hover lists are rejected, which keeps the Add calls below from failing.
            if (doc == null || hovered.IsNull || hov == null || lit == null) return;
            // When the cursor read is not free, the lists are left unfilled rather than waiting
            // for it.
            if (!CursorRead.Free(doc)) return;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    BoxOf(tr, hovered, hov);
                    // The selected piece is added only when it is not the hovered one, so the same
                    // box is not added twice.
                    if (!self.IsNull && self != hovered) BoxOf(tr, self, hov);
                    if (others != null)
                        foreach (var o in others)
                        {
                            // The cap is checked before each add, so each capped loop stops at the
                            // cap. Bed outlines and the chip point are added without a check and
                            // can take the list past the cap.
                            if (lit.Count >= Cap) break;
                            BoxOf(tr, o, lit);
                        }
                    // Returning inside the using blocks still disposes the transaction and the
                    // lock.
                    if (bed == null) return;
                    foreach (var outer in bed.Outers)
                    {
                        // A null or empty outline would leave the bounds at their starting
                        // extremes, giving an inside-out box.
                        if (outer == null || outer.Length == 0) continue;
                        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                        foreach (var p in outer)
                        {
                            x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                        }
                        // Outlines go in at Z 0; only their flat extent matters.
                        lit.Add(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y1, 0) });
                    }
                    foreach (var p in bed.Paths)
                    {
                        if (lit.Count >= Cap) break;
                        BoxOf(tr, p, lit);
                    }
                    foreach (var m in bed.Members)
                    {
                        if (lit.Count >= Cap) break;
                        BoxOf(tr, m, lit);
                    }
                    // The chip is stored as a zero-size box so it fits the same two-point shape.
                    if (bed.HasChipAt) lit.Add(new[] { bed.ChipAt, bed.ChipAt });
                }
            }
            catch (Exception ex)
            {
                Fault.Note("HoverKeep — what the card keeps clear of was not read", ex);
            }
        }

        static void BoxOf(Transaction tr, ObjectId id, List<Point3d[]> into)
        {
            try
            {
                if (id.IsNull || id.IsErased) return;
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) return;
                // Entities without readable extents are skipped, not added as empty boxes.
                if (SafeExtents.TryGet(e, out var ext)) into.Add(new[] { ext.MinPoint, ext.MaxPoint });
            }
            catch { }
        }
    }
}
