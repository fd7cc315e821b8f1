using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static partial class SheetRevs
    {
        /// <summary>The convention and the project's own revisions, read off one project.</summary>
        public static Ctx Load(string projectId)
        {
            var ctx = new Ctx { ProjectId = projectId ?? "" };
            try { ctx.Revs = Db.GetRevisions(projectId); }
            catch (Exception x) { Fault.Note("SheetRevs.Load — the issues", x); }
            try
            {
                var nm = SheetSet.LoadNaming();
                // A convention with no style set falls back to stage+letter, the same as the
                // field's default.
                ctx.Style = nm.RevStyle ?? "stage+letter";
                ctx.Mode = ModeOf(nm);
                foreach (var kv in nm.StageCodes) ctx.StageCodes[kv.Key] = kv.Value ?? "";
            }
            catch (Exception x) { Fault.Note("SheetRevs.Load — the convention", x); }
            // Failures in loading are noted or swallowed one part at a time, so each part that
            // fails leaves its default and the rest still load.
            try { ctx.CodeNow = ctx.CodeOfStage(Db.CurrentStage(projectId)); } catch { ctx.CodeNow = ""; }
            try { ctx.BurntJob = Db.BurntRevLetters(projectId); } catch { ctx.BurntJob = new List<string>(); }
            ctx.RecordOf = id => IssueSheetsRecord.Read(id);
            ctx.BurntOf = id => Db.BurntSheetLetters(id);
            return ctx;
        }

        /// <summary>The convention and the project's own revisions, read off one project.</summary>
        public sealed class Ctx
        {
            public string ProjectId = "";
            public List<ProjectRevision> Revs = new List<ProjectRevision>();
            public string Style = "stage+letter";
            public string Mode = Own;
            public string CodeNow = "";
            public Dictionary<string, string> StageCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> BurntJob = new List<string>();
            readonly Dictionary<string, List<IssueSheetsRecord.Entry>> _rec = new Dictionary<string, List<IssueSheetsRecord.Entry>>(StringComparer.Ordinal);
            public Func<string, List<IssueSheetsRecord.Entry>> RecordOf;
            public Func<string, List<string[]>> BurntOf;

            /// <summary>Whether each sheet carries its own letter.</summary>
            public bool OwnLetters { get { return Mode == Own; } }

            /// <summary>The code a stage rides one job under. Blank if there is none.</summary>
            public string CodeOfStage(string stage) { string c; return !string.IsNullOrEmpty(stage) && StageCodes.TryGetValue(stage, out c) ? (c ?? "") : ""; }

            List<IssueSheetsRecord.Entry> Rec(string id)
            {
                List<IssueSheetsRecord.Entry> rows;
                // Records, including a null one, are cached per revision id for this context's
                // life, so later changes to a record are not seen through the same context.
                if (_rec.TryGetValue(id ?? "", out rows)) return rows;
                rows = RecordOf != null ? RecordOf(id) : null;
                _rec[id ?? ""] = rows;
                return rows;
            }

            public List<Step> History(ProjectSheet s)
            {
                return SheetRevs.History(s, Revs, Rec, CodeOfStage);
            }

            public string Next(ProjectSheet s)
            {
                List<string[]> burnt = null;
                // A failure to read burnt letters just leaves them out of the count.
                try { burnt = BurntOf != null && s != null ? BurntOf(s.Id) : null; } catch { burnt = null; }
                return SheetRevs.Next(s, History(s), burnt, BurntJob, CodeNow, Style);
            }

            /// <summary>What a sheet is actually printing now — blank until it has ever left the desk.</summary>
            public string PrintNow(ProjectSheet s)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Rev)) return "";
                // Reading history is skipped when the sheet has its own stage, since CodeOf would
                // not look at it.
                var h = s.RevStage != null ? null : History(s);
                return SheetRevs.Print(s.Rev, CodeOf(s, h), Style);
            }

            /// <summary>What the next sheet issued will print.</summary>
            public string PrintNext(ProjectSheet s)
            {
                // The next letter always prints under the current stage's code, not under the
                // sheet's own stage.
                return SheetRevs.Print(Next(s), CodeNow, Style);
            }

            /// <summary>What was written the last time the sheet was issued.</summary>
            public string LastPurpose(ProjectSheet s)
            {
                var h = History(s);
                return h.Count > 0 && h[h.Count - 1].Rev != null ? (h[h.Count - 1].Rev.Purpose ?? "") : "";
            }

            /// <summary>A project's own record of one issue, read once.</summary>
            public List<IssueSheetsRecord.Entry> RecordOfIssue(string revisionId)
            {
                return Rec(revisionId);
            }
        }
    }
}
