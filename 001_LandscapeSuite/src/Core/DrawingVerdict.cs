using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core
{
    /// <summary>The facts about the current drawing that its verdict is
    /// judged on.</summary>
    public sealed class VerdictFacts
    {
        public bool HaveDoc;
        public string DocName;
        public string Stamp;          // "" when the drawing carries no stamp
        public string ProjectId;      // null when no project is open — nothing is locked
        public string ProjectCode;
        public bool Registered;
        /// <summary>The project's register could not be read. The drawing is
        /// then locked rather than judged against an empty list. Unreadable is
        /// never no.</summary>
        public bool RegisterUnreadable;
        public int RegisterCount;
        public List<string> RegisterPaths;
        public string RegOwner;       // the project whose register lists this drawing, when it is not the current one
        public string StampProjectCode;
        public string StampProjectName;
        public Func<string, bool> Exists;
        /// <summary>Set when the drawing's path is inside a snapshot folder: the
        /// drawing on screen is a dated recovery copy and is never counted.</summary>
        public string Snapshot;

        /// <summary>The path of the listed drawing whose drawing id the open
        /// drawing carries; null when there is none.</summary>
        public string IdOfListed;
        /// <summary>The listed drawing is no longer at <see cref="IdOfListed"/>:
        /// the open drawing is the same drawing, moved or renamed.</summary>
        public bool ListedGone;
        public VerdictFacts()
        {
        }
    }

    /// <summary>Verdict: the one sentence, and the paired lock/export flags the
    /// callers read.</summary>
    public sealed class Verdict
    {
        /// <summary>Counting, tagging and placing are refused on this drawing.</summary>
        public bool Locked;
        /// <summary>The open document is an export format, never a project
        /// drawing; ExportKind says which kind it is.</summary>
        public bool Export;
        public string ExportKind;
        /// <summary>Stamped for the current project but not on its drawing list.</summary>
        public bool StrayCopy;
        public bool JobWritable;
        /// <summary>The project's drawing an export or a stray copy stands for;
        /// null when there is none.</summary>
        public string Twin;
        /// <summary>
        /// ok | nodoc | noproject | unread | snapshot | export | moved | copy |
        /// stray | regowner | unsaved | unstamped | other | unknown.
        /// </summary>
        public string Kind = "ok";
        /// <summary>Short, plain sentence.</summary>
        public string Short = "";
        /// <summary>The longer explanation.</summary>
        public string Why = "";
    }

    public static class DrawingVerdict
    {
        public static Verdict Of(VerdictFacts f)
        {
            var v = new Verdict();
            // A null fact set reads as no drawing, before the project check, so it never locks
            // anything.
            if (f == null) { v.Kind = "nodoc"; v.Short = v.Why = "there is no drawing open"; return v; }
            bool hasProject = !string.IsNullOrEmpty(f.ProjectId);
            string s = f.Stamp ?? "";
            string projectCode = f.ProjectCode ?? "";
            string docName = f.DocName ?? "";

            if (!hasProject)
            {
                v.Kind = "noproject";
                v.Short = v.Why = "no project is open — open one from Projects";
                return v;
            }
            if (!f.HaveDoc)
            {
                v.Kind = "nodoc";
                v.Short = v.Why = "there is no drawing open";
                return v;
            }
            // Checked before any register-based judgement: with an unreadable list, Registered and
            // RegisterCount cannot be trusted.
            if (f.RegisterUnreadable)
            {
                v.Kind = "unread";
                v.Locked = true;
                v.JobWritable = false;
                v.Short = "This project's drawing list could not be read — nothing is placed on a guess.";
                v.Why = v.Short
                    + " The project file may be on a drive that is not reachable; Read All Drawings Again when it is.";
                return v;
            }
            // Ordinal comparison: a stamp that differs only in case belongs to another project.
            bool notProject = !string.Equals(s, f.ProjectId, StringComparison.Ordinal);
            // An unstamped drawing the project's list claims is the project's own.
            if (notProject && s.Length == 0 && f.Registered) notProject = false;
            bool haveSave = DrawingPath.Saved(docName) != null;
            // Stamped for the open project, but not on its drawing list: a
            // copied file keeps the original's stamp.
            bool stray = !notProject && haveSave && f.RegisterCount > 0 && !f.Registered;
            bool export = docName.Length > 0 && DrawingPath.IsExportFormat(docName);
            // A snapshot that the register lists is judged like any listed drawing; only unlisted
            // ones are refused here.
            if (!string.IsNullOrEmpty(f.Snapshot) && !f.Registered)
            {
                v.Kind = "snapshot"; v.Locked = true; v.JobWritable = false;
                v.Short = FileName(docName) + " is a snapshot (" + f.Snapshot + "), not a project drawing — never counted; " + Brand.TabSheets + " ▸ Snapshots ▸ Restore brings it back.";
                v.Why = v.Short + " A snapshot is a dated copy kept beside the project; nothing in it is counted, tagged or stamped.";
                return v;
            }
            // An export is never a stray: it is locked as an export.
            if (export) stray = false;
            v.Locked = notProject || stray || export;
            v.Export = export;
            v.StrayCopy = stray;
            v.JobWritable = !v.Locked;
            v.ExportKind = export ? DrawingPath.ExportKind(docName) : null;
            // The twin of an export or a stray: the registered drawing of the
            // same name, or the listed drawing whose id a stray carries.
            string twin;
            if ((export || stray) && docName.Length > 0)
            {
                var paths = f.RegisterPaths ?? new List<string>();
                // Tests can inject Exists; without it the real file system is asked.
                string sameStem = DrawingPath.TwinDwg(docName, f.Exists ?? new Func<string, bool>(File.Exists));
                twin = sameStem != null && DrawingPath.AnySame(paths, sameStem)
                    ? sameStem
                    : DrawingPath.RegisteredNamesake(docName, paths);
                // For a stray, the listed drawing whose id it carries wins over any name match.
                if (stray && !string.IsNullOrEmpty(f.IdOfListed)) twin = f.IdOfListed;
            }
            else twin = null;
            v.Twin = twin;
            // The unlocked case returns before any sentence is built, so Short and Why stay empty
            // for "ok".
            if (!v.Locked) { v.Kind = "ok"; return v; }
            string name = FileName(docName), twinName = twin != null ? FileName(twin) : null;
            if (export)
            {
                v.Kind = "export";
                v.Short = name + " is a " + v.ExportKind + ", not a project drawing"
                    + (twinName != null ? " — the project's drawing is " + twinName : "") + ".";
                v.Why = "This is " + name + " — a " + v.ExportKind + " is never a project drawing. "
                    + "AutoCAD switched you onto it when you saved as " + v.ExportKind + "; it carries the stamp copied out of the DWG. "
                    + "Nothing here is counted, stamped or watched."
                    + (twinName != null ? " The project's drawing is " + twinName + "." : "");
                return v;
            }
            // A stray carrying a listed drawing's id: moved when the listed file
            // is gone, a copy otherwise.
            if (stray && !string.IsNullOrEmpty(f.IdOfListed))
            {
                string idName = Path.GetFileNameWithoutExtension(f.IdOfListed);
                if (f.ListedGone)
                {
                    v.Kind = "moved";
                    v.Short = name + " is " + idName + ", moved — its counts, role and issues follow it as soon as nothing is running.";
                    v.Why = "It carries the drawing id of " + idName + ", which is no longer at " + f.IdOfListed
                        + ": it is the same drawing, moved or renamed. The suite moves its rows to the new place in one step and says so once on the command line.";
                    return v;
                }
                v.Kind = "copy";
                v.Short = name + " is a copy of " + idName + " — Add This Drawing adds it as a new drawing, or open " + Path.GetFileName(f.IdOfListed) + ".";
                v.Why = "It carries the drawing id of " + idName + ", and " + idName + " is still at " + f.IdOfListed
                    + ": two files say they are " + idName + ". The project's drawing is the listed one; this one is not counted. "
                    + "Add This Drawing adds it as a new drawing with its own id (it takes " + idName + "'s role, kind and scale; its counts start then).";
                return v;
            }
            if (stray)
            {
                v.Kind = "stray";
                v.Short = name + " is not on the project's drawing list — Add This Drawing" + (twin != null ? ", or open " + twinName : "") + ".";
                v.Why = "It is stamped for \"" + projectCode + "\", but it is NOT one of this project's drawings — a copied file keeps the original's stamp. "
                    + "It is not counted and not billed, so placing or tagging here would put work into a drawing nothing reads. "
                    + "Add it in Drawings if it belongs."
                    + (twin != null ? " The project's drawing of that name is " + twinName + "." : "");
                return v;
            }
            // Attribute the lock.
            if (s.Length == 0)
            {
                if (f.RegOwner != null)
                {
                    v.Kind = "regowner";
                    v.Short = "This drawing is on " + f.RegOwner + "'s drawing list, not " + projectCode + "'s.";
                }
                else if (!haveSave)
                {
                    v.Kind = "unsaved";
                    v.Short = "This drawing has never been saved — save it, then Add This Drawing in Projects.";
                }
                else
                {
                    v.Kind = "unstamped";
                    v.Short = "This drawing is not stamped for any project — Add This Drawing in Projects.";
                }
            }
            else if (f.StampProjectCode != null)
            {
                v.Kind = "other"; v.Short = "This drawing is " + f.StampProjectCode + "'s, not " + projectCode + "'s — open it from Projects.";
            }
            else { v.Kind = "unknown"; v.Short = "This drawing is stamped for a project this library does not have."; }
            v.Why = (s.Length == 0 ? (f.RegOwner != null ? "It is listed in \"" + f.RegOwner + "\"'s Drawings (it carries no stamp, but that project's register claims it)" : "It is not stamped for any project")
                                   : (f.StampProjectCode != null ? "It is stamped for \"" + f.StampProjectCode + " — " + f.StampProjectName + "\"" : "It is stamped for a project this library does not have"))
                + ". The current project is \"" + projectCode + "\" — placing or counting here would land in the wrong project's data."
                // Nothing to remove on a merely unstamped drawing.
                + ((f.StampProjectCode != null || f.RegOwner != null || s.Length > 0)
                    ? (f.StampProjectCode != null
                            ? "  It belongs to that project, so it cannot be added here"
                            : "  It carries another project's stamp, so it cannot be added here")
                      + " — remove it from that project's Drawings window first, which clears the stamp."
                    : "");
            return v;
        }

        private static string FileName(string p)
        {
            try { return Path.GetFileName(p ?? "") ?? ""; }
            catch { return p ?? ""; }
        }
    }
}
