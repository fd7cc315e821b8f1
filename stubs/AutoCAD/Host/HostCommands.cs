// Stand-in for the AutoCAD API, host side: the host's own commands the suite calls by name (Editor.Command /
// CommandAsync, SendStringToExecute), written from those callers only.
//   MLEADER  the arrowhead point, then the landing point: one multileader in the current space, in the current
//            multileader style (CMLEADERSTYLE), on the current layer; appending it raises ObjectAppended. Its
//            content (the style's block, or an empty text) sits one landing gap and one dogleg past the landing
//            point, on the side away from the arrow; block attributes keep their definitions' values (as with
//            ATTREQ 0, which the suite sets).
//   UNDO     BEgin and End are taken. The stand-in keeps no undo history (a transaction's abort is its only undo),
//            so a group marks nothing, and UNDO with a number takes nothing back: it says so and changes nothing.
//   CLOSE    closes the drawing, asking first whether to save it when it has unsaved changes.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace StandIn.Host
{
    internal static class HostCommands
    {
        internal static CommandOutcome MLeader(Document doc)
        {
            Editor ed = doc.Editor;
            PromptPointResult arrow = ed.GetPoint("\nSpecify leader arrowhead location: ");
            if (arrow.Status != PromptStatus.OK) return CommandOutcome.Cancelled;
            PromptPointResult landing = ed.GetPoint("\nSpecify leader landing location: ");
            if (landing.Status != PromptStatus.OK) return CommandOutcome.Cancelled;
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            Point3d a = arrow.Value.TransformBy(ucs), l = landing.Value.TransformBy(ucs);
            Vector3d x = Vector3d.XAxis.TransformBy(ucs);
            Vector3d toContent = (l - a).DotProduct(x) >= 0 ? x : -x;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ml = new MLeader();
                ml.SetDatabaseDefaults(db);
                ObjectId style = CurrentStyle(db, tr);
                if (!style.IsNull) ml.MLeaderStyle = style;
                ml.AddLeaderLine(a);
                int leader = ml.GetLeaderIndexes()[0];
                ml.SetDogleg(leader, toContent);
                Point3d content = l + toContent * (ml.LandingGap + (ml.EnableDogleg ? ml.GetDoglegLength(leader) : 0));
                if (ml.ContentType == ContentType.BlockContent) ml.BlockPosition = content;
                else ml.TextLocation = content;
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(ml);
                tr.AddNewlyCreatedDBObject(ml, true);
                tr.Commit();
            }
            return CommandOutcome.Ended;
        }

        // The style CMLEADERSTYLE names, else the drawing's own current one.
        static ObjectId CurrentStyle(Database db, Transaction tr)
        {
            string name = System.Convert.ToString(AcCore.GetSystemVariable("CMLEADERSTYLE"));
            var styles = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
            return !string.IsNullOrEmpty(name) && styles.Contains(name) ? styles.GetAt(name) : db.MLeaderstyle;
        }

        internal static CommandOutcome Undo(Document doc)
        {
            var o = new PromptIntegerOptions("\nEnter the number of operations to undo or: ")
            { DefaultValue = 1, UseDefaultValue = true, LowerLimit = 1 };
            o.Keywords.Add("BEgin");
            o.Keywords.Add("End");
            PromptIntegerResult r = doc.Editor.GetInteger(o);
            if (r.Status == PromptStatus.Cancel) return CommandOutcome.Cancelled;
            if (r.Status != PromptStatus.Keyword) doc.Editor.WriteMessage("\nUNDO " + r.Value + ": the stand-in keeps no undo history; nothing was undone.\n");
            return CommandOutcome.Ended;
        }

        internal static CommandOutcome Close(Document doc)
        {
            if (doc.Modified)
            {
                var o = new PromptKeywordOptions("\nSave changes to " + doc.Name + "?: ");
                o.Keywords.Add("Yes");
                o.Keywords.Add("No");
                o.Keywords.Add("Cancel");
                o.Keywords.Default = "Yes";
                PromptResult r = doc.Editor.GetKeywords(o);
                if (r.Status != PromptStatus.OK || r.StringResult == "Cancel") return CommandOutcome.Cancelled;
                if (r.StringResult == "Yes" && CommandDispatcher.QSave(doc) != CommandOutcome.Ended) return CommandOutcome.Cancelled;
            }
            return AcCore.DocumentManager.Close(doc) ? CommandOutcome.Ended : CommandOutcome.Cancelled;
        }
    }
}
