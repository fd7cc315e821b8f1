using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Why a drawing is outside the project, as the note words it.
    ///
    ///   copy      — a copy of a listed drawing (Twin: the listed one).
    ///   stray     — stamped for the project but not on its drawing list.
    ///   unstamped — never stamped for this project.
    ///   unsaved   — never saved: save it, then Add.
    ///   other     — another project's drawing.
    ///   regowner  — on another project's drawing list.
    ///   unknown   — stamped for a project this library does not have.
    ///   export    — an export, never a project drawing.
    ///   snapshot  — a snapshot, never a project drawing.
    ///   moved     — a listed drawing, moved.
    ///   unread    — the drawing list could not be read.
    /// </summary>
    public sealed class OutsideWhy
    {
        public string Kind;
        public string Twin;
        public string Other;
        public string Code;
        /// <summary>The door of "This One Is the Real One".  Null offers nothing.</summary>
        public string RealDoor;
    }

    /// <summary>
    /// A drawing that is not in the project is not judged — and Health says
    /// so with a light note.
    /// </summary>
    public static class HealthGate
    {
        /// <summary>The note's producer tag.</summary>
        public const string NoteProducer = "lockout";

        /// <summary>A note's Add door: "lockout:add|&lt;drawing path&gt;".</summary>
        public const string AddDoor = "lockout:add|";

        /// <summary>The Add door's word.</summary>
        public const string AddWord = "Add This Drawing";

        /// <summary>The note's subject.</summary>
        public const string NotInProject = "Not in the project";

        /// <summary>
        /// Whether a problem stays under the lockout: kept where it is a note,
        /// names no drawing or every path is ours; dropped where none of its
        /// paths is ours; otherwise stripped of the paths that are not ours.
        /// </summary>
        public static bool Keep(Problem p, Func<string, bool> lockedOut)
        {
            // A null problem is never kept, so Apply removes nulls from the list.
            if (p == null) return false;
            // With no gate everything stays; notes are never judged by the lockout, so Gate's own
            // note survives Apply.
            if (lockedOut == null || p.Producer == NoteProducer) return true; // no gate / a note
            var own = p.AllPaths();
            // A problem that names no drawing cannot be locked out and stays whole.
            if (own.Count == 0) return true;        // no drawing, nothing to own
            int not = 0;
            // Counts the paths the gate does not lock out, the ones that are ours; with 3 paths of
            // which 1 is locked out, not is 2 and the problem is stripped.
            foreach (var x in own) if (!lockedOut(x)) not++;
            // Every path is locked out, so nothing of the problem is ours and it is dropped.
            if (not == 0) return false;             // none of its paths is ours
            if (not == own.Count) return true;      // every path is ours
            // The problem is edited in place: a locked-out Path is cleared before Paths is
            // filtered, so the next step can promote a surviving path.
            if (!String.IsNullOrEmpty(p.Path) && lockedOut(p.Path)) p.Path = null;
            if (p.Paths != null) p.Paths.RemoveAll(x => lockedOut(x));
            // Path falls back to the first remaining path so a stripped problem still names a
            // drawing it belongs to.
            if (String.IsNullOrEmpty(p.Path) && p.Paths != null && p.Paths.Count > 0) p.Path = p.Paths[0];
            // Null drawing entries are left alone; only entries whose path is locked out are
            // removed.
            if (p.Drawings != null) p.Drawings.RemoveAll(l => l != null && lockedOut(l.Path));
            return true;                            // strip: only the paths that are ours
        }

        /// <summary>
        /// Whether the open drawing is the project's: the project is open,
        /// nothing stands in the way, and the drawing is registered.
        /// </summary>
        public static bool IsProjects(bool projectOpen, bool verdictLocked, bool registered)
            => projectOpen && !verdictLocked && registered;

        /// <summary>One path's lockout fact: the project's drawings do not
        /// speak for it.</summary>
        public static bool LockedOut(string path, string activePath, bool activeLocked,
            IList<string> openPaths, Func<string, bool> isRegistered)
            => !new ProjectDrawings
            {
                // A null open list becomes empty so Speaks never sees null.
                Front = activePath,
                FrontLocked = activeLocked,
                Open = openPaths ?? new List<string>(),
                Registered = isRegistered,
            }.Speaks(path);

        /// <summary>
        /// Removes every problem <see cref="Keep"/> does not keep; returns how many.
        /// </summary>
        public static int Apply(ProblemList list, Func<string, bool> lockedOut)
        {
            // With no list or no gate nothing is removed and the count is zero.
            if (list == null || lockedOut == null) return 0;
            return list.RemoveAll(p => !Keep(p, lockedOut));
        }

        /// <summary>
        /// Drops earlier notes, applies the lockout, and adds a fresh note for
        /// the front drawing when it is outside — except a plain export.
        /// </summary>
        public static int Gate(ProblemList list, ProjectDrawings facts, OutsideWhy why)
        {
            if (list == null || facts == null) return 0;
            // Earlier notes are removed first, so repeated gating leaves at most one note rather
            // than piling them up.
            list.RemoveAll(p => p != null && p.Producer == NoteProducer);
            // Each path is locked out exactly when the project's drawings do not speak for it.
            var res = Apply(list, x => !facts.Speaks(x));
            // A plain export, one with no twin, gets no note at all; an export of a listed drawing
            // still does.
            if (facts.FrontIsOutside && why != null && why.Kind == "export" && String.IsNullOrEmpty(why.Twin))
                return res;
            if (facts.FrontIsOutside)
            {
                // Note returns null for an empty front path, and then nothing is added.
                var n = Note(facts.Front, why);
                if (n != null) list.Add(n);
            }
            return res;
        }

        /// <summary>The why, in the words the note carries.</summary>
        public static string WhyWords(string drawingPath, OutsideWhy w)
        {
            string subject = Stem(drawingPath);
            string k = w == null ? null : w.Kind;
            // Without a code the words fall back to "the project", e.g. "not on the project's
            // drawing list".
            string code = (w == null || String.IsNullOrEmpty(w.Code)) ? "the project" : w.Code;
            // Twins are shown by file name without extension, the same as the subject.
            string twin = (w == null || String.IsNullOrEmpty(w.Twin)) ? null : Stem(w.Twin);
            string other = (w == null || String.IsNullOrEmpty(w.Other)) ? null : w.Other;
            if (k == "copy")
                return twin == null
                    ? "a copy, not on " + code + "'s drawing list"
                    : "a copy of " + twin + " saved as " + subject;
            if (k == "stray")
                return twin != null ? "a copy of " + twin + " saved as " + subject
                     : "stamped for " + code + " but not on its drawing list";
            if (k == "unstamped") return "not stamped";
            if (k == "unsaved") return "never saved — save it, then Add This Drawing";
            if (k == "other") return (other ?? "another project") + "'s drawing";
            if (k == "regowner") return "on " + (other ?? "another project") + "'s drawing list";
            if (k == "unknown") return "stamped for a project this library does not have";
            if (k == "export") return "an export" + (twin != null ? " of " + twin : "") + ", never a project drawing";
            if (k == "snapshot") return "a snapshot, never a project drawing";
            if (k == "moved") return (twin ?? "a listed drawing") + ", moved — its rows follow it as soon as nothing is running";
            if (k == "unread") return "the drawing list could not be read";
            // Any kind not matched above, including a null why, reads as not on the drawing list.
            return "not on " + code + "'s drawing list";
        }

        /// <summary>Which notes may carry the Add door: never an export, a
        /// snapshot, an unsaved drawing, a moved one, or one whose list could
        /// not be read.</summary>
        public static bool CanAdd(string kind)
            => kind != "export" && kind != "snapshot" && kind != "unsaved" && kind != "moved" && kind != "unread";

        /// <summary>
        /// Builds the light note for a drawing outside the project; null when there is no path to
        /// name.
        /// </summary>
        public static Problem Note(string drawingPath, OutsideWhy why)
        {
            if (String.IsNullOrEmpty(drawingPath)) return null;
            string subject = Stem(drawingPath);
            string by = WhyWords(drawingPath, why);
            var p = new Problem
            {
                Producer = NoteProducer,
                Key = "lockout:" + drawingPath.ToLowerInvariant(),
                Sev = Severity.Know,     // light: know — not "clean" (nothing was checked)
                Rank = 99,
                Icon = "·",
                Subject = subject,
                What = NotInProject + " · " + by,
                Text = subject + " is not in the project · " + by
                    + ". Nothing in it is judged, counted or watched until it is added.",
                Path = drawingPath,
            };
            string k = why == null ? null : why.Kind;
            // IsPathRooted throws on invalid path characters in .NET Framework; such a path is
            // treated as unrooted.
            bool rooted;
            try { rooted = System.IO.Path.IsPathRooted(drawingPath); }
            catch { rooted = false; }
            // Add is offered only for a rooted path, since the door carries the path itself to be
            // stamped and listed.
            bool addable = CanAdd(k) && rooted;
            if (addable)
            {
                p.Fix = AddWord;
                p.FixWord = AddWord;
                p.FixDoor = AddDoor + drawingPath;
                p.NoteAct = true;
                p.Consequence = "Asks first, then stamps it for " + (why == null || String.IsNullOrEmpty(why.Code) ? "the project" : why.Code) + " and puts it on the drawing list; from then on Health judges it as one of the project's drawings.";
                // The second door appears only beside Add, so a kind that cannot be added never
                // offers it either.
                if (why != null && !String.IsNullOrEmpty(why.RealDoor))
                {
                    p.Fix2Word = "This One Is the Real One";
                    p.Fix2Door = why.RealDoor;
                    p.Fix2Tip = "This file is the drawing: the drawing list and everything the project knows of it follow this file; the other becomes a copy.";
                }
            }
            return p;
        }

        /// <summary>The path a note's Add door names, or null for notes that
        /// carry none.</summary>
        public static string AddPathOf(string door)
        {
            // Ordinal match, so the prefix must be exact in case.
            if (door == null || !door.StartsWith(AddDoor, StringComparison.Ordinal)) return null;
            var rest = door.Substring(AddDoor.Length);
            // A door with the prefix but no path carries no Add target.
            return rest.Length == 0 ? null : rest;
        }

        /// <summary>
        /// File name without extension; on a path GetFileNameWithoutExtension rejects, the raw path
        /// is used instead.
        /// </summary>
        static string Stem(string path)
        {
            // A null path gives an empty stem rather than throwing.
            try { return System.IO.Path.GetFileNameWithoutExtension(path ?? "") ?? ""; }
            catch { return path ?? ""; }
        }
    }
}
