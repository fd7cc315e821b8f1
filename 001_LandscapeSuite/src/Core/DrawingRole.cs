using System;
using System.Collections.Generic;
using System.IO;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // ============================================================================
    // WHICH FILES THE SUITE WRITES INTO — ONE ANSWER FOR THE WHOLE SUITE
    // ----------------------------------------------------------------------------
    // A project's drawing files are the WORK FILES, and every command acts on
    // those — for every drawing except a SHEET FILE: a drawing that PRESENTS the
    // work files through xrefs, viewports and a title block.
    //
    // A sheet file is read-only for the suite's model acts: RefuseHere turns such
    // a command away and names the work file to open instead. The role is stored
    // per drawing, under a key made from the drawing's normalised path.
    // ============================================================================
    public static class DrawingRole
    {
        public const string Work = "Work";
        public const string Sheet = "Sheet";
        // Where the current project keeps its sheets: OwnFiles or InPlans.
        public const string SheetsWhereKey = "pj_sheets_where";

        public const string OwnFiles = "own";
        public const string InPlans = "plans";

        // Asked after a refusal whether to open the named work file; OpenDrawing opens it.
        public static Func<string, string, bool> AskOpenWork;
        public static Action<string> OpenDrawing;
        public static string KeyFor(string path)
        {
            return Key("pj_dwgrole_", path);
        }

        // "Has the user been asked about this apparent sheet?"
        //
        // A RECORD, never a tag: changing a drawing's role must not be able to trigger the
        // question again, and a dialog that reappears on every open stops being read.
        public static string AskedKeyFor(string path)
        {
            return Key("pj_dwgrole_asked_", path);
        }

        // Case-insensitive where Windows is, so "Demo_Sheet.dwg" and
        // "demo_sheet.dwg" are one drawing and cannot hold two different roles.
        private static string Key(string prefix, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            return DrawingPath.KeyOf(prefix, path);
        }

        // The stored word back to a role. Case-insensitive: operators and hand-edited
        // data are allowed to write it any way they like.
        public static string Read(string stored)
        {
            // Anything other than Sheet, including null, empty or an unknown word, reads as Work.
            return string.Equals((stored ?? "").Trim(), Sheet, StringComparison.OrdinalIgnoreCase)
                ? Sheet : Work;
        }

        public static string Of(string path)
        {
            string key = KeyFor(path);
            if (key == null) return Work;
            try { return Read(Db.GetSetting(key)); }
            catch (Exception ex) { Fault.Note("DrawingRole.Of — read as Work", ex); return Work; }
        }

        public static bool IsSheet(string path)
        {
            return Of(path) == Sheet;
        }

        // Has the user already been asked about this drawing's role?
        public static bool Asked(string path)
        {
            string key = AskedKeyFor(path);
            // No key means no path to record an answer against, so it is reported as already asked
            // and the question never comes up.
            if (key == null) return true;            // unnamed / untitled: nothing to ask about
            try { return Db.GetSetting(key) == "1"; }
            catch { return true; }                   // settings unreadable → never raise the question
        }

        // Make a drawing what the user says it is, and record that the question has been
        // ANSWERED. The record is the point: an asked-and-answered drawing is never asked
        // again, not even if its role is later changed back and forth.
        public static void Set(string path, string role)
        {
            string key = KeyFor(path);
            if (key == null) return;
            // Every role other than Sheet removes the setting, so Of reads the drawing back as
            // Work.
            if (Read(role) == Sheet) Db.SetSetting(key, Sheet);
            else Db.DropSetting(key);                // "Work" is stored as the absence of "Sheet"
            // The asked record is written whatever the role, so a later Set never reopens the
            // question.
            Db.SetSetting(AskedKeyFor(path), "1");
            // Tell whoever holds a view of the suite that the answer changed. A listener's mistake
            // must not turn an already-written answer into a thrown command.
            var changed = Changed;
            if (changed != null)
            {
                try { changed(path); }
                catch (Exception ex) { Fault.Note("DrawingRole.Changed — a listener threw", ex); }
            }
        }

        // The drawing whose role just changed. Raised from Set, on the caller's thread.
        public static event Action<string> Changed;

        // Evidence that a drawing is a SHEET presentation rather than a work file — pure.
        //
        // A sheet shows xrefs, carries a title block on one of its layouts and holds no suite
        // item of its own (`suiteItems`). Returns the reason, or null when it does not look
        // like a sheet.
        public static string LooksLikeSheet(DrawingFacts facts, int suiteItems, string titleBlock)
        {
            // A drawing holding any suite item is a work file, whatever it shows.
            if (facts == null || suiteItems > 0) return null;
            int xrefs = facts.Xrefs == null ? 0 : facts.Xrefs.Count;
            if (xrefs == 0) return null;

            bool titled = false;
            if (facts.Layouts != null)
                foreach (string l in facts.Layouts)
                    if (SheetSet.CarriesTitleBlock(l, facts, titleBlock) != null) { titled = true; break; }
            if (!titled) return null;
            return "title block + " + xrefs + " xref" + (xrefs == 1 ? "" : "s") + " + no suite item";
        }

        // ONE question, for every route that asks whether a drawing is a sheet.
        public static string Question(string path, DrawingFacts facts)
        {
            // GetFileNameWithoutExtension gives "" rather than null for an empty path, so the
            // "This drawing" fallback is reached only when it returns null.
            string name = System.IO.Path.GetFileNameWithoutExtension(path ?? "") ?? "This drawing";
            var refs = new System.Collections.Generic.List<string>();
            if (facts != null && facts.Xrefs != null)
                foreach (var x in facts.Xrefs) if (x != null && !string.IsNullOrEmpty(x.Name)) refs.Add(x.Name);
            return name + (refs.Count > 0 ? " shows " + AndList(refs) + "."
                                          : " shows other drawings as xrefs.") + " Is it a Sheet File?";
        }

        // Names joined as "a, b and c".
        public static string AndList(System.Collections.Generic.IList<string> items)
        {
            if (items == null || items.Count == 0) return "";       // the empty list would ask about thin air.
            if (items.Count == 1) return items[0];
            var head = new System.Collections.Generic.List<string>();
            for (int i = 0; i < items.Count - 1; i++) head.Add(items[i]);
            return string.Join(", ", head.ToArray()) + " and " + items[items.Count - 1];
        }

        // Sheets are always kept in their own files.
        public static bool SheetsInOwnFiles()
        {
            return true;
        }

        // Does the current project keep its sheets as views in the plans?
        public static bool StoredInPlans()
        {
            try { return string.Equals(Db.GetSetting(SheetsWhereKey), InPlans, StringComparison.Ordinal); }
            catch { return false; }
        }

        // --------------------------------------------------------------------
        // A SHEET FILE IS READ-ONLY for the suite's model acts.
        // --------------------------------------------------------------------

        // Is this command a model act — one that changes a plan?
        public static bool IsModelAct(string command)
        {
            if (string.IsNullOrEmpty(command)) return false;
            string c = command.Trim().ToUpperInvariant();
            // The "_." prefix is stripped so a command typed that way is judged by its plain name.
            if (c.StartsWith("_.")) c = c.Substring(2);
            // The exemptions are checked before the prefixes because names such as LSTAGCARD and
            // LSLAYERS start with a model-act prefix.
            foreach (var n in NotModelActs) if (c == n) return false;
            // Every LSLAYER… and LSTABLE… name is allowed even though LSLAY would match it as a
            // prefix.
            if (c.StartsWith("LSLAYER", StringComparison.Ordinal) || c.StartsWith("LSTABLE", StringComparison.Ordinal)) return false;
            foreach (var p in ModelActPrefixes) if (c.StartsWith(p, StringComparison.Ordinal)) return true;
            foreach (var m in ModelActs) if (c == m) return true;
            return false;
        }

        // Is the active drawing a saved sheet file of the current project? `path` is its saved path.
        public static bool ActiveIsSheet(out string path)
        {
            path = null;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                path = doc == null ? null : DrawingPath.Saved(doc.Name);
                // A drawing only counts as a sheet when a project is current, so with no project
                // open no act is refused.
                return path != null && Db.GetCurrentProject() != null && IsSheet(path);
            }
            catch { return false; }
        }

        public static bool RefuseHere(string what, bool modelAct)
        {
            return RefuseHere(what, modelAct, true);
        }

        // An automatic write is refused without a question; a typed command asks.
        public static bool AsksWhenRefused(bool automatic)
        {
            return !automatic;
        }

        // True when the act is refused because the active drawing is a sheet file. With `ask`, the
        // user is offered the work file to open instead.
        public static bool RefuseHere(string what, bool modelAct, bool ask)
        {
            if (!modelAct) return false;
            string sheet;
            if (!ActiveIsSheet(out sheet)) return false;
            string work = null;
            try
            {
                var paths = new List<string>();
                foreach (var d in Db.GetProjectDrawings(Db.CurrentProjectId()))
                    if (d != null) paths.Add(d.Path);
                // A failure to list the drawings leaves the work file unnamed; the act is still
                // refused.
                work = SheetFiles.FirstWorkFile(sheet, paths);
            }
            catch (Exception ex) { Fault.Note("DrawingRole.RefuseHere — the work file was not named", ex); }
            string workName = work == null ? null : Path.GetFileNameWithoutExtension(work);
            string line = RefusalLine(sheet, workName);
            try { Fault.Act((what ?? "act") + " › refused in a Sheet file — " + line); } catch { }
            // An automatic write returns here, refused and logged but with nothing shown.
            if (!ask) return true;
            bool open = false;
            var askOpen = AskOpenWork;
            if (askOpen != null)
            {
                try { open = askOpen(line, workName); }
                catch (Exception ex) { Fault.Note("DrawingRole.RefuseHere — the question was not shown", ex); }
            }
            else
            {
                // With no question handler the refusal is only shown, so open stays false and no
                // work file is opened.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(Brand.Product + "\n\n" + line); } catch { }
            }
            if (open && work != null && OpenDrawing != null)
            {
                try { OpenDrawing(work); }
                catch (Exception ex) { Fault.Note("DrawingRole.RefuseHere — the work file did not open", ex); }
            }
            // True once the active drawing is a sheet, whether or not the work file then opened.
            return true;
        }

        public static string RefusalLine(string sheetPath, string workName)
        {
            string name = Path.GetFileNameWithoutExtension(sheetPath ?? "") ?? "This drawing";
            bool named = !string.IsNullOrEmpty(workName);
            return name + " is a Sheet File: what you draw goes in " + (named ? workName : "the work files it shows")
                   + ". Open " + (named ? workName : "a work file") + " to draw; on this sheet's paper, tables, the key plan, match lines and notes are allowed.";
        }

        // Commands whose names begin with one of these are model acts.
        internal static readonly string[] ModelActPrefixes = new string[] {
            "LSTAG", "LSPLACE", "LSALONG", "LSEDGE", "LSLAY", "LSBORDER", "LSDRAWAS",
            "LSCHANGE", "LSASSIGN", "LSUNASSIGN", "LSBED", "LSCOORD", "LSSOP", "LSSETOUT", "LSSHAPE",
            "LSPIECE", "LSRUN", "LSRAMP", "LSSTEPS", "LSCARPARK", "LSWALKWAY", "LSMARK", "LSUSAGE",
            "LSHEDGE", "LSCLUMP", "LSFILL", "LSDRAWMORE", "LSTILE", "LSPLANTHATCH", "LSVARIANT",
            "LSBAY", "LSISL", "LSZONE", "LSWIRERUN", "LSKERBCUT", "LSCROSSING", "LSACCDOOR",
            "LSSITEBOUNDARY", "LSSIZEPOLY", "LSRELAYRUN" };
        // Deliberately allowed on a sheet although a prefix above would match them.
        internal static readonly string[] NotModelActs = new string[] {
            "LSTAGSETTING", "LSTAGCARD", "LSTAGCLASH", "LSLAYERS", "LSSTANDARD",
            "LSLAYERFIX", "LSSETOUTLOOK" };

        // Model acts by their exact name.
        internal static readonly string[] ModelActs = new string[] {
            "LSRESTYLE", "LSTAGHEAL", "LSRECODE", "LSLIGHTMARKS", "LSPRESLOOK", "LSLIBLOOK", "LSVARSAVE",
            "LSBLOCKUPDATE", "LSBLOCKTIDY", "LSBLOCKPUTBACK" };
    }
}
