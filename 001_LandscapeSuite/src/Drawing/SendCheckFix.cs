namespace LandscapeSuite.Drawing
{
    using System;
    using System.IO;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using LandscapeSuite.Core;
    using SendCheck = LandscapeSuite.Core.SendOut.SendCheck;

    // Repointing a file the package contains to one picked from disk: the one
    // repair the drawing can be asked to fix for itself.
    public static class SendCheckFix
    {
        // The path written back for a picked file: relative to the drawing
        // that holds it when one can be made, else the picked path as it is.
        public static string PathToWrite(string holder, string picked)
        {
            return XrefPaths.Relative(holder, picked) ?? picked;
        }

        // Repoint one xref record of another drawing at a path, write it back.
        // A drawing open in this session is changed in that open copy - saving
        // the open drawing is the person's to do, and the change is one undo
        // (Ctrl+Z) away; a drawing that is not open is safe-written over
        // itself (SafeDwg - the original is never at risk). Null = done;
        // otherwise the reason nothing was written.
        public static string RepointOurs(string holder, string xrefName, string picked, out string how)
        {
            how = null;
            if (string.IsNullOrEmpty(holder) || !File.Exists(holder))
                return "the file that holds it is not there";
            if (string.IsNullOrEmpty(picked) || !File.Exists(picked))
                return "the file picked is not there";
            string write = PathToWrite(holder, picked);
            string why = null;
            var xid = ObjectId.Null;
            var open = DrawingFactsReader.OpenDocFor(holder);
            if (open != null)
            {
                // An open drawing is only changed when it is the active document, since the edit
                // runs in the document in front.
                if (Application.DocumentManager.MdiActiveDocument != open)
                    return Path.GetFileNameWithoutExtension(holder) +
                        " is open here behind another drawing: bring it in front (Open & Fix), then Point to the File… again";
                bool done = CommandBridge.RunInDocument((d, tr) =>
                {
                    var once = Find(d.Database, tr, xrefName);
                    if (once == null) { why = "its xref " + xrefName + " is no longer in " + Path.GetFileNameWithoutExtension(holder); return; }
                    once.UpgradeOpen();
                    once.PathName = write;
                    xid = once.ObjectId;
                },
                d =>
                {
                    // The reload runs only after the record was repointed; a missing record leaves
                    // xid null and nothing is reloaded.
                    if (xid.IsNull) return;
                    try
                    {
                        var one = new ObjectIdCollection(); one.Add(xid);
                        // A reload that fails is noted, not returned: the new path is already in
                        // the record and loads when the drawing is next opened.
                        d.Database.ReloadXrefs(one);
                    }
                    catch (Exception e) { Fault.Note("SendCheckFix — the reload (it loads at the next open)", e); }
                });
                // The record's absence is checked before done, so a missing xref reports its own
                // reason rather than the general failure.
                if (why != null) return why;
                if (!done) return "the drawing could not be changed (the command line says why)";
                how = "repointed in the drawing in front · save it to keep it · Ctrl+Z puts it back";
                return null;
            }
            // A drawing held by another program is never written; when the check itself throws,
            // nothing is written either.
            try { if (SafeDwg.HeldElsewhere(holder)) return SafeDwg.HeldWords(holder) ?? Path.GetFileName(holder) + " is open in another program: nothing was written"; }
            catch (Exception e) { return "could not check whether " + Path.GetFileName(holder) + " is open elsewhere (" + e.Message + "): nothing was written"; }
            if (!SafeDwg.LooksLikeDwg(holder)) return Path.GetFileName(holder) + " does not read as a DWG: left untouched";
            try
            {
                using (var db = new Database(false, true))
                {
                    SafeRead.Read(db, holder, FileOpenMode.OpenForReadAndReadShare);
                    // CloseInput(true) reads the whole file in and lets go of it, so the save over
                    // the same path does not collide with this read.
                    db.CloseInput(true);
                    string gone = null;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var one = Find(db, tr, xrefName);
                        if (one == null) gone = "its xref " + xrefName + " is no longer in " + Path.GetFileNameWithoutExtension(holder);
                        else { one.UpgradeOpen(); one.PathName = write; }
                        // The transaction commits even when the xref is missing; nothing is saved
                        // then, since gone returns first.
                        tr.Commit();
                    }
                    if (gone != null) return gone;
                    string lost;
                    // SaveOver reports its own reason in lost; a refusal with no reason gets the
                    // general wording.
                    if (!SafeDwg.SaveOver(db, holder, out lost)) return lost ?? "the write was refused: nothing was written";
                }
                how = "written into " + Path.GetFileName(holder) + " (safe-swapped, the original never at risk)";
                return null;
            }
            catch (Exception e) { Fault.Note("SendCheckFix.RepointOurs", e); return e.Message + " — nothing was written"; }
        }

        // Their own xref is never written here: the picked file is kept on
        // the Send against the row's key, for the Send to use.
        public static void RepointTheirs(SendCheck.Send send, SendCheck.Row row, string picked)
        {
            if (send == null || row == null || string.IsNullOrEmpty(picked)) return;
            // A later pick for the same row replaces the earlier one.
            send.Repoints[row.Key] = picked;
        }

        // The xref block record of that name, or null.
        static BlockTableRecord Find(Database db, Transaction tr, string name)
        {
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                // Dependent records (xrefs nested inside an xref) are skipped, and names match
                // case-insensitively, as block names do.
                if (btr != null && btr.IsFromExternalReference && !btr.IsDependent
                    && string.Equals(btr.Name, name, StringComparison.OrdinalIgnoreCase))
                    return btr;
            }
            return null;
        }
    }
}
