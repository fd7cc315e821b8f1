/*
 * Keeps sheet serials per scope. Settle groups the sheets still in the set by scope key. The first
 * time a job is settled, it renumbers each scope's numbered sheets 1..n. It then reserves the
 * serials held by sheets taken out of the set and by issued sheets, and gives every other sheet
 * either its own serial, when that is free, or the next one past the high-water. SettleJob loads a
 * job, runs Settle and writes back what changed. Each Ask method previews a change on a copy of
 * the sheet; the matching Apply method changes the sheet itself and records issued renumbers in a
 * JSON history kept as a setting. Category answers, ghosts and hand-typed numbers share the same
 * stores and helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The numbers keep themselves.
    ///
    /// THE SET IS SCOPED. Sheet numbers run per scope, and a sheet taken out of
    /// the set keeps its number: it is never given to another sheet in its scope.
    /// A number that has gone out to the client is kept, and changing it is
    /// asked first and recorded in the sheet's history.
    /// </summary>
    public static partial class SheetSet
    {
        // -- the serial (1-based, like the order it stands for) ------------

        /// <summary>The next serial in a sheet's scope: one past the high-water
        /// of every sheet that holds one there.</summary>
        public static int NextSerial(IEnumerable<ProjectSheet> all, ProjectSheet s, SheetSet.Ctx ctx)
        {
            // HighWater's result plus one. If the highest serial held in the scope is 7, the next
            // serial is 8; gaps below the high-water are not reused here.
            return HighWater(all, s, ctx) + 1;
        }

        /// <summary>Settles the numbers of every scope. The first time a job is
        /// settled its numbered sheets are renumbered 001, 002… in order (an issued
        /// number that matched follows). After that, a sheet taken out of the set
        /// keeps its serial, an issued sheet keeps its serial, and every other
        /// sheet keeps a free serial or takes the next one past the high-water.</summary>
        public static SheetSet.Settled Settle(List<ProjectSheet> all, SheetSet.Ctx ctx)
        {
            // Null input gives an empty Settled rather than null, so callers can walk Changed and
            // IssuedFollowed without checking.
            SheetSet.Settled result = new SheetSet.Settled();
            if (all == null || ctx == null)
            {
                return result;
            }
            // The sequence scope is worked out once from the naming and passed to every ScopeKey
            // call, so all sheets are keyed against the same rule.
            string seq = SeqScope(ctx.Nm);
            // Only sheets still in the set are grouped. Sheets taken out take part further down,
            // and only as reserved serials.
            List<ProjectSheet> live = new List<ProjectSheet>();
            foreach (ProjectSheet sheet in all)
            {
                if (sheet != null && !IsOut(sheet))
                {
                    live.Add(sheet);
                }
            }
            Dictionary<string, List<ProjectSheet>> byScope = new Dictionary<string, List<ProjectSheet>>(StringComparer.Ordinal);
            // Scopes are kept in the order they are first seen, so both passes walk scopes in
            // sheet order rather than in dictionary order.
            List<string> scopes = new List<string>();
            foreach (ProjectSheet sheet in live)
            {
                string key = ScopeKey(sheet, seq, ctx);
                List<ProjectSheet> members;
                if (!byScope.TryGetValue(key, out members))
                {
                    members = new List<ProjectSheet>();
                    byScope[key] = members;
                    scopes.Add(key);
                }
                members.Add(sheet);
            }
            // The one-time conversion runs only while ctx.Serials is false. It renumbers each
            // scope's numbered sheets 1..n, whatever numbers they held before.
            if (!ctx.Serials)
            {
                foreach (string key in scopes)
                {
                    List<ProjectSheet> numbered = new List<ProjectSheet>();
                    foreach (ProjectSheet sheet in byScope[key])
                    {
                        // Sheets whose NumberOf is 0 or less are left out of the conversion; the
                        // second pass below gives them serials.
                        if (NumberOf(sheet) > 0)
                        {
                            numbered.Add(sheet);
                        }
                    }
                    // Sheets are ordered by their old number, then by Sort, then by layout name
                    // ignoring case. For old numbers 3 (Sort 2), 3 (Sort 1) and 10, the Sort 1
                    // sheet becomes 001, the other 3 becomes 002 and the 10 becomes 003.
                    numbered.Sort((x, y) =>
                    {
                        int order = NumberOf(x).CompareTo(NumberOf(y));
                        if (order != 0)
                        {
                            return order;
                        }
                        order = x.Sort.CompareTo(y.Sort);
                        if (order == 0)
                        {
                            return string.Compare(x.Layout, y.Layout, StringComparison.OrdinalIgnoreCase);
                        }
                        return order;
                    });
                    for (int i = 0; i < numbered.Count; i++)
                    {
                        ProjectSheet sheet = numbered[i];
                        string number = Pad3(i + 1);
                        // A sheet whose text already matches is left alone, so it does not show up
                        // in Changed.
                        if (!string.Equals(sheet.Number, number, StringComparison.Ordinal))
                        {
                            // The issued number follows only when it equals the working number.
                            // With issued "004", number "004" and new "002", both become "002" and
                            // the sheet is listed in IssuedFollowed. An issued number that already
                            // differed stays as it was.
                            if (IsIssued(sheet) && string.Equals(sheet.IssuedNumber ?? "", sheet.Number ?? "", StringComparison.Ordinal))
                            {
                                sheet.IssuedNumber = number;
                                result.IssuedFollowed.Add(sheet);
                            }
                            sheet.Number = number;
                            result.Changed.Add(sheet);
                        }
                    }
                }
                // Converted tells SettleJob to store the flag. Setting ctx.Serials means later
                // calls that use this ctx skip the conversion.
                result.Converted = true;
                ctx.Serials = true;
            }
            // Runs on the full list, including sheets taken out, before any reserved serials are
            // read.
            TidyCarried(all, ctx, result);

            // Serials held by sheets taken out of the set are never given again.
            Dictionary<string, HashSet<int>> outHeld = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            // For each scope, collects every serial that sheets taken out of the set still hold:
            // both the sheet's current serial and, if it was issued, the serial read from its
            // issued number. This way neither can be handed out again.
            foreach (ProjectSheet sheet in all)
            {
                if (sheet == null || !IsOut(sheet))
                {
                    continue;
                }
                string key = ScopeKey(sheet, seq, ctx);
                HashSet<int> held;
                if (!outHeld.TryGetValue(key, out held))
                {
                    held = new HashSet<int>();
                    outHeld[key] = held;
                }
                // A serial of 0 or less means the sheet has none, so nothing is reserved for it.
                if (SerialFor(sheet, ctx) > 0)
                {
                    held.Add(SerialFor(sheet, ctx));
                }
                if (IsIssued(sheet) && SerialOfText(sheet.IssuedNumber, sheet, ctx) > 0)
                {
                    held.Add(SerialOfText(sheet.IssuedNumber, sheet, ctx));
                }
            }

            foreach (string key in scopes)
            {
                List<ProjectSheet> members = byScope[key];
                HashSet<int> held;
                // Each scope starts from a fresh copy of its reserved serials, so what this scope
                // adds does not leak back into outHeld.
                HashSet<int> taken = outHeld.TryGetValue(key, out held) ? new HashSet<int>(held) : new HashSet<int>();
                // The high-water starts at the highest reserved serial, so new serials land above
                // the serials held by sheets taken out. If a taken-out sheet holds 5 and live
                // sheets reach 3, the next new serial is 6.
                int high = 0;
                foreach (int serial in taken)
                {
                    high = Math.Max(high, serial);
                }
                // Issued sheets with a serial keep it unconditionally. They claim it before any
                // open sheet, so an open sheet that shares the serial is the one that moves.
                foreach (ProjectSheet sheet in members)
                {
                    if (IsIssued(sheet) && SerialFor(sheet, ctx) > 0)
                    {
                        taken.Add(SerialFor(sheet, ctx));
                        high = Math.Max(high, SerialFor(sheet, ctx));
                    }
                }
                // Open means not issued, or issued but without a serial; these are the only sheets
                // this pass may renumber.
                List<ProjectSheet> open = new List<ProjectSheet>();
                foreach (ProjectSheet sheet in members)
                {
                    if (!IsIssued(sheet) || SerialFor(sheet, ctx) <= 0)
                    {
                        open.Add(sheet);
                    }
                }
                // The high-water is raised over the open sheets' own serials too, so a newly given
                // serial never equals one that an open sheet later in the list still holds.
                foreach (ProjectSheet sheet in open)
                {
                    high = Math.Max(high, SerialFor(sheet, ctx));
                }
                // Sheets without a serial sort last, as int.MaxValue, so those with lower serials
                // claim first. When two sheets share a serial, the one first by Sort, then by
                // layout, keeps it.
                open.Sort((x, y) =>
                {
                    int sx = SerialFor(x, ctx);
                    int sy = SerialFor(y, ctx);
                    if (sx <= 0)
                    {
                        sx = int.MaxValue;
                    }
                    if (sy <= 0)
                    {
                        sy = int.MaxValue;
                    }
                    int order = sx.CompareTo(sy);
                    if (order != 0)
                    {
                        return order;
                    }
                    order = x.Sort.CompareTo(y.Sort);
                    if (order == 0)
                    {
                        return string.Compare(x.Layout, y.Layout, StringComparison.OrdinalIgnoreCase);
                    }
                    return order;
                });
                foreach (ProjectSheet sheet in open)
                {
                    int serial = SerialFor(sheet, ctx);
                    // A sheet keeps its own serial when that serial is positive and unclaimed;
                    // otherwise it takes high + 1. With taken {1, 2, 5} and high 5, an open sheet
                    // holding 2 gets 6 and a sheet with none gets 7.
                    if (serial > 0 && !taken.Contains(serial))
                    {
                        taken.Add(serial);
                    }
                    else
                    {
                        high = high + 1;
                        serial = high;
                        taken.Add(serial);
                        sheet.Number = Pad3(serial);
                        // The check keeps a sheet from being listed twice when the conversion
                        // already added it to Changed.
                        if (!result.Changed.Contains(sheet))
                        {
                            result.Changed.Add(sheet);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Settles a job's sheets and writes back what changed; returns
        /// how many sheets changed.</summary>
        public static int SettleJob(Project p)
        {
            if (p == null)
            {
                return 0;
            }
            // Every sheet is loaded, including those taken out. Only the live sheets build the
            // context, while Settle gets the full list so it can see reserved serials.
            List<ProjectSheet> all = Db.GetSheetsAll(p.Id);
            List<ProjectSheet> live = new List<ProjectSheet>();
            foreach (ProjectSheet sheet in all)
            {
                if (!IsOut(sheet))
                {
                    live.Add(sheet);
                }
            }
            SheetSet.Ctx ctx = CtxFor(p, live, null);
            SheetSet.Settled settled = Settle(all, ctx);
            // Changed sheets are written whole. Sheets that also appear in IssuedFollowed get
            // their issued number written by a separate call below.
            foreach (ProjectSheet sheet in settled.Changed)
            {
                Db.UpdateSheet(sheet);
            }
            foreach (ProjectSheet sheet in settled.IssuedFollowed)
            {
                Db.SetIssuedNumber(sheet.Id, sheet.IssuedNumber);
            }
            // The conversion is kept on record under SerialsKey once the one-time renumbering has
            // run.
            if (settled.Converted)
            {
                Db.SetSetting(SerialsKey, "1");
            }
            // The count is Changed only. Every sheet in IssuedFollowed was also put in Changed by
            // Settle, so it is not counted twice.
            return settled.Changed.Count;
        }

        /// <summary>What giving a sheet another serial would do: refused when the
        /// number is held in its scope, asked when the sheet has been issued.</summary>
        public static SheetSet.NumberAsk AskNumberChange(ProjectSheet s, int serial, List<ProjectSheet> all, SheetSet.Ctx ctx)
        {
            // The sheet is never changed here. The result carries either a Refused reason, or
            // From/To with NeedsAsk set when the sheet was issued.
            SheetSet.NumberAsk ask = new SheetSet.NumberAsk();
            if (s == null || ctx == null)
            {
                ask.Refused = "No sheet.";
                return ask;
            }
            // Both ends are checked, 1 and 999999, though the message names only the lower bound.
            if (serial < 1 || serial > 999999)
            {
                ask.Refused = "A sheet number is 1 or more.";
                return ask;
            }
            if (serial == SerialFor(s, ctx))
            {
                ask.Refused = "That is its number already.";
                return ask;
            }
            string seq = SeqScope(ctx.Nm);
            string scope = ScopeKey(s, seq, ctx);
            if (all != null)
            {
                foreach (ProjectSheet other in all)
                {
                    // `all` is not filtered, so sheets taken out of the set in the same scope are
                    // checked too. Their current serial, or their issued serial, refuses the
                    // change.
                    if (other == null || other.Id == s.Id || ScopeKey(other, seq, ctx) != scope)
                    {
                        continue;
                    }
                    if (SerialFor(other, ctx) == serial || (IsIssued(other) && SerialOfText(other.IssuedNumber, other, ctx) == serial))
                    {
                        string shown = NumberFor(other, ctx);
                        // The sheet holding the serial is named by its printed number, or by its
                        // layout when NumberFor gives "".
                        ask.Refused = (shown.Length > 0 ? shown : other.Layout) + (IsOut(other) ? " (taken out of the set)" : "") + " has that number. A number is never given twice.";
                        return ask;
                    }
                }
            }
            ask.From = NumberFor(s, ctx);
            // From and To are worked out on a copy, so the preview shows the full printed number
            // with the new serial without touching the sheet. Both fall back to the raw Number
            // text when NumberFor gives "".
            ProjectSheet moved = Copy(s);
            moved.Number = Pad3(serial);
            ask.To = NumberFor(moved, ctx);
            if (string.IsNullOrEmpty(ask.From))
            {
                ask.From = s.Number ?? "";
            }
            if (string.IsNullOrEmpty(ask.To))
            {
                ask.To = moved.Number;
            }
            // An unissued sheet returns with no Refused and NeedsAsk false, so the caller can
            // apply the change straight away.
            if (!IsIssued(s))
            {
                return ask;
            }
            ask.NeedsAsk = true;
            ask.Title = "Change an Issued Number?";
            // The numbers are set between asterisks, and the issue date is added only when Issued
            // is non-empty.
            ask.Body = "*" + ask.From + "* went out at Rev " + Letter(s) + (string.IsNullOrEmpty(s.Issued) ? "" : " on " + Iso.Short(s.Issued)) + ". Change its number to *" + ask.To + "*?";
            ask.Note = "The client has it as " + ask.From + ". The change is kept in the sheet's history, and the next issue lists it as renumbered, was " + ask.From + ". No other sheet moves.";
            ask.Go = "Change to " + ask.To;
            return ask;
        }

        /// <summary>
        /// Makes no range or clash checks itself; those are made in AskNumberChange. The old
        /// printed number is taken before Number changes, so the history records what the client
        /// had. Only issued sheets are recorded.
        /// </summary>
        public static void ApplyNumberChange(ProjectSheet s, int serial, SheetSet.Ctx ctx)
        {
            if (s == null)
            {
                return;
            }
            string from = NumberFor(s, ctx);
            bool issued = IsIssued(s);
            s.Number = Pad3(serial);
            if (issued)
            {
                Record(s, from, NumberFor(s, ctx));
            }
        }

        /// <summary>What moving a sheet to another category would do. A sheet that
        /// changes scope keeps its serial only when it was issued and the serial is
        /// free in the new scope; otherwise it takes the next one there.</summary>
        public static SheetSet.NumberAsk AskCategoryChange(ProjectSheet s, string cat, List<ProjectSheet> all, SheetSet.Ctx ctx, out ProjectSheet after)
        {
            // `after` is the previewed sheet; ApplyCategoryChange copies its Discipline and Number
            // onto the real sheet.
            SheetSet.NumberAsk ask = new SheetSet.NumberAsk();
            after = null;
            if (s == null || ctx == null || string.IsNullOrWhiteSpace(cat))
            {
                ask.Refused = "No category.";
                return ask;
            }
            ProjectSheet moved = Copy(s);
            string drawingCat;
            // The drawing's own category is looked up by path and falls back to "General" when
            // there is none.
            if (ctx.DwgCat == null || !ctx.DwgCat.TryGetValue(s.Path ?? "", out drawingCat) || string.IsNullOrWhiteSpace(drawingCat))
            {
                drawingCat = "General";
            }
            // Picking the drawing's own category clears the sheet's Discipline, so the sheet
            // follows its drawing instead of storing an override. With drawing category "Planting"
            // and the choice "planting", Discipline becomes "".
            moved.Discipline = string.Equals(cat, drawingCat, StringComparison.OrdinalIgnoreCase) ? "" : cat.Trim();
            // Compares effective categories through CatOf, so choosing the category the sheet
            // already resolves to is refused.
            if (string.Equals(CatOf(moved, ctx.DwgCat), CatOf(s, ctx.DwgCat), StringComparison.OrdinalIgnoreCase))
            {
                ask.Refused = "It is " + cat + " already.";
                return ask;
            }
            string seq = SeqScope(ctx.Nm);
            // The serial is reconsidered only when the scope key changes. A move between
            // categories that share a scope keeps Number as it is.
            if (ScopeKey(moved, seq, ctx) != ScopeKey(s, seq, ctx))
            {
                int serial = SerialFor(s, ctx);
                bool free = serial > 0;
                // "Free" is tested the same way as in AskNumberChange, against every other sheet
                // in the new scope, including sheets taken out of the set.
                if (free && all != null)
                {
                    foreach (ProjectSheet other in all)
                    {
                        if (other == null || other.Id == s.Id || ScopeKey(other, seq, ctx) != ScopeKey(moved, seq, ctx))
                        {
                            continue;
                        }
                        if (SerialFor(other, ctx) == serial || (IsIssued(other) && SerialOfText(other.IssuedNumber, other, ctx) == serial))
                        {
                            free = false;
                            break;
                        }
                    }
                }
                // Only an issued sheet keeps its serial across scopes. An unissued sheet always
                // takes the next one. Moving into a scope whose high-water is 9 with 4 unused, an
                // issued 004 stays 004 and an unissued 004 becomes 010.
                if (IsIssued(s) && free)
                {
                    moved.Number = Pad3(serial);
                }
                else
                {
                    // NextSerial is given the moved copy, so the high-water is that of the new
                    // scope.
                    moved.Number = Pad3(NextSerial(all, moved, ctx));
                }
            }
            after = moved;
            ask.From = NumberFor(s, ctx);
            ask.To = NumberFor(moved, ctx);
            // The question is asked only for an issued sheet whose printed number actually
            // changes.
            if (!IsIssued(s) || string.Equals(ask.From, ask.To, StringComparison.Ordinal))
            {
                return ask;
            }
            ask.NeedsAsk = true;
            ask.Title = "Change an Issued Number?";
            ask.Body = "*" + ask.From + "* went out at Rev " + Letter(s) + (string.IsNullOrEmpty(s.Issued) ? "" : " on " + Iso.Short(s.Issued)) + ". As " + CatOf(moved, ctx.DwgCat) + " its number becomes *" + ask.To + "*.";
            ask.Note = "The client has it as " + ask.From + ". The change is kept in the sheet's history, and the next issue lists it as renumbered, was " + ask.From + ". No other sheet moves.";
            ask.Go = "Change to " + ask.To;
            return ask;
        }

        /// <summary>
        /// Only Discipline and Number are taken from the preview. History is written only when the
        /// sheet was issued and its printed number differs.
        /// </summary>
        public static void ApplyCategoryChange(ProjectSheet s, ProjectSheet after, SheetSet.Ctx ctx)
        {
            if (s == null || after == null)
            {
                return;
            }
            string from = NumberFor(s, ctx);
            bool issued = IsIssued(s);
            s.Discipline = after.Discipline;
            s.Number = after.Number;
            string to = NumberFor(s, ctx);
            if (issued && !string.Equals(from, to, StringComparison.Ordinal))
            {
                Record(s, from, to);
            }
        }

        /// <summary>
        /// Builds a new sheet with the listed properties copied one by one, so a preview can change
        /// Discipline or Number without touching the original.
        /// </summary>
        private static ProjectSheet Copy(ProjectSheet s)
        {
            return new ProjectSheet
            {
                Id = s.Id,
                Path = s.Path,
                Layout = s.Layout,
                Number = s.Number,
                Title = s.Title,
                Discipline = s.Discipline,
                Scale = s.Scale,
                Rev = s.Rev,
                Status = s.Status,
                Issued = s.Issued,
                Sort = s.Sort,
                Cut = s.Cut,
                TitleOwn = s.TitleOwn,
                IssuedNumber = s.IssuedNumber,
                IssuedTitle = s.IssuedTitle,
                Level = s.Level,
                TitlePattern = s.TitlePattern
            };
        }

        /// <summary>Keeps an issued sheet's number change in the renumber history.</summary>
        private static void Record(ProjectSheet s, string from, string to)
        {
            // Any failure is noted through Fault.Note and swallowed. The number change on the
            // sheet stands even when its history entry is not kept.
            try
            {
                bool whole;
                List<SheetSet.Renumbered> list = LoadRenumbered(out whole);
                // Only a history that was read in full is written back.
                if (!whole)
                {
                    throw new InvalidOperationException("The renumber history could not be read in full.");
                }
                // Each entry stores the sheet's current Rev and today's date; null values are
                // stored as "".
                list.Add(new SheetSet.Renumbered { Id = s.Id ?? "", From = from ?? "", To = to ?? "", Rev = s.Rev ?? "", Date = Iso.Today() });
                // The whole history is rewritten into the RenumKey setting as one JSON array each
                // time an entry is added.
                System.Text.StringBuilder json = new System.Text.StringBuilder("[");
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0)
                    {
                        json.Append(',');
                    }
                    json.Append('{');
                    Json.Prop(json, "id", list[i].Id, true);
                    Json.Prop(json, "from", list[i].From, true);
                    Json.Prop(json, "to", list[i].To, true);
                    Json.Prop(json, "rev", list[i].Rev, true);
                    Json.Prop(json, "date", list[i].Date, false);
                    json.Append('}');
                }
                json.Append(']');
                Db.SetSetting(RenumKey, json.ToString());
            }
            catch (Exception ex)
            {
                Fault.Note("SheetSet.Record — a number change was not kept in the sheet's history", ex);
            }
        }

        public static List<SheetSet.Renumbered> LoadRenumbered()
        {
            bool whole;
            return LoadRenumbered(out whole);
        }

        /// <summary>The history, and whether it was read in full (none stored counts as full).</summary>
        private static List<SheetSet.Renumbered> LoadRenumbered(out bool whole)
        {
            // `whole` stays false until parsing succeeds. An empty setting counts as whole. Text
            // that parses but is not an array returns an empty list with `whole` false, so Record
            // throws instead of overwriting the stored history.
            List<SheetSet.Renumbered> list = new List<SheetSet.Renumbered>();
            whole = false;
            try
            {
                string text = Db.GetSetting(RenumKey);
                if (string.IsNullOrWhiteSpace(text))
                {
                    whole = true;
                    return list;
                }
                Json.Node root = Json.Parse(text);
                if (root == null || root.Items == null)
                {
                    return list;
                }
                foreach (Json.Node item in root.Items)
                {
                    list.Add(new SheetSet.Renumbered
                    {
                        Id = Sv(item, "id", ""),
                        From = Sv(item, "from", ""),
                        To = Sv(item, "to", ""),
                        Rev = Sv(item, "rev", ""),
                        Date = Sv(item, "date", "")
                    });
                }
                whole = true;
            }
            catch (Exception ex)
            {
                Fault.Note("SheetSet.LoadRenumbered", ex);
            }
            return list;
        }

        /// <summary>
        /// Reads the full history on every call and keeps the entries whose id matches exactly, in
        /// stored order.
        /// </summary>
        public static List<SheetSet.Renumbered> RenumberedOf(string sheetId)
        {
            List<SheetSet.Renumbered> list = new List<SheetSet.Renumbered>();
            foreach (SheetSet.Renumbered r in LoadRenumbered())
            {
                if (string.Equals(r.Id, sheetId, StringComparison.Ordinal))
                {
                    list.Add(r);
                }
            }
            return list;
        }

        /// <summary>The number an issued sheet had before it was renumbered at its
        /// current revision, or "".</summary>
        public static string WasBefore(ProjectSheet s)
        {
            // Returns the From of the first entry at the sheet's current revision, with Rev
            // compared ignoring case. Entries are appended in order, so the earliest change wins.
            // At Rev C, after 004→006 and then 006→007, the result is 004.
            if (s == null || !IsIssued(s) || !s.MovedSinceIssue)
            {
                return "";
            }
            foreach (SheetSet.Renumbered r in RenumberedOf(s.Id))
            {
                if (string.Equals(r.Rev, s.Rev, StringComparison.OrdinalIgnoreCase))
                {
                    return r.From;
                }
            }
            return "";
        }

        /// <summary>The office's categories and codes: the practice's own list when
        /// it has one, else the built-in landscape codes.</summary>
        public static List<string[]> OfficeList()
        {
            // Each row's first two columns are copied into new arrays, so callers cannot alter the
            // stored rows. The practice list is used only when it has at least one category.
            SheetSet.OfficeStd office = LoadOffice();
            if (office != null && office.Cats.Count > 0)
            {
                List<string[]> own = new List<string[]>();
                foreach (string[] row in office.Cats)
                {
                    own.Add(new string[] { row[0], row[1] });
                }
                return own;
            }
            List<string[]> builtIn = new List<string[]>();
            foreach (string[] row in OfficeLandscapeCodes)
            {
                builtIn.Add(new string[] { row[0], row[1] });
            }
            return builtIn;
        }

        /// <summary>
        /// The category is trimmed and matched against the first column ignoring case. The office
        /// list is reloaded on every call.
        /// </summary>
        public static bool IsOffice(string c)
        {
            if (string.IsNullOrWhiteSpace(c))
            {
                return false;
            }
            foreach (string[] row in OfficeList())
            {
                if (string.Equals(row[0], c.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same match as IsOffice, returning the second column, or null when there is no match
        /// or the input is blank.
        /// </summary>
        public static string OfficeCode(string c)
        {
            if (string.IsNullOrWhiteSpace(c))
            {
                return null;
            }
            foreach (string[] row in OfficeList())
            {
                if (string.Equals(row[0], c.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return row[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Keys ignore case. A read failure is noted, and the answers gathered so far are returned.
        /// </summary>
        public static Dictionary<string, string> LoadAnswers()
        {
            Dictionary<string, string> answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string text = Db.GetSetting(AnswersKey);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return answers;
                }
                Json.Node root = Json.Parse(text);
                if (root != null && root.Props != null)
                {
                    foreach (KeyValuePair<string, Json.Node> prop in root.Props)
                    {
                        answers[prop.Key] = prop.Value.AsString ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SheetSet.LoadAnswers", ex);
            }
            return answers;
        }

        /// <summary>
        /// Writes the whole dictionary as one JSON object, replacing what the AnswersKey setting
        /// held.
        /// </summary>
        private static void SaveAnswers(Dictionary<string, string> d)
        {
            System.Text.StringBuilder json = new System.Text.StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, string> pair in d)
            {
                if (!first)
                {
                    json.Append(',');
                }
                first = false;
                Json.Str(json, pair.Key);
                json.Append(':');
                Json.Str(json, pair.Value ?? "");
            }
            json.Append('}');
            Db.SetSetting(AnswersKey, json.ToString());
        }

        /// <summary>The category words of drawings and sheets that are neither the
        /// office's, the suite's nor already answered.</summary>
        public static List<string> Unknown(SheetSet.Cats c, List<ProjectDrawing> dwgs, List<ProjectSheet> sheets)
        {
            // Each word is trimmed and counted once, ignoring case, in first-seen order: drawings
            // first, then sheets still in the set.
            Dictionary<string, string> answers = LoadAnswers();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> list = new List<string>();
            Action<string> consider = v =>
            {
                v = (v ?? "").Trim();
                // The word is marked as seen before the known checks, so a known word is also
                // tested only once.
                if (v.Length == 0 || !seen.Add(v))
                {
                    return;
                }
                if (IsOffice(v) || (c != null && c.IsSuite(v)) || answers.ContainsKey(v))
                {
                    return;
                }
                list.Add(v);
            };
            if (dwgs != null)
            {
                foreach (ProjectDrawing d in dwgs)
                {
                    consider(d.Category);
                }
            }
            if (sheets != null)
            {
                foreach (ProjectSheet sheet in sheets)
                {
                    if (!IsOut(sheet))
                    {
                        consider(sheet.Discipline);
                    }
                }
            }
            return list;
        }

        /// <summary>Answers an unknown category word once for good: kept as the
        /// project's own category, or moved to the answer on every drawing and
        /// sheet that carries it, after which the numbers are settled.</summary>
        public static string AnswerUnknown(Project p, SheetSet.Cats c, string word, string answer)
        {
            // The answer is stored before anything else, so the word stops showing in Unknown even
            // if a later step fails.
            word = (word ?? "").Trim();
            answer = (answer ?? "").Trim();
            if (p == null || c == null || word.Length == 0 || answer.Length == 0)
            {
                return "";
            }
            Dictionary<string, string> answers = LoadAnswers();
            answers[word] = answer;
            SaveAnswers(answers);
            // When the answer is the word itself, it becomes a job category, added once. No
            // drawing or sheet is changed and no settling runs.
            if (string.Equals(word, answer, StringComparison.OrdinalIgnoreCase))
            {
                bool known = false;
                foreach (string cat in c.Job)
                {
                    if (string.Equals(cat, word, StringComparison.OrdinalIgnoreCase))
                    {
                        known = true;
                    }
                }
                if (!known)
                {
                    c.Job.Add(word);
                }
                c.All();
                SaveCats(c);
                return word + " is kept as this project's own category · give it a code in Set Up the Set ▸ The Numbers";
            }
            // Every drawing, and every sheet including those taken out of the set, whose trimmed
            // category matches the word ignoring case is moved to the answer.
            int drawings = 0;
            int sheets = 0;
            foreach (ProjectDrawing d in Db.GetProjectDrawings(p.Id))
            {
                if (string.Equals((d.Category ?? "").Trim(), word, StringComparison.OrdinalIgnoreCase))
                {
                    Db.SetDrawingCategory(p.Id, d.Path, answer);
                    drawings++;
                }
            }
            foreach (ProjectSheet sheet in Db.GetSheetsAll(p.Id))
            {
                if (string.Equals((sheet.Discipline ?? "").Trim(), word, StringComparison.OrdinalIgnoreCase))
                {
                    sheet.Discipline = answer;
                    Db.UpdateSheet(sheet);
                    sheets++;
                }
            }
            // The word leaves the job's categories. The answer joins them only when it is neither
            // the office's nor the suite's and is not already listed.
            c.Job.RemoveAll(j => string.Equals(j, word, StringComparison.OrdinalIgnoreCase));
            if (!IsOffice(answer) && !c.IsSuite(answer))
            {
                bool known = false;
                foreach (string cat in c.Job)
                {
                    if (string.Equals(cat, answer, StringComparison.OrdinalIgnoreCase))
                    {
                        known = true;
                    }
                }
                if (!known)
                {
                    c.Job.Add(answer);
                }
            }
            c.All();
            SaveCats(c);
            // Settling runs because a new category can change a sheet's scope and so its serial. A
            // failure is noted and the message is still returned.
            try
            {
                SettleJob(p);
            }
            catch (Exception ex)
            {
                Fault.Note("SheetSet.AnswerUnknown — the numbers were not settled", ex);
            }
            // For example "X is Y now · 3 drawings, 1 sheet · never asked again"; the sheet count
            // is left out when it is zero.
            return word + " is " + answer + " now · " + drawings.ToString() + " drawing" + (drawings == 1 ? "" : "s")
                + (sheets > 0 ? ", " + sheets.ToString() + " sheet" + (sheets == 1 ? "" : "s") : "") + " · never asked again";
        }

        /// <summary>The sheets in the set whose drawing is no longer in the job.</summary>
        public static List<ProjectSheet> Ghosts(List<ProjectSheet> set, List<ProjectDrawing> dwgs)
        {
            // Each drawing path is kept both as stored and in full form, ignoring case, so
            // relative and absolute spellings match. A path that GetFullPath rejects is still kept
            // as stored.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (dwgs != null)
            {
                foreach (ProjectDrawing d in dwgs)
                {
                    if (!string.IsNullOrEmpty(d.Path))
                    {
                        paths.Add(d.Path);
                        try
                        {
                            paths.Add(System.IO.Path.GetFullPath(d.Path));
                        }
                        catch
                        {
                        }
                    }
                }
            }
            List<ProjectSheet> ghosts = new List<ProjectSheet>();
            if (set == null)
            {
                return ghosts;
            }
            // Sheets taken out of the set are never ghosts. A sheet with an empty path is always
            // one, since empty drawing paths are never added.
            foreach (ProjectSheet sheet in set)
            {
                if (sheet == null || IsOut(sheet))
                {
                    continue;
                }
                string path = sheet.Path ?? "";
                bool found = paths.Contains(path);
                if (!found)
                {
                    try
                    {
                        found = path.Length > 0 && paths.Contains(System.IO.Path.GetFullPath(path));
                    }
                    catch
                    {
                    }
                }
                if (!found)
                {
                    ghosts.Add(sheet);
                }
            }
            return ghosts;
        }

        /// <summary>The number typed by hand for a sheet, or null.</summary>
        public static string TypedNumber(ProjectSheet s, SheetSet.Naming nm)
        {
            // An entry that is blank or only whitespace counts as no typed number.
            if (s == null || nm == null || string.IsNullOrEmpty(s.Id) || nm.Typed == null)
            {
                return null;
            }
            string typed;
            if (!nm.Typed.TryGetValue(s.Id, out typed))
            {
                return null;
            }
            typed = (typed ?? "").Trim();
            if (typed.Length != 0)
            {
                return typed;
            }
            return null;
        }

        public static bool IsTyped(ProjectSheet s, SheetSet.Naming nm)
        {
            return TypedNumber(s, nm) != null;
        }

        /// <summary>Why a typed number may not be used, or null when it may.</summary>
        public static string RefuseTyped(ProjectSheet s, string number, SheetSet.Ctx ctx)
        {
            // A blank number is refused. Without a context or sheet list, any other number is
            // allowed.
            string typed = (number ?? "").Trim();
            if (typed.Length == 0)
            {
                return "A number is needed · Give It Back to the Recipe hands it back instead";
            }
            if (ctx == null || ctx.Sheets == null)
            {
                return null;
            }
            foreach (ProjectSheet other in ctx.Sheets)
            {
                // The sheet itself is skipped, both as the same object and by matching id, as are
                // sheets taken out. A clash is another sheet's printed number, compared ignoring
                // case.
                if (other == null || ReferenceEquals(other, s) || IsOut(other))
                {
                    continue;
                }
                if (!string.Equals(other.Id, s == null ? null : s.Id, StringComparison.Ordinal)
                    && string.Equals(NumberFor(other, ctx), typed, StringComparison.OrdinalIgnoreCase))
                {
                    return typed + " is printed by another sheet already" + (string.IsNullOrEmpty(other.Layout) ? "" : " (" + other.Layout + ")");
                }
            }
            return null;
        }

        /// <summary>
        /// A blank number removes the entry, handing the sheet back to the recipe; anything else is
        /// stored trimmed under the sheet's id.
        /// </summary>
        public static string TypeOwnNumber(SheetSet.Naming nm, ProjectSheet s, string number)
        {
            if (nm == null || s == null || string.IsNullOrEmpty(s.Id))
            {
                return "Nothing typed";
            }
            string typed = (number ?? "").Trim();
            if (typed.Length == 0)
            {
                nm.Typed.Remove(s.Id);
                return "It follows the recipe again";
            }
            nm.Typed[s.Id] = typed;
            return typed + " · typed by hand · the recipe never writes over it";
        }

        public static bool GiveBackToRecipe(SheetSet.Naming nm, ProjectSheet s)
        {
            if (nm == null || s == null || string.IsNullOrEmpty(s.Id))
            {
                return false;
            }
            // Returns whether there was a typed entry to remove.
            return nm.Typed.Remove(s.Id);
        }

        /// <summary>Names a typed number whose last part repeats the part before
        /// it (e.g. 12-1234), or null.</summary>
        public static string TypedDoubled(string typed)
        {
            // Only the last two parts after splitting on - . _ space and / are examined, and both
            // must be digits. "12-1234": before "12", last "1234"; 4 ≥ 2+2 and it starts with
            // "12", so it is named. "12-123" and "12-12" are not.
            string text = (typed ?? "").Trim();
            if (text.Length == 0)
            {
                return null;
            }
            string[] parts = text.Split(new char[] { '-', '.', '_', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return null;
            }
            string last = parts[parts.Length - 1];
            string before = parts[parts.Length - 2];
            if (before.Length == 0 || !IsDigits(before) || !IsDigits(last))
            {
                return null;
            }
            if (last.Length >= before.Length + 2 && last.StartsWith(before, StringComparison.Ordinal))
            {
                return text + " is a doubled number: its last part " + last + " repeats " + before + ", the part before it";
            }
            return null;
        }

        /// <summary>Where a sheet is: its drawing's file name and layout, and a
        /// note when it sits on no piece of the key plan or its piece is gone.</summary>
        public static string WhereLine(ProjectSheet s, SheetSet.Ctx ctx)
        {
            // Joins the drawing's file name and the layout with " · ", then adds at most one note
            // about the key plan.
            if (s == null)
            {
                return "";
            }
            string file = "";
            try
            {
                // If GetFileName throws, the whole stored path is shown instead.
                file = string.IsNullOrEmpty(s.Path) ? "" : System.IO.Path.GetFileName(s.Path);
            }
            catch
            {
                file = s.Path ?? "";
            }
            string line = file;
            if (!string.IsNullOrEmpty(s.Layout))
            {
                line = (line.Length > 0 ? line + " · " : "") + s.Layout;
            }
            // The no-piece note needs Cut of 0 or less and a category that IsCut accepts. The
            // piece-gone note needs Cut above the key plan's count; with 4 pieces and Cut 6 it is
            // shown, and with a count of 0 neither note is.
            if (s.Cut <= 0 && ctx != null && ctx.Cats != null && ctx.Cats.IsCut(CatOf(s, ctx.DwgCat)))
            {
                line = line + (line.Length > 0 ? " · " : "") + NoPieceWords;
            }
            else if (s.Cut > 0 && ctx != null && ctx.Kp != null && CutCount(ctx.Kp) > 0 && s.Cut > CutCount(ctx.Kp))
            {
                line = line + (line.Length > 0 ? " · " : "") + PieceGoneWords;
            }
            return line;
        }

        /// <summary>Types the recipe's number for every sheet that has none typed;
        /// returns how many were filled.</summary>
        public static int FillFromRecipe(IList<ProjectSheet> set, IDictionary<string, string> typed, Func<ProjectSheet, string> recipeOf)
        {
            // Fills `typed` in place. It skips sheets taken out, sheets without an id and sheets
            // already typed non-blank. A recipe that throws or gives a blank result leaves the
            // sheet unfilled and uncounted.
            if (set == null || typed == null || recipeOf == null)
            {
                return 0;
            }
            int filled = 0;
            foreach (ProjectSheet sheet in set)
            {
                if (sheet == null || IsOut(sheet) || string.IsNullOrEmpty(sheet.Id))
                {
                    continue;
                }
                string existing;
                if (typed.TryGetValue(sheet.Id, out existing) && (existing ?? "").Trim().Length > 0)
                {
                    continue;
                }
                string number = null;
                try
                {
                    number = recipeOf(sheet);
                }
                catch
                {
                    number = null;
                }
                number = (number ?? "").Trim();
                if (number.Length != 0)
                {
                    typed[sheet.Id] = number;
                    filled++;
                }
            }
            return filled;
        }

        public static List<SheetSet.TypedRow> TypedRows(IList<ProjectSheet> set, IDictionary<string, string> typed, Func<ProjectSheet, string> titleOf, int cellChars)
        {
            // Passes null for both trailing arguments of the fuller overload.
            return TypedRows(set, typed, titleOf, cellChars, null, null);
        }
    }
}
