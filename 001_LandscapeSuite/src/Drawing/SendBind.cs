/*
 * Binds the xrefs of a copied drawing and reports what remains. BindAndReadBack makes the copy the
 * working database, resolves its xrefs, binds the top-level ones and restores the previous working
 * database. It then hands BindReadBack.Judge the names seen before the bind, the names XrefsLeft
 * finds afterwards, and any refusal.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SendOut;
using HostApp = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices;

namespace LandscapeSuite.Drawing
{
    // The live half of BindReadBack: binds the copy's xrefs and reads
    // the copy back afterwards.
    public static class SendBind
    {
        public static BindReadBack.Result BindAndReadBack(Database copy, string sheet, bool insert)
        {
            List<string> seen = new List<string>();
            string refused = null;
            // With no copy, Judge gets the same empty list as both seen and left, along with the
            // reason.
            if (copy == null) return BindReadBack.Judge(sheet, insert, seen, seen, "no copy to bind");
            // The working database is switched to the copy for the resolve and the bind, and is
            // put back in finally even when the bind throws.
            Database prev = HostApp.WorkingDatabase;
            try
            {
                HostApp.WorkingDatabase = copy;
                // The copy's xrefs are resolved before the bind.
                try { copy.ResolveXrefs(false, false); }
                catch (Exception ex) { Fault.Note("SendBind — the copy's xrefs were not resolved", ex); }
                // A failed resolve is only noted, and the bind is still attempted.
                ObjectIdCollection ids = new ObjectIdCollection();
                using (OpenCloseTransaction tr = copy.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId bid in (BlockTable)tr.GetObject(copy.BlockTableId, OpenMode.ForRead))
                    {
                        BlockTableRecord btr = tr.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                        if (btr == null || !btr.IsFromExternalReference) continue;
                        // Every xref definition's name goes into seen, including the ones not
                        // bound, so the judge can compare all of them against what is left.
                        seen.Add(btr.Name ?? "");
                        // Dependent and nested-only xrefs are left for
                        // their parent to carry.
                        if (!btr.IsDependent && !SendCheckRead.NestedOnly(btr, tr)) ids.Add(bid);
                    }
                    tr.Commit();
                }
                // With no top-level xref, nothing is bound; insert chooses an insert over a bind.
                if (ids.Count > 0) copy.BindXrefs(ids, insert);
            }
            catch (Exception ex)
            {
                // The exception's message becomes the refusal handed to the judge, and the names
                // left are still read.
                refused = ex.Message;
                Fault.Note("SendBind — AutoCAD refused the " + (insert ? "insert" : "bind"), ex);
            }
            finally { HostApp.WorkingDatabase = prev; }
            // The names left are read only after the working database has been restored.
            return BindReadBack.Judge(sheet, insert, seen, XrefsLeft(copy), refused);
        }

        // A database's xref names, as they are right now.
        public static List<string> XrefsLeft(Database db)
        {
            List<string> names = new List<string>();
            if (db == null) return names;
            try
            {
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                    {
                        BlockTableRecord btr = tr.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                        if (btr != null && btr.IsFromExternalReference) names.Add(btr.Name ?? "");
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SendBind — the copy was not read back", ex);
                // On a failed read, a fixed placeholder name is added, so the result is never an
                // empty list that would read as every xref gone.
                names.Add("(the copy could not be read back)");
            }
            return names;
        }
    }
}
