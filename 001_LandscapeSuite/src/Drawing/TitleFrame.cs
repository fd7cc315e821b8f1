using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The shared frame: one drawing beside the sheets (Sheets\&lt;code&gt; Title Block &lt;paper&gt;.dwg)
    /// holding the office block's lines, logos and the words every sheet shares; each sheet
    /// attaches it as an overlay at its paper's corner and writes only its own words on top. The
    /// frame is written when the words it carries change, waits while its file is held, and
    /// remembers how its boxes map onto it (TbFrameRecord) and where each sheet laid it.
    /// </summary>
    public static class TitleFrame
    {
        /// <summary>The frame overlays pointed at a new file during a write, reloaded after it.</summary>
        private static readonly List<KeyValuePair<Database, ObjectId>> _repathed = new List<KeyValuePair<Database, ObjectId>>();

        /// <summary>The frame as it is shown to her: its code's folder, Sheets and its name.</summary>
        public static string Shown(Project p, TbTeaching t)
        {
            return TbFace.FrameShown(p != null ? p.Code : "", t != null && !string.IsNullOrEmpty(t.Paper) ? t.Paper : "A0");
        }

        /// <summary>The frame's file where it is; null when it is not there (or the project has no folder).</summary>
        public static string FilePath(Project p, TbTeaching t)
        {
            string path = PathFor(p, t);
            return path != null && File.Exists(path) ? path : null;
        }

        /// <summary>Whether the shared frame on a sheet was moved off where the sheet laid it, so
        /// the sheet's own words no longer sit on it.</summary>
        public static bool OffFrame(Transaction tr, OfficeBlockWriter.Found f)
        {
            if (tr == null || f == null || !f.Xref || !f.Frame || f.Id.IsNull) return false;
            var br = tr.GetObject(f.Id, OpenMode.ForRead) as BlockReference;
            if (br == null) return false;
            string laid = StampWord(br, 3);
            return TbFrame.Moved(laid, br.Position.X, br.Position.Y, br.Rotation, Math.Abs(br.ScaleFactors.X));
        }

        public static void ForgetRepathed()
        {
            lock (_repathed) _repathed.Clear();
        }

        /// <summary>After a write's commit: the frame overlays it pointed at the frame's file read in again.</summary>
        public static void ReloadRepathed(Document doc)
        {
            List<KeyValuePair<Database, ObjectId>> now;
            lock (_repathed) { now = new List<KeyValuePair<Database, ObjectId>>(_repathed); _repathed.Clear(); }
            if (doc == null) return;
            var ids = new ObjectIdCollection();
            foreach (var kv in now)
                if (ReferenceEquals(kv.Key, doc.Database) && !kv.Value.IsErased) ids.Add(kv.Value);
            if (ids.Count == 0) return;
            try { doc.Database.ReloadXrefs(ids); }
            catch (Exception ex) { Fault.Note("TitleFrame.ReloadRepathed", ex); }
        }

        /// <summary>LSTBFRAME: the frame written now, and said.</summary>
        public static string Run()
        {
            string line = WriteNow();
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) Brand.Say(doc.Editor, line);
            }
            catch { }
            return line;
        }

        /// <summary>The frame's file written from the office block and the project's shared words;
        /// a file held elsewhere waits. Returns what happened, in words.</summary>
        public static string WriteNow()
        {
            Project p = null; TbTeaching t = null;
            try { p = Db.GetCurrentProject(); var tpl = TbStore.Current(); t = tpl == null ? null : tpl.Teach; } catch { }
            if (p == null) return "no project is open — the shared frame is a project's";
            if (t == null || t.Boxes.Count == 0) return "teach the office block first (Sheets ▸ The Title Block)";
            string target = PathFor(p, t);
            if (target == null) return "the project has no folder of its own yet — the frame has nowhere to go";
            string file = Path.GetFileName(target);
            TbWritePlan plan = TbWrite.Plan(TbFrame.FramePart(t), TbContext.For(p, null, ""));
            if (File.Exists(target) && SafeDwg.HeldNow(target))
            {
                string held = SafeDwg.HeldWords(target);
                Db.SetSetting(TbFrame.KeyWait, TbFrame.HeldText(held));
                return held;
            }
            if (string.IsNullOrEmpty(t.Source) || !File.Exists(t.Source))
            {
                string why = "the office block's drawing " + (string.IsNullOrEmpty(t.Source) ? "" : Path.GetFileName(t.Source) + " ") + "is not found";
                Db.SetSetting(TbFrame.KeyWait, TbFrame.NotText(plan.Sig, why));
                return "the shared frame was not written: " + why;
            }
            var done = new OfficeBlockWriter.Done { Layout = file };
            TbFrameRecord rec = TbFrame.Record();
            string err = null;
            bool ok;
            using (var db = new Database(false, true))
            {
                if (t.Source.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(db, t.Source, "TitleFrame");
                else db.ReadDwgFile(t.Source, FileShare.Read, true, "");
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    double x0, y1;
                    if (!OfficeBlockWriter.TopLeft(tr, ms, out x0, out y1)) { x0 = 0; y1 = 0; }
                    // The frame is the office block's own drawing, so a box maps onto it as onto the block.
                    rec.Sx0 = x0; rec.STop = y1; rec.Dx = 0; rec.Dy = 0;
                    var f = new OfficeBlockWriter.Found { Sx0 = x0, STop = y1 };
                    OfficeBlockWriter.WriteWords(db, tr, ms, f, plan, "frame", done);
                    tr.Commit();
                }
                ok = File.Exists(target) ? SafeDwg.SaveOver(db, target, out err) : SafeDwg.SaveNew(db, target, out err);
            }
            if (!ok)
            {
                Db.SetSetting(TbFrame.KeyWait, SafeDwg.NothingWritten(err) ? TbFrame.HeldText(err) : TbFrame.NotText(plan.Sig, err ?? "not written"));
                return "the shared frame was not written: " + err;
            }
            rec.Sig = plan.Sig;
            rec.RenamedTo(file);
            if (rec.Id.Length == 0) rec.Id = Guid.NewGuid().ToString("N");
            Db.SetSetting(TbFrame.KeyRecord, rec.ToText());
            Db.DropSetting(TbFrame.KeyWait);
            Db.SetSetting(TbWrite.KeyNoFit + "frame", TbWrite.NoFitText(plan));
            return "the shared frame written: " + Shown(p, t) + " · " + OfficeBlockWriter.Words(done);
        }

        /// <summary>When the drawing settles: the frame written again where its words moved, its
        /// wait brought up to date, or nothing.</summary>
        public static void OnSettle()
        {
            try
            {
                if (!TbFrame.Shared()) return;
                Project p = Db.GetCurrentProject();
                var tpl = TbStore.Current();
                TbTeaching t = tpl == null ? null : tpl.Teach;
                if (p == null || t == null || t.Boxes.Count == 0) return;
                string target = PathFor(p, t);
                if (target == null) return;
                string sigNow = TbWrite.Plan(TbFrame.FramePart(t), TbContext.For(p, null, "")).Sig;
                bool there = File.Exists(target);
                bool held = there && SafeDwg.HeldNow(target);
                string wait = Db.GetSetting(TbFrame.KeyWait);
                switch (TbFrame.SettleWhat(TbFrame.Record(), sigNow, Path.GetFileName(target), there, held, wait))
                {
                    case TbFrame.Settle.Write: WriteNow(); break;
                    case TbFrame.Settle.ClearWait: Db.DropSetting(TbFrame.KeyWait); break;
                    case TbFrame.Settle.Waits: Db.SetSetting(TbFrame.KeyWait, TbFrame.HeldText(SafeDwg.HeldWords(target))); break;
                }
            }
            catch (Exception ex) { Fault.Note("TitleFrame.OnSettle", ex); }
        }

        // ---------------------------------------------------------------- on a sheet

        /// <summary>A sheet's frame overlay pointed at the frame's file where it points elsewhere
        /// (the frame was renamed or moved); reloaded after the write commits.</summary>
        internal static void Follow(Database db, Transaction tr, OfficeBlockWriter.Found f)
        {
            try
            {
                var br = tr.GetObject(f.Id, OpenMode.ForRead) as BlockReference;
                if (br == null) return;
                var x = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                Project p = Db.GetCurrentProject();
                var tpl = TbStore.Current();
                string file = FilePath(p, tpl == null ? null : tpl.Teach);
                if (file == null || string.Equals(x.PathName, file, StringComparison.OrdinalIgnoreCase)) return;
                x.UpgradeOpen();
                x.PathName = file;
                lock (_repathed) _repathed.Add(new KeyValuePair<Database, ObjectId>(db, x.ObjectId));
            }
            catch (Exception ex) { Fault.Note("TitleFrame.Follow — the frame overlay was not pointed at its file", ex); }
        }

        /// <summary>A frame overlay just put on a sheet: its register entry (the project, the
        /// frame's kind, the record's id) and where it was laid.</summary>
        internal static void Laid(Database db, Transaction tr, BlockReference br)
        {
            Project p = Db.GetCurrentProject();
            BlockPlacer.EnsureApp(db, tr, TbFrame.App);
            br.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, TbFrame.App),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, p != null ? p.Id ?? "" : ""),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, TbFrame.StampKind),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, TbFrame.Record().Id),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                    TbFrame.Laid(br.Position.X, br.Position.Y, br.Rotation, Math.Abs(br.ScaleFactors.X))));
        }

        private static string PathFor(Project p, TbTeaching t)
        {
            if (p == null) return null;
            try
            {
                string projectFile = Db.ProjectFileOf(p.Id);
                if (string.IsNullOrEmpty(projectFile)) return null;
                string dir = Path.GetDirectoryName(projectFile);
                return Path.Combine(dir, "Sheets", TbFrame.FileName(p.Code, t));
            }
            catch { return null; }
        }

        /// <summary>The n-th string of the frame's register entry on a reference (0 project,
        /// 1 kind, 2 record id, 3 where laid); "" when it has none.</summary>
        private static string StampWord(BlockReference br, int n)
        {
            try
            {
                using (ResultBuffer rb = br.GetXDataForApplication(TbFrame.App))
                {
                    if (rb == null) return "";
                    int i = 0;
                    foreach (TypedValue tv in rb)
                    {
                        if (tv.TypeCode != (short)DxfCode.ExtendedDataAsciiString) continue;
                        if (i++ == n) return tv.Value as string ?? "";
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
