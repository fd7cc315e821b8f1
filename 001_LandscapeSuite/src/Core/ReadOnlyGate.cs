using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>The gate on writing INTO a drawing: a drawing open read-only here, or whose file is marked
    /// read-only, is never written by the suite's own wish, and the refusal is said once rather than silently.</summary>
    public static class ReadOnlyGate
    {
        /// <summary>Pure: a drawing open read-only or whose file is marked read-only is written nowhere here.</summary>
        public static bool MayWrite(bool docReadOnly, bool fileReadOnly) { return !docReadOnly && !fileReadOnly; }

        /// <summary>Pure: the named, copyable line for a held drawing, or null when it may be written.</summary>
        public static string HeldLine(string what, string path, bool docReadOnly, bool fileReadOnly)
        {
            // A writable drawing draws no line. Callers take null as "nothing to say".
            if (MayWrite(docReadOnly, fileReadOnly)) return null;
            string file;
            try { file = Path.GetFileName(path ?? ""); }
            catch { file = path ?? ""; }
            // An empty or null path still yields a readable line.
            if (string.IsNullOrEmpty(file)) file = "this drawing";
            return "read-only › " + (string.IsNullOrEmpty(what) ? "an automatic fix" : what) + " left " + file + " untouched: "
                + (docReadOnly ? "it is open read-only here" : "the file is marked read-only") + ", "
                + "and nothing the suite does by itself writes into it.";
        }

        /// <summary>The live drawing's own word: neither open read-only nor with a read-only file. No drawing may not be written.</summary>
        public static bool MayWrite(Document doc)
        {
            // No drawing is never writable.
            if (doc == null) return false;
            bool docRo;
            // A flag that cannot be read refuses the write.
            try { docRo = doc.IsReadOnly; }
            catch { return false; }
            if (docRo) return false;
            string path = null;
            // A name that cannot be read leaves the path null, so the file test reads not
            // read-only and the drawing's own flag decides.
            try { path = doc.Name; }
            catch { }
            // Only a rooted path can mark the file read-only here.
            return MayWrite(false, FileReadOnly(path));
        }

        /// <summary>MayWrite for the drawing the man is looking at: refused when no drawing is open or it is read-only.</summary>
        public static bool MayWriteFront()
        {
            Document doc;
            // A host that cannot be asked refuses.
            try { doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument; }
            catch { return false; }
            return MayWrite(doc);
        }

        /// <summary>MayWriteFront with the line its refusal draws, named for the thing held.</summary>
        public static bool MayWriteFront(string what)
        {
            Document doc;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument; }
            catch { return false; }
            return MayWrite(doc, what);
        }

        /// <summary>MayWrite with the line the fix answers with when it refuses — noted when the drawing is held.</summary>
        public static bool MayWrite(Document doc, string what)
        {
            if (doc == null) return false;
            // The note is written only on refusal.
            if (MayWrite(doc)) return true;
            bool docRo = true; string path = null;
            // If these reads fail, the drawing is noted as open read-only.
            try { docRo = doc.IsReadOnly; path = doc.Name; }
            catch { }
            // When the drawing is not open read-only, the refusal came from the file, so the file
            // flag is the opposite of the doc flag.
            Note(what, path, docRo, !docRo);
            return false;
        }

        /// <summary>MayWrite for a database: the open drawing owning it decides; a database no open drawing owns may be written.</summary>
        public static bool MayWrite(Database db)
        {
            if (db == null) return false;
            Document doc = null;
            // A database no open drawing owns passes. A lookup that throws is treated the same
            // way.
            try { doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.GetDocument(db); }
            catch { doc = null; }
            return doc == null || MayWrite(doc);
        }

        /// <summary>Pure: the project-level restatement of MayWrite — facts of a drawing the man may not write into are not recorded.</summary>
        public static bool MayRecordFacts(bool docReadOnly, bool fileReadOnly) { return MayWrite(docReadOnly, fileReadOnly); }

        /// <summary>Pure: the refusal line for a resolver that must not record what it found into the project.
        /// Null when the record may be made.</summary>
        public static string FactsHeldLine(string what, string path, bool docReadOnly, bool fileReadOnly)
        {
            if (MayRecordFacts(docReadOnly, fileReadOnly)) return null;
            string file;
            try { file = Path.GetFileName(path ?? ""); }
            catch { file = path ?? ""; }
            if (string.IsNullOrEmpty(file)) file = "this drawing";
            return "read-only › " + (string.IsNullOrEmpty(what) ? "its facts" : what) + " of " + file + " not recorded in the project: "
                + (docReadOnly ? "it is open read-only here (another seat holds it)" : "the file is marked read-only") + ", "
                + "so a state it can never save is never written into the project file; the facts its holder recorded stand.";
        }

        /// <summary>Whether a drawing's facts may be recorded in the project: the project must be writable and the
        /// drawing too; the refusal is noted. No drawing is refused.</summary>
        public static bool MayRecordFacts(Document doc, string what)
        {
            if (doc == null) return false;
            // The project is asked first. A refusing project returns before the drawing is judged
            // or noted.
            if (!Db.MayWriteProject(what)) return false;
            if (MayWrite(doc)) return true;
            bool docRo = true; string path = null;
            try { docRo = doc.IsReadOnly; path = doc.Name; }
            catch { }
            NoteFacts(what, path, docRo, !docRo);
            return false;
        }

        public static bool MayRecordFacts(Database db, string what)
        {
            if (db == null) return false;
            if (!Db.MayWriteProject(what)) return false;
            Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.GetDocument(db); }
            catch { doc = null; }
            // A database with no open drawing is judged on the project alone.
            return doc == null || MayRecordFacts(doc, what);
        }

        /// <summary>By location: a drawing identified only by its path is judged by the open drawing at that path,
        /// if any. No path to consult is not evidence against one.</summary>
        public static bool MayRecordFacts(string path, string what)
        {
            if (!Db.MayWriteProject(what)) return false;
            // No path leaves the project check as the only gate.
            if (string.IsNullOrEmpty(path)) return true;
            // The lookup sits in a non-inlined method, so a failure reaching or loading the host
            // surfaces at this call and is caught here. A failure allows the record.
            try { return MayRecordFactsOpen(path, what); }
            catch { return true; /* a state it cannot read is not a fact against a file it can open */ }
        }

        /// <summary>Behind the boundary: the open-document lookup for a path.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool MayRecordFactsOpen(string path, string what)
        {
            Document doc = OpenDocOf(path);
            return doc == null || MayRecordFacts(doc, what);
        }

        /// <summary>Boundary: whether any open drawing is held read-only here — or, when paths are given, whether one of
        /// those paths is open and held. Never throws: any failure is false.</summary>
        public static bool AnyHeldOpen(System.Collections.Generic.IEnumerable<string> among = null)
        {
            // The host walk is non-inlined for the same reason, so any failure from it lands in
            // this catch.
            try { return AnyHeldOpenCore(among); }
            catch { return false; /* a host that cannot be asked holds nothing, and the job must go on */ }
        }

        /// <summary>Behind the boundary: the document walk.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool AnyHeldOpenCore(System.Collections.Generic.IEnumerable<string> among)
        {
            // The paths are copied once, because they are walked again for every open document.
            var list = among == null ? null : new System.Collections.Generic.List<string>(among);
            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
            {
                if (doc == null) continue;
                // A writable document is skipped whether or not paths were given.
                if (MayWrite(doc)) continue;                     // only a held document counts
                // With no paths, the first held document answers.
                if (list == null) return true;                   // no path was asked about
                string held = null;
                try { held = doc.Name; }
                catch { continue; }
                // Null or empty entries among the paths never match.
                foreach (string anon in list)
                    if (!string.IsNullOrEmpty(anon) && DrawingPath.Same(held, anon)) return true;
            }
            return false;
        }

        /// <summary>The open drawing for a stored path, or null.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Document OpenDocOf(string path)
        {
            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
            {
                string held = null;
                // A drawing whose name cannot be read is passed over, not failed on.
                try { held = doc.Name; }
                catch { continue; /* a drawing's name is not worth a fix */ }
                // The first open drawing matching the path wins.
                if (!string.IsNullOrEmpty(held) && DrawingPath.Same(held, path)) return doc;
            }
            return null;
        }

        /// <summary>FactsHeldLine written to the log: once per drawing and fix, so a fix reaching the boundary more than
        /// once cannot repeat it.</summary>
        public static void NoteFacts(string what, string path, bool docReadOnly, bool fileReadOnly)
        {
            string line = FactsHeldLine(what, path, docReadOnly, fileReadOnly);
            if (line == null) return;
            // The "facts|" prefix keeps these keys apart from Note's, so one drawing and fix can
            // be noted once by each. The key is taken before logging, so a log that fails is not
            // retried.
            lock (_said) { if (!_said.Add("facts|" + what + "|" + path)) return; }
            try { Drawing.HatchTagLog.Line(line); } catch { }
        }

        private static bool FileReadOnly(string path)
        {
            // A relative path is never judged read-only here.
            try { return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) && File.Exists(path) && new FileInfo(path).IsReadOnly; }
            catch { return false; }
        }

        /// <summary>
        /// Keys compare without letter case, so two casings of one path are said once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _said
            = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>MayWrite's false leg said rather than silent: once per drawing and fix, and only where MayWrite would refuse.</summary>
        public static void Note(string what, string path, bool docReadOnly, bool fileReadOnly)
        {
            string line = HeldLine(what, path, docReadOnly, fileReadOnly);
            if (line == null) return;
            // A null "what" still forms a key, so the unnamed fix is said once per path.
            lock (_said) { if (!_said.Add(what + "|" + path)) return; }
            try { Drawing.HatchTagLog.Line(line); } catch { /* the gate stands unchanged */ }
        }
    }
}
