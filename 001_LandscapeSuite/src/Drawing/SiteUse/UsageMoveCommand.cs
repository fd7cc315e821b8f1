using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// LSUSAGEMOVE — the usage moves kept in Edit the Lists ▸ Usages (Move Them to…) written onto
    /// the drawing in front: every thing still wearing a moved usage is re-stamped with the one it
    /// moved to, as one act. Health lists what waits for it.
    /// </summary>
    public static class UsageMoveCommand
    {
        public const string Command = "LSUSAGEMOVE";

        /// <summary>One thing still wearing a moved usage, and the moves that wait on it.</summary>
        public sealed class Wait
        {
            public string Handle = "";
            public string Kind = "";
            public List<UsageMove> Moves = new List<UsageMove>();
        }

        /// <summary>Every thing of the suite in model space with its kind and what it wears.</summary>
        private static IEnumerable<Tuple<Entity, string, List<string>>> Worn(Database db, Transaction tr)
        {
            List<Category> cats = null;
            try { cats = Db.GetCategoriesFlat(); } catch { cats = null; }
            var defs = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null || e.IsErased) continue;
                var wears = UsageStamp.Read(e);
                if (wears.Count == 0) continue;
                var kind = UsageRead.KindOf(tr, e, cats, defs);
                if (kind == null) continue;
                yield return Tuple.Create(e, kind, wears);
            }
        }

        /// <summary>The things a kept move still waits on.</summary>
        public static List<Wait> Waiting(Database db, Transaction tr, IEnumerable<UsageMove> moves)
        {
            var list = new List<Wait>();
            var ms = (moves ?? Enumerable.Empty<UsageMove>()).ToList();
            if (db == null || tr == null || ms.Count == 0) return list;
            foreach (var w in Worn(db, tr))
            {
                var waiting = UsageMoves.Waiting(w.Item3, w.Item2, ms);
                if (waiting.Count > 0) list.Add(new Wait { Handle = w.Item1.Handle.ToString(), Kind = w.Item2, Moves = waiting });
            }
            return list;
        }

        /// <summary>How many things in the drawing wear a usage, by their kind.</summary>
        public static Dictionary<string, int> ByKind(Document doc, string usageId)
        {
            var by = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (doc == null || string.IsNullOrEmpty(usageId)) return by;
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var w in Worn(doc.Database, tr))
                {
                    if (!w.Item3.Contains(usageId)) continue;
                    int n; by.TryGetValue(w.Item2, out n); by[w.Item2] = n + 1;
                }
                tr.Commit();
            }
            return by;
        }

        /// <summary>Starts LSUSAGEMOVE on a drawing from a fresh prompt.</summary>
        public static void Queue(Document doc)
        {
            if (doc == null) return;
            try
            {
                QueuedCommand.Mark();
                doc.SendStringToExecute("\x03\x03_." + Command + " ", true, false, false);
            }
            catch (Exception ex) { Fault.Note("UsageMoveCommand — the move was not started", ex); }
        }

        /// <summary>LSUSAGEMOVE: every thing wearing a moved usage takes the one it moved to; a zone takes its new first usage's colour. One Ctrl+Z.</summary>
        public static void Typed()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (DrawingLock.Refuse(Command)) return;
            var ed = doc.Editor;
            var moves = UsageMoves.Read();
            if (moves.Count == 0) { Say(ed, "no usage move is kept in Edit the Lists — nothing changed."); return; }
            int moved = 0, refused = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (var w in Worn(d.Database, tr).ToList())
                {
                    bool changed;
                    var now = UsageMoves.Apply(w.Item3, w.Item2, moves, out changed);
                    if (!changed) continue;
                    var e = w.Item1;
                    try
                    {
                        e.UpgradeOpen();
                        bool ok = UsageZones.IsZone(e) && now.Count > 0
                            ? UsageZones.SetUsage(d.Database, tr, e, now[0], ColourOf(now[0])) && UsageStamp.Write(e, now)
                            : UsageStamp.Write(e, now);
                        if (ok) moved++; else refused++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { refused++; }   // a locked layer
                }
            });
            try { SiteNow.Forget(); } catch { }
            Say(ed, moved == 0 ? "nothing in this drawing wears a moved usage — nothing changed."
                : moved + (moved == 1 ? " thing wears" : " things wear") + " the usage it moved to now. One Ctrl+Z takes it back.");
            if (refused > 0) Say(ed, refused + (refused == 1 ? " thing was" : " things were") + " not written (on a locked layer).");
        }

        private static string ColourOf(string usageId)
        {
            try { var u = Db.FindUsage(usageId); return u == null ? null : u.Colour; }
            catch { return null; }
        }

        private static void Say(Autodesk.AutoCAD.EditorInput.Editor ed, string s)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + Command + " › " + s); }
            catch { }
        }
    }
}
