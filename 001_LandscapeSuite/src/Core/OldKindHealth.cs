using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// "Drawn as Its Old Kind": a variant whose kind word changed (its Application) while it
    /// stood drawn where it could not follow — a closed drawing, or a kind the runs cannot be
    /// laid again as. One note per drawing and variant is kept in the project's meta until the
    /// drawing's runs are laid again as the new kind or kept as drawn; each drawing's notes fold
    /// into one Health row, as the Drawn With Old Properties rows do (TypePropsHealth).
    /// </summary>
    public static class OldKindHealth
    {
        public const string Producer = "oldkind";
        public const string KeyPrefix = "oldkind:";
        public const string RelayPrefix = "oldkind:relay:";
        public const string KeepPrefix = "oldkind:keep:";
        public const string RelayWord = "Lay Again";
        public const string KeepWord = "Keep As Drawn";
        public const string MetaKey = "ok1_oldkind";
        private const char IdSep = '\u0001';

        public sealed class Note
        {
            public string Path = "";
            public string ItemId = "";
            public string OldKey = "";
            public string NewKey = "";
            public string OldWord = "";
            public string Id { get { return Path + IdSep + ItemId + IdSep + NewKey; } }
        }

        private static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Runs stay runs: the open drawing's runs are laid again as the new kind.</summary>
        public static bool CanReLay(string oldWord, string want)
        {
            return !Same(oldWord, want) && HardKind.IsRunWord(oldWord) && HardKind.IsRunWord(want)
                && WhatIsIt.ReLaysInPlace(oldWord, want);
        }

        /// <summary>What is drawn cannot follow the new kind in place, so Health names it.</summary>
        public static bool NeedsNote(string oldWord, string want)
        {
            return !Same(oldWord, want) && !WhatIsIt.ReLaysInPlace(oldWord, want);
        }

        /// <summary>How the drawn things are brought to the new kind by hand.</summary>
        public static string ByHandTip(string oldWord, string want)
        {
            return "To draw it as " + WhatIsIt.A(want) + ", erase what is drawn as " + WhatIsIt.A(oldWord)
                + " and place it again from its card; Keep As Drawn leaves it as it is.";
        }

        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        public static List<Note> Parse(string text)
        {
            var notes = new List<Note>();
            if (string.IsNullOrEmpty(text)) return notes;
            foreach (string line in text.Split('\n'))
            {
                string[] p = line.TrimEnd('\r').Split('\t');
                // Lines of fewer than five fields, or with no path or item, are dropped.
                if (p.Length < 5 || p[0].Length == 0 || p[1].Length == 0) continue;
                notes.Add(new Note { Path = p[0], ItemId = p[1], OldKey = p[2], NewKey = p[3], OldWord = p[4] });
            }
            return notes;
        }

        public static string Text(IEnumerable<Note> notes)
        {
            var sb = new StringBuilder();
            foreach (Note n in notes ?? new List<Note>())
            {
                if (n == null) continue;
                sb.Append(Clean(n.Path)).Append('\t').Append(Clean(n.ItemId)).Append('\t').Append(Clean(n.OldKey)).Append('\t')
                  .Append(Clean(n.NewKey)).Append('\t').Append(Clean(n.OldWord)).Append('\n');
            }
            return sb.ToString();
        }

        public static List<Note> Read()
        {
            try
            {
                string projectId = Db.CurrentProjectId() ?? "";
                return projectId.Length == 0 ? new List<Note>() : Parse(Db.ProjectMeta(projectId, MetaKey));
            }
            catch (Exception ex)
            {
                Fault.Note("OldKindHealth — the notes were not read; no Drawn as Its Old Kind row shows", ex);
                return new List<Note>();
            }
        }

        public static void Write(IEnumerable<Note> notes)
        {
            string projectId = Db.CurrentProjectId() ?? "";
            if (projectId.Length == 0) return;
            Db.SetProjectMeta(projectId, MetaKey, Text(notes));
        }

        /// <summary>One note per drawing for the renamed variant; an older note for the same
        /// drawing and item is replaced, and one that was keyed by the old key follows to the new.</summary>
        public static List<Note> Add(IList<Note> had, IEnumerable<string> paths, string itemId, string oldKey, string newKey, string oldWord)
        {
            List<Note> notes = (had ?? new List<Note>()).Where(n => n != null).ToList();
            foreach (string raw in paths ?? new string[0])
            {
                if (string.IsNullOrEmpty(raw)) continue;
                string p = DrawingPath.Key(raw) ?? raw;
                // A drawing still noted from an earlier change keeps the first old word: that is
                // what is drawn there.
                Note before = notes.FirstOrDefault(x => Same(x.Path, p) && x.ItemId == itemId && x.NewKey == oldKey);
                notes.RemoveAll(x => Same(x.Path, p) && x.ItemId == itemId && (x.NewKey == oldKey || x.NewKey == newKey));
                notes.Add(new Note
                {
                    Path = p, ItemId = itemId ?? "", NewKey = newKey ?? "",
                    OldKey = before != null ? before.OldKey : oldKey ?? "",
                    OldWord = before != null ? before.OldWord : oldWord ?? "",
                });
            }
            return notes;
        }

        public static bool SplitDoor(string door, out string path, out string itemId, out string variantKey, out bool keep)
        {
            path = itemId = variantKey = null;
            keep = false;
            if (string.IsNullOrEmpty(door)) return false;
            string rest;
            if (door.StartsWith(RelayPrefix, StringComparison.Ordinal)) rest = door.Substring(RelayPrefix.Length);
            else if (door.StartsWith(KeepPrefix, StringComparison.Ordinal)) { rest = door.Substring(KeepPrefix.Length); keep = true; }
            else return false;
            string[] parts = rest.Split(IdSep);
            if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0) return false;
            path = parts[0]; itemId = parts[1]; variantKey = parts[2];
            return true;
        }

        public static void Clear(string pathKey, string itemId, string variantKey)
        {
            List<Note> notes = Read();
            if (notes.RemoveAll(x => Same(x.Path, pathKey) && x.ItemId == itemId && x.NewKey == (variantKey ?? "")) > 0)
                Write(notes);
        }

        /// <summary>The drawing's Health row: one for all its notes.</summary>
        public static List<Problem> Rows(IEnumerable<Note> notes, string pathKey, string drawing)
        {
            var problems = new List<Problem>();
            if (notes == null || string.IsNullOrEmpty(pathKey)) return problems;
            List<Note> mine = notes.Where(n => n != null && Same(n.Path, pathKey)).ToList();
            if (mine.Count == 0) return problems;
            List<ProblemLine> lines = mine.Select(n =>
            {
                string now = HardKind.KeyWord(n.NewKey);
                bool relay = CanReLay(n.OldWord, now);
                return new ProblemLine
                {
                    Text = KeyWords(n.NewKey) + " is drawn as " + WhatIsIt.A(n.OldWord) + ", and is " + WhatIsIt.A(now) + " now",
                    Detail = "Its Application changed from " + n.OldWord + " to " + now + " while it stood drawn here",
                    Word = relay ? RelayWord : KeepWord,
                    Door = (relay ? RelayPrefix : KeepPrefix) + n.Id,
                    Tip = relay ? "Its runs in this drawing laid again as " + WhatIsIt.A(now) + ", one Ctrl+Z." : ByHandTip(n.OldWord, now),
                    Word2 = relay ? KeepWord : null,
                    Door2 = relay ? KeepPrefix + n.Id : null,
                    Tip2 = relay ? "Leave it drawn as it is; this row goes for it in this drawing." : null,
                };
            }).ToList();
            ProblemLine first = lines[0];
            var problem = new Problem
            {
                Producer = Producer,
                Family = "setup",
                Key = KeyPrefix + pathKey,
                Sev = Severity.Decide,
                Rank = 57,
                Icon = "◐",
                Subject = lines.Count == 1 ? "Drawn as Its Old Kind: " + KeyWords(mine[0].NewKey)
                                           : "Drawn as Its Old Kind: " + lines.Count + " variants",
                What = string.IsNullOrEmpty(drawing) ? "this drawing" : drawing,
                Fix = first.Word, FixWord = first.Word, FixDoor = first.Door,
                Fix2Word = first.Word2, Fix2Door = first.Door2, Fix2Tip = first.Tip2,
                Locates = Locates.Nowhere,
                Tip = first.Tip,
                Lines = lines
            };
            problem.Text = string.Join("; ", lines.Select(l => l.Text).ToArray()) + ".";
            problems.Add(problem);
            return problems;
        }

        /// <summary>A variant key in the words a row shows: its parts, joined.</summary>
        private static string KeyWords(string variantKey)
        {
            string size, app, name, finish, colours;
            CountEngine.SplitVariantKey(variantKey ?? "", out size, out app, out name, out finish, out colours);
            string w = string.Join(" · ", new[] { name, size, finish }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray());
            return w.Length > 0 ? w : "A variant";
        }

        public static void Problems(ProblemList list, string drawing, string path)
        {
            if (list == null || !Db.IsReady || string.IsNullOrEmpty(path)) return;
            List<Note> notes = Read();
            if (notes.Count == 0) return;
            foreach (Problem p in Rows(notes, DrawingPath.Key(path), drawing))
            {
                p.Path = path;
                list.Add(p);
            }
        }
    }
}
