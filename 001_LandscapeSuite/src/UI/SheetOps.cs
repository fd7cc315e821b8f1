using LandscapeSuite.Core;
using LandscapeSuite.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The sheet set's work behind the Sheets, Drawings, History and Issue windows:
    /// drawings joining and leaving the project, their layouts joining the set,
    /// opening a sheet, and an issue checked, planned and committed.
    /// </summary>
    public static class SheetOps
    {
        // ─── Drawings ───────────────────────────────────────────────────────

        /// <summary>What a drawing file holds, read from disk (or from AutoCAD when open).</summary>
        public static DrawingFacts ReadFacts(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            return DrawingFactsReader.Read(path);
        }

        /// <summary>The drawing's scales and its sheet layouts join the project.
        /// True when a layout joined the set.</summary>
        public static bool AbsorbLayouts(Project p, string path, DrawingFacts f)
        {
            if (p == null || f == null || !f.Exists) return false;
            try { SheetSet.TakeScales(p, path, f); }
            catch (Exception ex) { Fault.Note("SheetOps.AbsorbLayouts — the scales of " + Path.GetFileName(path), ex); }
            return SheetSet.JoinLayouts(p, path, f.Layouts, f) > 0;
        }

        /// <summary>Register the files with the project, each stamped for it;
        /// one line says what happened.</summary>
        public static string AddPaths(Project p, IEnumerable<string> paths)
        {
            if (p == null || paths == null) return "No project is open.";
            var added = new List<string>();
            var refused = new List<string>();
            foreach (string path in paths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                string name = Path.GetFileNameWithoutExtension(path);
                if (!File.Exists(path)) { refused.Add(name + " (not on disk)"); continue; }
                string other = ProjectStamp.OwnedByAnother(path, p.Id);
                if (other != null) { refused.Add(name + " (" + other + ")"); continue; }
                string error;
                if (!ProjectStamp.WriteFile(path, p.Id, out error))
                {
                    // A drawing that cannot take the stamp still joins the list, as a read-only one does.
                    Fault.Note("SheetOps.AddPaths — " + name + " not stamped: " + error, null);
                }
                Db.AddProjectDrawing(p.Id, path, name);
                Db.LatelyAdd("drawing", name + " added to the drawing list");
                added.Add(name);
            }
            string said = added.Count == 0 ? "Nothing added"
                : added.Count + " drawing" + (added.Count == 1 ? "" : "s") + " added to " + p.Code
                  + (added.Count <= 3 ? " · " + string.Join(", ", added.ToArray()) : "");
            if (refused.Count > 0) said += " · not added: " + string.Join(", ", refused.ToArray());
            return said + ".";
        }

        /// <summary>The active drawing's path, or null with the reason.</summary>
        public static string OpenDrawingPath(out string why)
        {
            why = null;
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { why = "No drawing is open."; return null; }
            string path = doc.Name ?? "";
            if (!Path.IsPathRooted(path) || !File.Exists(path))
            {
                why = "Save this drawing first — a project's register lists files, and this one has never been saved.";
                return null;
            }
            return path;
        }

        /// <summary>The drawing leaves the project with its sheets; the file stays on disk
        /// and its project stamp is cleared.</summary>
        public static string RemoveDrawing(Project p, ProjectDrawing d)
        {
            if (p == null || d == null) return "Nothing removed.";
            int gone = 0;
            foreach (var s in Db.GetSheets(p.Id))
                if (string.Equals(s.Path ?? "", d.Path ?? "", StringComparison.OrdinalIgnoreCase)) { Db.RemoveSheet(s.Id); gone++; }
            Db.RemoveProjectDrawing(p.Id, d.Path);
            string error = null;
            bool cleared = false;
            try { cleared = File.Exists(d.Path) && ProjectStamp.WriteFile(d.Path, "", out error); }
            catch (Exception ex) { error = ex.Message; }
            return d.FileName + " left " + p.Code
                   + (gone > 0 ? " with its " + gone + " sheet" + (gone == 1 ? "" : "s") : "")
                   + (cleared ? "" : " · its stamp stays (" + (error ?? "the file is not on disk") + ")") + ".";
        }

        /// <summary>Open the drawing (or bring it to the front) and go to the layout.</summary>
        public static string OpenOn(string path, string layout, out bool ok)
        {
            ok = false;
            string name = Path.GetFileName(path ?? "");
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return name + " is not at its path.";
            var dm = AcApp.DocumentManager;
            var doc = DrawingFactsReader.OpenDocFor(path);
            try
            {
                if (doc == null)
                {
                    bool held = false;
                    try { held = SafeDwg.HeldElsewhere(path); } catch { }
                    doc = dm.Open(path, held);
                }
                if (doc == null) return name + " did not open.";
                dm.MdiActiveDocument = doc;
            }
            catch (Exception ex) { return name + " could not be opened · " + ex.Message; }
            if (string.IsNullOrEmpty(layout)) { ok = true; return "opened " + name + "."; }
            var lm = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
            switch (LayoutSwitch.Decide(lm.CurrentLayout, layout, null))
            {
                case LayoutSwitch.Answer.AlreadyThere: ok = true; return name + " · already on " + layout + ".";
                case LayoutSwitch.Answer.NoName: ok = true; return "opened " + name + ".";
            }
            try
            {
                using (doc.LockDocument()) lm.CurrentLayout = layout;
                ok = true;
                return "opened " + name + " on " + layout + ".";
            }
            catch (Exception ex) { return "opened " + name + ", but " + layout + " could not be shown · " + ex.Message; }
        }

        /// <summary>Rename the sheet's layout to the tab the convention gives it;
        /// <paramref name="can"/> is false when the drawing cannot take it now.</summary>
        public static string RenameTab(ProjectSheet s, SheetSet.Ctx ctx, out bool can)
        {
            can = false;
            if (s == null) return "no sheet";
            string to = SheetSet.TabFor(s, ctx);
            if (string.IsNullOrWhiteSpace(to) || string.Equals(to, s.Layout, StringComparison.Ordinal)) { can = true; return "already " + s.Layout; }
            bool way;
            string words = DrawingFactsReader.WayFor(s.Path, out way);
            if (!way) return words;
            string how, error;
            if (!DrawingFactsReader.RenameLayout(s.Path, s.Layout, to, out how, out error)) return error ?? "the layout was not renamed";
            Db.RenameSheetLayout(s.Id, to);
            s.Layout = to;
            can = true;
            return how ?? ("renamed to " + to);
        }

        // ─── Numbers and letters ────────────────────────────────────────────

        /// <summary>The number a sheet prints under the convention, or its stored number without one.</summary>
        public static string NumberOf(ProjectSheet s, SheetSet.Ctx ctx)
        {
            if (s == null) return "";
            if (ctx != null)
            {
                string n = SheetSet.NumberFor(s, ctx);
                if (!string.IsNullOrEmpty(n)) return n;
            }
            return s.Number ?? "";
        }

        /// <summary>Every letter the set has spent: its issues and the burnt ones.</summary>
        public static List<string> UsedLetters(string projectId)
        {
            var used = new List<string>();
            foreach (var r in Db.GetRevisions(projectId))
            {
                string l = (r.Rev ?? "").Trim().ToUpperInvariant();
                if (l.Length > 0 && !used.Contains(l)) used.Add(l);
            }
            foreach (string l in Db.BurntRevLetters(projectId))
                if (!used.Contains(l)) used.Add(l);
            used.Sort((a, b) => SheetRevs.Value(a).CompareTo(SheetRevs.Value(b)));
            return used;
        }

        /// <summary>The set's next letter: past every spent letter and every letter
        /// the picked sheets already carry.</summary>
        public static string NextSetLetter(string projectId, List<ProjectSheet> picked)
        {
            int top = SheetRevs.Value(Db.NextRev(projectId)) - 1;
            foreach (var s in picked ?? new List<ProjectSheet>())
                if (s != null && SheetRevs.IsLetter(s.Rev)) top = Math.Max(top, SheetRevs.Value(s.Rev));
            return SheetRevs.Letters(top + 1);
        }

        /// <summary>Why the letter cannot go out on these sheets; null when it can.</summary>
        public static string LetterRefusal(string projectId, string letter, List<ProjectSheet> picked)
        {
            string l = (letter ?? "").Trim().ToUpperInvariant();
            if (l.Length == 0) return "Type the letter this issue goes out at.";
            if (!SheetRevs.IsLetter(l)) return l + " is not a revision letter (A, B … Z, AA …).";
            if (UsedLetters(projectId).Contains(l)) return "Rev " + l + " has gone out before (or was withdrawn) · a letter is never used twice.";
            foreach (var s in picked ?? new List<ProjectSheet>())
                if (s != null && SheetRevs.IsLetter(s.Rev) && SheetRevs.Value(s.Rev) >= SheetRevs.Value(l))
                    return (s.Layout ?? s.FileName) + " already carries Rev " + s.Rev.Trim().ToUpperInvariant()
                           + " · the letter must come after it.";
            return null;
        }

        // ─── The issue ──────────────────────────────────────────────────────

        /// <summary>One sheet going out: the letter it prints now and the one it goes out at.</summary>
        public sealed class Going
        {
            public ProjectSheet Sheet;
            public string Kind = "";
            public bool Up;
            public string Letter = "";
            public string Code = "";
            public string FromPrint = "";
            public string ToPrint = "";
            public string Why = "";
        }

        /// <summary>Everything the Issue window reads about an issue before it goes.</summary>
        public sealed class IssueCheck
        {
            public Project P;
            public List<ProjectSheet> Picked = new List<ProjectSheet>();
            public bool Partial;
            public int SetCount;
            public Func<List<BlockDef>> BlocksF;
            public Func<List<Category>> CatsF;
            public Func<List<CountRow>> CountsF;
            /// <summary>Each sheet at its own letter, rather than the set at one.</summary>
            public bool Own;
            public bool Registered;
            public List<string> Blockers = new List<string>();
            public List<string> SaveFirst = new List<string>();
            public List<IssueGate.LastSave> Elsewhere = new List<IssueGate.LastSave>();
            public HashSet<string> ShownWork = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Blanks = new List<string>();
            public List<Problem> Numbers = new List<Problem>();
            public bool NumbersStop { get { return Numbers != null && Numbers.Any(r => r != null && r.BlocksIssue); } }
            public string TagLine;
            public TagAudit.Report TagReport;
            public List<CountRow> Counts;
            public string CountsBad;
            public Dictionary<string, string> Stamps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public SheetRevs.Ctx Letters;
            public List<ProjectSheet> Set = new List<ProjectSheet>();
            public Dictionary<string, SheetSet.SinceLine> Since = new Dictionary<string, SheetSet.SinceLine>(StringComparer.Ordinal);
            public List<Going> Going = new List<Going>();
            public string ClientRef = "";
            /// <summary>Whether a drawing has unsaved changes here; asked at the commit.</summary>
            public Func<string, bool> Dirty;
            // Set by the commit.
            public string RevisionId;
            public string IssueName;
            public Core.IssueName.Facts Facts;

            public bool Ready
            {
                get { return (!Registered || Blockers.Count == 0) && Blanks.Count == 0 && !NumbersStop && CountsBad == null; }
            }
        }

        /// <summary>Read the drawings, the numbers, the tags and the counts of the picked sheets.</summary>
        public static IssueCheck CheckIssue(Project p, List<ProjectSheet> picked, bool partial, int setCount,
            Func<List<BlockDef>> blocksF, Func<List<Category>> catsF, Func<List<CountRow>> countsF)
        {
            var c = new IssueCheck
            {
                P = p, Picked = picked ?? new List<ProjectSheet>(), Partial = partial, SetCount = setCount,
                BlocksF = blocksF, CatsF = catsF, CountsF = countsF, Own = SheetRevs.OwnLetters(),
            };
            c.Set = Db.GetSheets(p.Id);
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in c.Picked) if (!string.IsNullOrEmpty(s.Path)) paths.Add(s.Path);

            // The drawings: registered, on disk, free, saved.
            var dwgs = Db.GetProjectDrawings(p.Id);
            c.Registered = dwgs.Count > 0;
            foreach (string path in paths)
            {
                try
                {
                    string stamp = File.Exists(path) ? ProjectStamp.ReadFile(path) : null;
                    if (stamp != null) c.Stamps[path] = stamp;
                }
                catch (Exception ex) { Fault.Note("SheetOps.CheckIssue — the stamp of " + Path.GetFileName(path), ex); }
            }
            var gate = IssueGate.Now(p.Id, paths, c.ShownWork);
            c.Blockers = gate.Blockers;
            c.SaveFirst = gate.SaveFirst;
            c.Elsewhere = gate.Elsewhere;

            // The numbers.
            SheetSet.Ctx ctx = null;
            try { ctx = SheetSet.CtxFor(p, c.Set, dwgs); } catch (Exception ex) { Fault.Note("SheetOps.CheckIssue — the convention", ex); }
            foreach (var s in c.Picked)
                if (NumberOf(s, ctx).Trim().Length == 0) c.Blanks.Add((s.FileName + " · " + (s.Layout ?? "")).Trim(' ', '·'));
            c.Numbers = SheetNumberHealth.ForIssue(c.Set, ctx, SheetSet.NumberCellChars(), c.Picked);

            // The letters and what changed since each sheet last went out.
            c.Letters = SheetRevs.Load(p.Id);
            foreach (var s in c.Set)
            {
                if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                DateTime? saved = null;
                try { if (File.Exists(s.Path)) saved = File.GetLastWriteTime(s.Path); } catch { }
                c.Since[s.Id] = SheetSet.Since(s, saved);
            }

            // The tags of the drawings going out.
            try
            {
                var rows = new List<DrawingStyleRow>();
                foreach (string path in paths) rows.AddRange(Db.GetDrawingStyles(path));
                var rep = TagAudit.Build(rows, p, blocksF != null ? blocksF() : new List<BlockDef>(),
                                         catsF != null ? catsF() : new List<Category>());
                c.TagReport = rep;
                int odd = rep.Missed + rep.SusMismatch + rep.SusAmbiguous;
                c.TagLine = odd == 0 ? null
                    : (rep.Missed > 0 ? rep.Missed + " item" + (rep.Missed == 1 ? "" : "s") + " without a tag" : "")
                      + (rep.Missed > 0 && rep.SusMismatch + rep.SusAmbiguous > 0 ? " · " : "")
                      + (rep.SusMismatch + rep.SusAmbiguous > 0 ? (rep.SusMismatch + rep.SusAmbiguous) + " tag" + (rep.SusMismatch + rep.SusAmbiguous == 1 ? "" : "s") + " pointing at another item" : "");
            }
            catch (Exception ex) { Fault.Note("SheetOps.CheckIssue — the tags", ex); c.TagLine = null; c.TagReport = null; }

            // The counts the issue's schedules print.
            try { c.Counts = countsF != null ? countsF() : new List<CountRow>(); }
            catch (Exception ex) { c.Counts = null; c.CountsBad = ex.Message; }
            return c;
        }

        /// <summary>Plan each picked sheet at its own next letter: a changed or new sheet
        /// (or one going out for another purpose) goes up, the rest are reissued.</summary>
        public static void PlanOwn(IssueCheck c, string purpose)
        {
            c.Going = new List<Going>();
            if (c.Letters == null) c.Letters = SheetRevs.Load(c.P.Id);
            foreach (var s in c.Picked)
            {
                SheetSet.SinceLine since;
                c.Since.TryGetValue(s.Id ?? "", out since);
                bool changed = since != null && since.Changed;
                string kind = SheetRevs.KindFor(s, changed, purpose, c.Letters.LastPurpose(s));
                var g = new Going { Sheet = s, Kind = kind, Up = SheetRevs.GoesUp(kind), Why = since != null ? since.Why ?? "" : "" };
                g.FromPrint = c.Letters.PrintNow(s);
                if (g.Up)
                {
                    // A letter chosen for the sheet beforehand wins over the counted one.
                    string kept = NextLetters.Choice(s.Id, s.Rev ?? "");
                    g.Letter = kept.Length > 0 ? kept : c.Letters.Next(s);
                    g.Code = c.Letters.CodeNow;
                    g.ToPrint = SheetRevs.Print(g.Letter, g.Code, c.Letters.Style);
                }
                else
                {
                    g.Letter = (s.Rev ?? "").Trim().ToUpperInvariant();
                    g.Code = SheetRevs.CodeOf(s, c.Letters.History(s));
                    g.ToPrint = g.FromPrint;
                }
                c.Going.Add(g);
            }
        }

        /// <summary>The set revision's plan: every picked sheet goes up to the one letter.</summary>
        public static List<Going> PlanSet(IssueCheck c, string letter)
        {
            string l = (letter ?? "").Trim().ToUpperInvariant();
            var plan = new List<Going>();
            foreach (var s in c.Picked)
                plan.Add(new Going
                {
                    Sheet = s, Kind = SheetRevs.Set, Up = true, Letter = l,
                    FromPrint = (s.Rev ?? "").Trim(), ToPrint = l,
                });
            return plan;
        }

        /// <summary>The sheets of an issue as the Issue Record lists them: number,
        /// title and the letter each goes out at, then the rest of the set.</summary>
        public static string RecordSheets(List<Going> plan, List<ProjectSheet> set, SheetRevs.Ctx letters, SheetSet.Ctx ctx)
        {
            var sb = new System.Text.StringBuilder();
            var going = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in plan ?? new List<Going>())
            {
                if (g.Sheet == null) continue;
                going.Add(g.Sheet.Id ?? "");
                string title = ctx != null ? SheetSet.TitleFor(g.Sheet, ctx) : (g.Sheet.Title ?? "");
                sb.AppendLine(NumberOf(g.Sheet, ctx) + "  " + title + "  · " + g.ToPrint
                              + (g.Up ? (g.FromPrint.Length == 0 ? " (new)" : " (was " + g.FromPrint + ")") : " (reissued)"));
            }
            var rest = (set ?? new List<ProjectSheet>()).Where(s => s != null && !going.Contains(s.Id ?? "")).ToList();
            if (rest.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Not in this issue:");
                foreach (var s in rest)
                {
                    string now = letters != null ? letters.PrintNow(s) : (s.Rev ?? "");
                    sb.AppendLine(NumberOf(s, ctx) + "  " + (ctx != null ? SheetSet.TitleFor(s, ctx) : s.Title ?? "")
                                  + "  · " + (now.Length == 0 ? "not issued" : now));
                }
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>Record the issue: the revision, each sheet's letter and the issue's
        /// own list of sheets. <paramref name="ok"/> is false, with the reason, when it
        /// could not go.</summary>
        public static string CommitIssue(IssueCheck c, string letter, string purpose, string note, out bool ok)
        {
            ok = false;
            if (c == null || c.P == null || c.Picked.Count == 0) return "Nothing is picked.";
            if (c.Dirty != null)
            {
                var unsaved = c.Picked.Select(s => s.Path).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase)
                                      .Where(x => c.Dirty(x)).Select(x => Path.GetFileNameWithoutExtension(x)).ToList();
                if (unsaved.Count > 0) return "Save " + string.Join(", ", unsaved.ToArray()) + " first — an issue records saved drawings.";
            }
            if (!c.Ready) return "The checks stop it · put them right, then Check Again.";
            List<Going> plan;
            string rev;
            string kind;
            if (c.Own)
            {
                if (c.Going == null || c.Going.Count == 0) PlanOwn(c, purpose);
                plan = c.Going;
                var up = plan.Where(g => g.Letter.Length > 0).ToList();
                if (up.Count == 0) return "No sheet has a letter to go out at.";
                rev = up.OrderByDescending(g => SheetRevs.Value(g.Letter)).First().Letter;
                kind = SheetRevs.Own;
            }
            else
            {
                string refusal = LetterRefusal(c.P.Id, letter, c.Picked);
                if (refusal != null) return refusal;
                plan = PlanSet(c, letter);
                rev = letter.Trim().ToUpperInvariant();
                kind = c.Partial ? "partial" : "full";
            }
            Core.IssueName.Rules rules;
            try { rules = Core.IssueName.Current(); } catch { rules = new Core.IssueName.Rules(); }
            c.Facts = Core.IssueName.Plan(c.P.Id, purpose, rules, c.Own ? null : rev);
            c.IssueName = c.Facts.Name;
            string desc = c.Own
                ? IssueWrites.RecordWhyOwn(c.IssueName, purpose, c.Picked.Count, c.SetCount, note)
                : IssueWrites.RecordWhy(rev, purpose, c.Picked.Count, c.Partial, note);
            string id = Db.AddRevision(c.P.Id, rev, "", desc, Environment.UserName, kind, purpose,
                                       c.Facts.Number, c.IssueName ?? "");
            if (id == null) return "The issue could not be recorded.";
            c.RevisionId = id;
            int stamped;
            if (c.Own)
                stamped = Db.IssueSheetsOwn(plan.Select(g => new Db.SheetLetter { Id = g.Sheet.Id, Letter = g.Letter, Code = g.Code }).ToList(), "Issued");
            else
                stamped = Db.IssueSheets(plan.Select(g => g.Sheet.Id).ToList(), rev, "Issued");
            SheetSet.Ctx ctx = null;
            try { ctx = SheetSet.CtxFor(c.P, c.Set, null); } catch { ctx = null; }
            var entries = plan.Select(g => new IssueSheetsRecord.Entry
            {
                Rev = g.Letter, Code = g.Code, Kind = g.Kind,
                PrevRev = g.Sheet.Rev ?? "", PrevCode = g.Sheet.RevStage ?? "",
                Id = g.Sheet.Id ?? "", Number = NumberOf(g.Sheet, ctx),
                Title = ctx != null ? SheetSet.TitleFor(g.Sheet, ctx) : g.Sheet.Title ?? "",
                Path = g.Sheet.Path ?? "", Layout = g.Sheet.Layout ?? "", Was = g.FromPrint,
            }).ToList();
            IssueSheetsRecord.Write(id, c.SetCount, entries);
            NextLetters.Spend(c.Picked);
            ok = true;
            return (c.Own ? c.IssueName : "Rev " + rev) + " issued · " + stamped + " sheet" + (stamped == 1 ? "" : "s") + ".";
        }

        /// <summary>The sheets an issue recorded itself, with the set's size then; null
        /// when the issue kept no record of its own.</summary>
        public static List<IssueSheetsRecord.Entry> ReadIssueSheets(string revisionId, out int setThen)
        {
            setThen = 0;
            if (string.IsNullOrEmpty(revisionId)) return null;
            return IssueSheetsRecord.Read(revisionId, out setThen);
        }

        /// <summary>Withdraw an issue: its letters are burnt and its sheets go back to
        /// what they showed before it.</summary>
        public static int Withdraw(Project p, ProjectRevision r)
        {
            if (p == null || r == null) return 0;
            if (r.IsOwn)
            {
                int setThen;
                var sent = (ReadIssueSheets(r.Id, out setThen) ?? new List<IssueSheetsRecord.Entry>())
                    .Select(e => new Db.SheetLetter { Id = e.Id, Letter = e.Rev ?? "", Code = e.Code ?? "" }).ToList();
                return Db.WithdrawOwnIssue(p.Id, r.Id, sent);
            }
            return Db.WithdrawRevision(p.Id, r.Id, r.Rev);
        }
    }
}
