using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Keeps the hatch-pattern library from shadowing a pattern AutoCAD already knows.
    ///
    /// The library's Hatches folder is on AutoCAD's support path, and a .pat file there that carries the name of one
    ///   of AutoCAD's own patterns (NET, ANSI31, AR-CONC, GRASS and so on) doubles that name in the command-line
    ///   autocomplete; AutoCAD then raises "The Hint Item is not in the list" and crashes the moment the name is typed.
    /// At load, such files are moved into a dated folder beside the Hatches folder, and a note explaining why is
    ///   written there. Files whose names are not AutoCAD's are left exactly as the office put them.
    /// </summary>
    public static class AcadPatterns
    {
        /// <summary>Names AutoCAD itself delivers in acad.pat / acadiso.pat.</summary>
        public static readonly string[] Standard = new[]
        {
            "SOLID","ANGLE","ANSI31","ANSI32","ANSI33","ANSI34","ANSI35","ANSI36","ANSI37","ANSI38",
            "AR-B816","AR-B816C","AR-B88","AR-BRELM","AR-BRSTD","AR-CONC","AR-HBONE","AR-PARQ1","AR-RROOF",
            "AR-RSHKE","AR-SAND","BOX","BRASS","BRICK","BRSTONE","CLAY","CORK","CROSS","DASH","DOLMIT","DOTS",
            "EARTH","ESCHER","FLEX","GOST_GLASS","GOST_WOOD","GOST_GROUND","GRASS","GRATE","GRAVEL","HEX",
            "HONEY","HOUND","INSUL","JIS_LC_20","JIS_LC_20A","JIS_LC_8","JIS_LC_8A","JIS_RC_10","JIS_RC_15",
            "JIS_RC_18","JIS_RC_30","JIS_STN_1E","JIS_STN_2.5","JIS_WOOD","LINE","MUDST","NET","NET3","PLAST",
            "PLASTI","SACNCR","SQUARE","STARS","STEEL","SWAMP","TRANS","TRIANG","ZIGZAG","_USER"
        };

        private static readonly object Lock = new object();
        private static HashSet<string> _names;
        private static int _mainThread = -1;

        /// <summary>True only inside acad.exe / accoreconsole.exe.</summary>
        public static readonly bool InAutoCad = IsAutoCadProcess();

        private static bool IsAutoCadProcess()
        {
            try
            {
                string p = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                return p.StartsWith("acad", StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith("accoreconsole", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>The names AutoCAD defines — read from its own acad.pat / acadiso.pat wherever they lie, falling back to Standard.</summary>
        public static HashSet<string> AcadNames()
        {
            lock (Lock)
            {
                // The set is built once and then handed out shared; callers must not modify it,
                // and Forget is the only way to rebuild it.
                if (_names != null) return _names;

                // Standard is always included, so a missing or unreadable acad.pat still leaves
                // the built-in names to match against. OrdinalIgnoreCase lets a file stem like
                // "net" match "NET".
                var set = new HashSet<string>(Standard, StringComparer.OrdinalIgnoreCase);
                try { foreach (var n in ReadNamesFromFiles(AcadPatFiles())) set.Add(n); }
                catch (Exception ex) { Fault.Note("AcadPatterns.AcadNames — AutoCAD's own .pat files were not read; the built-in list stands", ex); }

                _names = set;
                return _names;
            }
        }

        /// <summary>True when <paramref name="name"/> is one AutoCAD delivers itself.</summary>
        public static bool IsAcad(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return AcadNames().Contains(name.Trim());
        }

        /// <summary>Drop the remembered names so the next read sees AutoCAD's files afresh.</summary>
        public static void Forget()
        {
            lock (Lock) _names = null;
        }

        /// <summary>Names declared inside files that exist — a missing or unreadable file simply declares none.</summary>
        public static HashSet<string> ReadNamesFromFiles(IEnumerable<string> files)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (files == null) return set;
            foreach (var file in files)
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) continue;
                // One unreadable file is skipped without discarding the names already gathered
                // from the others.
                try { foreach (var n in ReadNames(File.ReadAllLines(file))) set.Add(n); }
                catch { }
            }
            return set;
        }

        /// <summary>
        /// The pattern names a .pat declares — a header of the form *NAME[,description] and nothing else;
        /// data lines start with a comma and are never headers.
        /// </summary>
        public static IEnumerable<string> ReadNames(IEnumerable<string> lines)
        {
            foreach (var raw in lines ?? new string[0])
            {
                string line = (raw ?? "").Trim();
                // A single "*" has no name and is skipped. Lines starting with ';' or ',' never
                // pass this test.
                if (line.Length < 2 || line[0] != '*') continue;
                var body = line.Substring(1);
                int comma = body.IndexOf(',');
                // Given "*AR-CONC, Random dot and stone", this yields "AR-CONC"; a header with no
                // comma, such as "*NET", yields "NET".
                string name = (comma >= 0 ? body.Substring(0, comma) : body).Trim().ToUpperInvariant();
                if (name.Length > 0) yield return name;
            }
        }

        /// <summary>
        /// AutoCAD's own .pat files — acad.pat and acadiso.pat — wherever they lie. FindFile searches AutoCAD's support
        /// paths, so a moved installation still answers; the registry's AcadLocation and Program Files come second, for a
        /// process that is not AutoCAD.
        /// </summary>
        public static List<string> AcadPatFiles()
        {
            var list = new List<string>();

            if (InAutoCad)
            {
                //  AutoCAD's support paths are searched on the main thread only.
                if (_mainThread < 0 || _mainThread == System.Threading.Thread.CurrentThread.ManagedThreadId)
                {
                    foreach (var f in new[] { "acad.pat", "acadiso.pat" })
                    {
                        try
                        {
                            string p = FindOnSupportPath(f);
                            // FindFile can return the same path for both names, and the Contains
                            // check keeps it from being listed twice.
                            if (!string.IsNullOrEmpty(p) && File.Exists(p) && !list.Contains(p)) list.Add(p);
                        }
                        catch { }
                    }
                }
            }

            // Once the support path has found either file, the folder guesses below are not
            // consulted at all.
            if (list.Count > 0) return list;

            foreach (var folder in KnownSupportFolders())
                foreach (var file in new[] { "acad.pat", "acadiso.pat" })
                {
                    string candidate = Path.Combine(folder, file);
                    if (File.Exists(candidate) && !list.Contains(candidate)) list.Add(candidate);
                }

            return list;
        }

        //  Its own method, kept from inlining, so the AutoCAD call is only compiled when it is actually reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FindOnSupportPath(string file)
        {
            var db = HostApplicationServices.WorkingDatabase;
            return HostApplicationServices.Current.FindFile(file, db, FindFileHint.PatternFile);
        }

        /// <summary>Folders an AutoCAD installation keeps its support files in — "support" and UserDataCache/*/Support under the running program's folder, each registered AcadLocation and each Program Files install.</summary>
        public static List<string> KnownSupportFolders()
        {
            var roots = new List<string>();

            try
            {
                string asm = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                // The running program's folder counts as a root only when acad.exe sits in it, so
                // another host process adds nothing here.
                if (!string.IsNullOrEmpty(asm) && File.Exists(Path.Combine(asm, "acad.exe"))) roots.Add(asm);
            }
            catch { }

            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
                {
                    if (k != null)
                        foreach (var product in k.GetSubKeyNames())
                        {
                            using (var pk = k.OpenSubKey(product))
                            {
                                if (pk == null) continue;
                                foreach (var release in pk.GetSubKeyNames())
                                {
                                    using (var rk = pk.OpenSubKey(release))
                                    {
                                        string loc = rk == null ? null : rk.GetValue("AcadLocation") as string;
                                        if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc) && !roots.Contains(loc)) roots.Add(loc);
                                    }
                                }
                            }
                        }
                }
            }
            catch { }

            try
            {
                string pf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");
                if (Directory.Exists(pf))
                    foreach (var dir in Directory.GetDirectories(pf, "AutoCAD 20*"))
                        if (!roots.Contains(dir)) roots.Add(dir);
            }
            catch { }

            var folders = new List<string>();
            foreach (var root in roots)
            {
                try
                {
                    // Every profile under UserDataCache is searched, not just the current user's.
                    string udc = Path.Combine(root, "UserDataCache");
                    if (Directory.Exists(udc))
                        foreach (var person in Directory.GetDirectories(udc))
                        {
                            string support = Path.Combine(person, "Support");
                            if (Directory.Exists(support) && !folders.Contains(support)) folders.Add(support);
                        }
                }
                catch { }

                string beside = Path.Combine(root, "support");
                if (Directory.Exists(beside) && !folders.Contains(beside)) folders.Add(beside);
            }
            return folders;
        }

        // ── tidying the library folder ─────────────────────────────────────────────────────────────────

        public const string AsidePrefix = "Hatches AutoCAD Own (moved ";
        public const string NoteName = "WHY THESE ARE HERE.txt";

        /// <summary>The folder the colliding names move to — beside the library's Hatches folder, dated, not to be added to the support path.</summary>
        public static string AsideFolder(string hatchesDir, DateTime today)
        {
            // TrimEnd lets a trailing separator still resolve to the parent folder. For example,
            // "D:\Lib\Hatches\" on 2024-03-05 gives "D:\Lib\Hatches AutoCAD Own (moved
            // 2024-03-05)". If there is no parent, the dated folder is placed inside hatchesDir
            // itself.
            return Path.Combine(
                Path.GetDirectoryName(hatchesDir.TrimEnd('\\', '/')) ?? hatchesDir,
                AsidePrefix + today.ToString("yyyy-MM-dd") + ")");
        }

        public class TidyResult
        {
            public int Moved;
            public string Folder;
            public List<string> Left = new List<string>();
            public List<string> Names = new List<string>();
        }

        public static TidyResult Tidy(IEnumerable<string> dirs, string aside, ICollection<string> names, DateTime when)
        {
            var result = new TidyResult { Folder = aside };
            // An empty names set would move nothing, so the method returns before touching the
            // disk, and no aside folder is created.
            if (dirs == null || names == null || names.Count == 0) return result;

            var line = new StringBuilder();

            foreach (var dir in dirs)
            {
                if (string.IsNullOrEmpty(dir)) continue;

                string[] files;
                try { if (!Directory.Exists(dir)) continue; files = Directory.GetFiles(dir, "*.pat"); }
                catch { continue; }

                foreach (var f in files)
                {
                    string stem = Path.GetFileNameWithoutExtension(f);
                    // Only the stem is compared, so the pattern names declared inside the file
                    // play no part here. Case follows the comparer of the set passed in.
                    if (!names.Contains(stem)) continue;

                    try
                    {
                        // The folder is created only when a match is found, so a library with no
                        // collisions gets no empty dated folder.
                        Directory.CreateDirectory(aside);
                        string dest = Path.Combine(aside, Path.GetFileName(f));
                        // An existing file of the same name is never overwritten. If both folders
                        // hold the same name, the second copy stays where it is and is counted in
                        // Left.
                        if (File.Exists(dest)) { result.Left.Add(f); continue; }

                        File.Move(f, dest);
                        result.Moved++;
                        result.Names.Add(stem);
                        line.Append("  ").Append(stem).Append(".pat  from  ").Append(dir).AppendLine();
                    }
                    catch (Exception ex)
                    {
                        result.Left.Add(f);
                        Fault.Note("AcadPatterns.Tidy — " + f + " was not moved", ex);
                    }
                }
            }

            // The note is written only for moves that actually happened. A failure to write it is
            // logged and does not undo the moves.
            if (result.Moved > 0)
            {
                try { WriteNote(aside, when, result.Moved, line.ToString()); }
                catch (Exception ex) { Fault.Note("AcadPatterns.Tidy — the note was not written", ex); }
            }

            return result;
        }

        public static string NoteText()
        {
            return
                "WHY THESE ARE HERE" + "\r\n" +
                "\r\n" +
                "These .pat files carry the names of hatch patterns AutoCAD defines itself (in acad.pat and acadiso.pat):" + "\r\n" +
                "NET, ANSI31, AR-CONC, GRASS and the rest." + "\r\n" +
                "\r\n" +
                "The library's Hatches folder is on AutoCAD's support path. A file of one of these names there doubles"  + "\r\n" +
                "that name in AutoCAD's command-line autocomplete list, and AutoCAD crashes the moment the name is typed" + "\r\n" +
                "(\"The Hint Item is not in the list\"). So " + Brand.Product + " moved them out of the way, here, beside the folder." + "\r\n" +
                "\r\n" +
                "Nothing is lost: AutoCAD still finds every one of these patterns in its own acad.pat, and every hatch that" + "\r\n" +
                "wears one draws as before. Put a file back only if the office really edited it and wants its own definition" + "\r\n" +
                "to win - and then give it a name of its own, because the same name on the support path crashes again." + "\r\n" +
                "\r\n" +
                "Moved:" + "\r\n";
        }

        private static void WriteNote(string aside, DateTime when, int moved, string lines)
        {
            string path = Path.Combine(aside, NoteName);
            var sb = new StringBuilder();
            // The explanation header is written only when the note is created; later runs on the
            // same day only append a timestamped block.
            if (!File.Exists(path)) sb.Append(NoteText());
            // For example, "2024-03-05 09:12 · 3 files" is followed by one indented line per moved
            // file.
            sb.Append(when.ToString("yyyy-MM-dd HH:mm")).Append(" · ").Append(moved).Append(moved == 1 ? " file" : " files").AppendLine();
            sb.Append(lines);
            File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
        }

        public static string Said(TidyResult r)
        {
            // A null return means there is nothing to report, and TidyAtLoad then stays silent.
            if (r == null || r.Moved == 0) return null;

            string said = "Hatches: " + r.Moved + (r.Moved == 1 ? " pattern" : " patterns") +
                          " with AutoCAD's own names moved aside (they crashed the command line's autocomplete) · " + r.Folder;

            if (r.Left.Count > 0)
                said += " · " + r.Left.Count + " left where " + (r.Left.Count == 1 ? "it was" : "they were") + " (a file of that name is already there)";

            return said;
        }

        /// <summary>Startup: when the office's library folder holds .pat files carrying AutoCAD's names, move those files out of the search path. Silent when it does not. Never throws.</summary>
        public static void TidyAtLoad()
        {
            try
            {
                // The first call records its thread, and AcadPatFiles uses it from then on to
                // decide whether FindFile may be called.
                if (_mainThread < 0) _mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;

                string hatches = HatchImporter.HatchesDir;
                if (string.IsNullOrEmpty(hatches)) return;

                // The library Hatches folder is always searched first. This PC's own pattern
                // folder is added only when it resolves, and a failure to resolve it does not stop
                // the tidy.
                var folders = new List<string> { hatches };

                try
                {
                    string own = ThisPc.Patterns;
                    if (!string.IsNullOrEmpty(own)) folders.Add(own);
                }
                catch { }

                DateTime now = DateTime.Now;
                // The same timestamp both names the dated folder and stamps the note, so the two
                // always agree.
                string said = Said(Tidy(folders, AsideFolder(hatches, now), AcadNames(), now));
                if (said != null)
                {
                    Fault.Act("AcadPatterns.TidyAtLoad — " + said);
                    Say(said);
                }
            }
            catch (Exception ex) { Fault.Note("AcadPatterns.TidyAtLoad", ex); }
        }

        // AutoCAD may still be starting when the plugin loads, so with no open document the line is kept
        // and written when the first document is activated rather than dropped.
        private static void Say(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            if (PluginEntry.Headless) return;
            try { SayInAcad(line); }
            catch { }
        }

        //  Its own method, kept from inlining, so the AutoCAD calls are only compiled when it is actually reached.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SayInAcad(string line)
        {
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // The cast to object gives a plain reference comparison with null.
            Document doc = (object)docs == null ? null : docs.MdiActiveDocument;

            if (doc != null)
            {
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n");
                return;
            }

            lock (Lock)
            {
                // Only the first pending message subscribes the handler. A later call just
                // replaces the text, so only the last message is shown.
                bool first = _pending == null;
                _pending = line;
                if (first) docs.DocumentActivated += OnFirstDocument;
            }
        }

        private static string _pending;

        private static void OnFirstDocument(object sender, DocumentCollectionEventArgs e)
        {
            string line;
            // The message is taken and cleared under the lock, so it can be written only once even
            // if the event fires again.
            lock (Lock) { line = _pending; _pending = null; }

            // The handler unsubscribes on its first run, so later document activations print
            // nothing.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnFirstDocument; }
            catch { }

            try
            {
                if (line != null && e != null && e.Document != null)
                    e.Document.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n");
            }
            catch { }
        }
    }
}
