/*
 * Holds the estimator's ask-or-auto choice for each unattended fix and logs the changes those
 * fixes apply. Each rule's choice is stored as a database setting keyed by "autofix_" plus the
 * rule key. Asks reads that setting and falls back to the rule's DefaultAsk when nothing usable is
 * stored. Record and RecordMany write log rows in the unsaved state, and MarkSaved and
 * MarkDiscarded later move a path's unsaved rows on, so they belong after that drawing's records.
 * The database calls note failures through Fault and return quietly.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The estimator's ask-or-auto choice for each of the suite's unattended fixes, and the log of
    // the changes those fixes made, kept in the library's database.
    public static class AutoFix
    {
        // Rule keys.
        public const string Drift = "drift";
        public const string Follow = "follow";
        public const string Retotal = "retotal";
        public const string Replaced = "replaced";
        public const string Text = "text";
        public const string Codes = "codes";
        public const string Qty = "qty";
        public const string Coords = "coords";
        public const string SetOut = "setout";
        public const string LayerStd = "layerstd";
        public const string Layer0 = "layer0";
        public const string SymbolLook = "symlook";
        public const string BlockTidy = "blocktidy";
        public const string BlockEdit = "blockedit";
        public const string SizeFollow = "sizefollow";
        public const string UcsWrite = "ucswrite";
        public const string TbFollow = "tbfollow";
        public const string Tables = "tables";

        /// <summary>
        /// The stored setting name is this prefix plus the rule key, so Drift is kept under
        /// "autofix_drift".
        /// </summary>
        private const string SettingPrefix = "autofix_";

        // The state of a logged change against its drawing's save.
        public const string Unsaved = "unsaved";
        public const string Saved = "saved";
        public const string Discarded = "discarded";

        /// <summary>
        /// A rule whose DefaultAsk is left false applies automatically until "ask" is stored for
        /// it. ResetAll walks the rules in this order.
        /// </summary>
        public static readonly Rule[] Rules =
        {
            new Rule { Key = Drift, Name = "Tag follows its plant", What = "Move a plant, its tag comes along.", When = "as you work" },
            new Rule { Key = Follow, Name = "Group line follows its plants", What = "Move a grouped plant, the line follows.", When = "as you work" },
            new Rule { Key = Retotal, Name = "Group re-totals", What = "Delete a grouped plant, ×3 becomes ×2.", When = "as you work" },
            new Rule { Key = Replaced, Name = "Tag follows a replaced plant", What = "Replace a plant, its tag stays with it.", When = "on Replace" },
            new Rule { Key = Text, Name = "Tag text", What = "A tag printing the wrong code or count is rewritten.", When = "as you work" },
            new Rule { Key = Codes, Name = "Codes on open", What = "Old codes take the project's code.", When = "on open" },
            new Rule { Key = Qty, Name = "Quantities on open", What = "Hatch m² re-measured if the unit changed.", When = "on open" },
            new Rule { Key = Coords, Name = "Coordinate Tags Follow Their Points", What = "A point moves, its tag's numbers and arrow follow.", When = "as you work", DefaultAsk = true },
            new Rule { Key = SetOut, Name = "Setting-Out Points Follow", What = "An area moves, its junction points and markers follow.", When = "as you work", DefaultAsk = true },
            new Rule { Key = LayerStd, Name = "Bring This Drawing to Standard", What = "Layers, words and marks follow the project's standard.", When = "as you work", DefaultAsk = true },
            new Rule { Key = Layer0, Name = "Things Leave Layer 0", What = "The suite's things on layer 0 go to their layer.", When = "as you work", DefaultAsk = true },
            new Rule { Key = SymbolLook, Name = "Placed Blocks Follow Their Symbol", What = "A symbol changed: the placed ones update.", When = "as you work", DefaultAsk = true },
            new Rule { Key = BlockTidy, Name = "Block Names Tidied", What = "Copies of one item's block merge into one readable block.", When = "as you work", DefaultAsk = true },
            new Rule { Key = BlockEdit, Name = "Edited Blocks Put Back", What = "An edited block takes the project's symbol again.", When = "as you work", DefaultAsk = true },
            new Rule { Key = SizeFollow, Name = "Pieces Follow Their Size", What = "A size changed: the pieces drawn at it follow.", When = "on open", DefaultAsk = true },
            new Rule { Key = UcsWrite, Name = "Named UCSs Written Into Drawings", What = "The project's UCSs go into each drawing that opens.", When = "on open" },
            new Rule { Key = TbFollow, Name = "Sheets Follow Their Title Block", What = "The title block saved: each sheet takes it as it opens.", When = "on open", DefaultAsk = true },
            new Rule { Key = Tables, Name = "Tables Follow the Schedule", What = "A placed table is updated when the count settles.", When = "as you work", DefaultAsk = true },
        };

        /// <summary>
        /// A linear, case-sensitive match on Key. An unknown or null key gives null.
        /// </summary>
        public static Rule RuleOf(string key)
        {
            foreach (var r in Rules)
                if (r.Key == key) return r;
            return null;
        }

        // Whether the fix asks first: the stored choice, else the rule's default.
        public static bool Asks(string key)
        {
            // An empty or null key never asks.
            if (string.IsNullOrEmpty(key)) return false;
            string stored;
            // A failed read counts as no stored choice, so the rule's default decides.
            try { stored = Db.GetSetting(SettingPrefix + key); }
            catch { stored = null; }
            return AsksBy(stored, RuleOf(key));
        }

        public static bool AsksBy(string stored, Rule rule)
        {
            // Only the exact words "ask" and "auto" override. Any other text, or none, falls to
            // DefaultAsk, and an unknown rule gives false. So a stored "Ask" gives true for Coords
            // but false for Drift.
            if (stored == "ask") return true;
            if (stored == "auto") return false;
            return rule != null && rule.DefaultAsk;
        }

        public static void SetAsks(string key, bool ask)
        {
            // An unknown key writes nothing, so no setting ever exists for a rule that is not
            // listed.
            if (RuleOf(key) == null) return;
            try { Db.SetSetting(SettingPrefix + key, ask ? "ask" : "auto"); }
            catch (Exception e) { Fault.Note("AutoFix.SetAsks — " + key, e); }
        }

        public static void ResetAll()
        {
            // Each default is written out as "ask" or "auto" rather than cleared, so later reads
            // find a stored word for every rule.
            foreach (var r in Rules)
                SetAsks(r.Key, r.DefaultAsk);
        }

        // Logs one applied change, unsaved until its drawing is saved or discarded.
        public static void Record(string rule, string path, string what, IEnumerable<string> handles = null)
        {
            try
            {
                // A change with no rule or no drawing path is dropped without a note. MarkSaved
                // and MarkDiscarded later find rows by this path.
                if (string.IsNullOrEmpty(rule) || string.IsNullOrEmpty(path)) return;
                // The id is a fresh GUID in its 32-digit form without hyphens, and the time is the
                // local clock.
                Db.HealedAdd(Guid.NewGuid().ToString("N"), DateTime.Now, Who(), path, rule, what ?? "", JoinHandles(handles), Unsaved);
            }
            catch (Exception e)
            {
                Fault.Note("AutoFix.Record — " + rule, e);
            }
        }

        // Logs many changes in one write; returns how many were logged.
        public static int RecordMany(IEnumerable<Act> acts)
        {
            if (acts == null) return 0;
            try
            {
                string who = Who();
                var rows = new List<Db.HealedRow>();
                // One time and one name serve every row of the batch.
                DateTime at = DateTime.Now;
                foreach (var a in acts)
                {
                    // Null acts, and acts missing a rule or path, are skipped, so the count
                    // returned can be smaller than the count passed. For example, three acts with
                    // one lacking a path return 2.
                    if (a == null || string.IsNullOrEmpty(a.Rule) || string.IsNullOrEmpty(a.Path)) continue;
                    rows.Add(new Db.HealedRow
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        At = at,
                        Who = who,
                        Path = a.Path,
                        Rule = a.Rule,
                        What = a.What ?? "",
                        Handles = JoinHandles(a.Handles),
                        State = Unsaved
                    });
                }
                // With nothing that qualifies, no database write is made.
                if (rows.Count == 0) return 0;
                Db.HealedAddMany(rows);
                return rows.Count;
            }
            catch (Exception e)
            {
                Fault.Note("AutoFix.RecordMany", e);
                // Any failure reports none logged.
                return 0;
            }
        }

        // The estimator's full name, else the OS login name.
        private static string Who()
        {
            string who = null;
            // A FullName that throws is treated the same as an empty one.
            try { who = People.FullName; }
            catch { }
            if (string.IsNullOrEmpty(who))
            {
                // "?" is used only when reading the login name itself throws.
                try { who = Environment.UserName; }
                catch { who = "?"; }
            }
            return who;
        }

        private static string JoinHandles(IEnumerable<string> handles)
        {
            var list = new List<string>();
            if (handles != null)
                foreach (var h in handles)
                    if (!string.IsNullOrEmpty(h)) list.Add(h);
            // Null and empty handles are dropped and the rest joined by single spaces. {"1A", "",
            // "2F"} gives "1A 2F", and no handles gives "".
            return string.Join(" ", list.ToArray());
        }

        public static void MarkSaved(string path)
        {
            try
            {
                // Passes this path with the unsaved and saved states. An empty path makes no call.
                if (!string.IsNullOrEmpty(path)) Db.HealedSetState(path, Unsaved, Saved);
            }
            catch (Exception e) { Fault.Note("AutoFix.MarkSaved", e); }
        }

        public static void MarkDiscarded(string path)
        {
            try
            {
                // The same as MarkSaved, but the rows go to the discarded state instead.
                if (!string.IsNullOrEmpty(path)) Db.HealedSetState(path, Unsaved, Discarded);
            }
            catch (Exception e) { Fault.Note("AutoFix.MarkDiscarded", e); }
        }

        // The changes logged since a time; entries older than 30 days are pruned first.
        public static List<Healed> Read(DateTime since)
        {
            try
            {
                // The prune runs before every read, cutting at 30 days by the local clock whatever
                // since is given.
                Db.HealedPrune(DateTime.Now.AddDays(-30));
                return Db.HealedRead(since);
            }
            catch (Exception e)
            {
                Fault.Note("AutoFix.Read", e);
                // A failed read yields an empty list rather than null, so callers can iterate
                // without checking.
                return new List<Healed>();
            }
        }

        /// <summary>
        /// Key is the setting suffix and RuleOf's match. Name, What and When are display text.
        /// DefaultAsk decides when no choice is stored.
        /// </summary>
        public sealed class Rule
        {
            public string Key;
            public string Name;
            public string What;
            public string When;
            public bool DefaultAsk;
        }

        /// <summary>
        /// One logged change as read back. Handles holds the space-joined handles, and State holds
        /// the state word the row was written or moved to.
        /// </summary>
        public sealed class Healed
        {
            public string Id;
            public string Who;
            public string Path;
            public string Rule;
            public string What;
            public string Handles;
            public string State;
            public DateTime At;
        }

        /// <summary>
        /// One change passed to RecordMany. Rule and Path must be non-empty for it to be logged,
        /// while What and Handles may be null.
        /// </summary>
        public sealed class Act
        {
            public string Rule;
            public string Path;
            public string What;
            public IEnumerable<string> Handles;
        }
    }
}
