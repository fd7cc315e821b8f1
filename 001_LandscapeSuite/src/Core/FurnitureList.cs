using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>The part of the Furniture drawer that is plain enough to test without AutoCAD: which
    /// sizes of a piece of furniture a project actually lays out.
    ///
    /// A size is shown, hidden on the project, or taken off the project. A size that is still drawn
    /// cannot be hidden or taken off, and counting brings a drawn size that is hidden or off back onto
    /// the project's list, leaving a note that is said once a day.</summary>
    public static class FurnitureList
    {
        /// <summary>Metadata prefix for the sizes taken off a project.</summary>
        public const string OffKey = "pj_fzoff_";

        /// <summary>Metadata prefix for the sizes hidden on a project.</summary>
        public const string HideKey = "pj_fzhide_";

        /// <summary>Metadata prefix for the notes written when a drawn size was brought back. Stored as
        /// tab-separated lines, one per note (see WriteNotes).</summary>
        public const string BackKey = "pj_fzback_";

        /// <summary>The split the drawer draws: offered sizes, the sizes hidden for this project, and
        /// the sizes taken off. A size with no key is offered, never hidden.</summary>
        public static Split SplitOf(IEnumerable<BlockSize> sizes, ICollection<string> off, ICollection<string> hidden)
        {
            var r = new Split();
            foreach (var z in sizes ?? Enumerable.Empty<BlockSize>())
            {
                if (z == null) continue;
                switch (StateOf(z.Id, off, hidden))
                {
                    case State.Hidden: r.Hidden.Add(z); break;
                    case State.Off: r.Off.Add(z); break;
                    default: r.Shown.Add(z); break;
                }
            }
            return r;
        }

        /// <summary>The three states a size can be in — offered, hidden here, taken off. A size with no
        /// key is offered, never hidden or taken off.</summary>
        public static State StateOf(string sizeId, ICollection<string> off, ICollection<string> hidden)
        {
            if (string.IsNullOrEmpty(sizeId)) return State.Shown;
            // Off is checked before hidden, so a size on both lists counts as off.
            if (off != null && off.Contains(sizeId)) return State.Off;
            if (hidden != null && hidden.Contains(sizeId)) return State.Hidden;
            return State.Shown;
        }

        /// <summary>Which size of a placement's piece a drawing drew: the size whose key matches the
        /// variant key (ignoring case), with <paramref name="named"/> set; otherwise the first size.
        /// Null when the piece has no sizes.</summary>
        public static BlockSize SizeOfPlacement(IList<BlockSize> sizes, string variantKey, out bool named)
        {
            named = false;
            // Null entries are dropped before the first size is taken, so the fallback is never
            // null while any size exists.
            var all = (sizes ?? new List<BlockSize>()).Where(z => z != null).ToList();
            if (all.Count == 0) return null;
            if (!string.IsNullOrEmpty(variantKey))
            {
                var z = all.FirstOrDefault(s => string.Equals(
                    FurnitureSizes.KeyOf(s), variantKey, StringComparison.OrdinalIgnoreCase));
                if (z != null) { named = true; return z; }
            }
            // If no key matches, or there is no key, the first size is used and `named` stays
            // false.
            return all[0];
        }

        /// <summary>Drop every size a project has taken off, keeping the order the library stores.</summary>
        public static List<BlockSize> Offered(IEnumerable<BlockSize> sizes, ICollection<string> off)
        {
            return (sizes ?? Enumerable.Empty<BlockSize>()).Where(z =>
                z != null && (off == null || string.IsNullOrEmpty(z.Id) || !off.Contains(z.Id))).ToList();
        }

        /// <summary>Why a size with something still drawn cannot be taken off or hidden. Null = nothing
        /// stops it.</summary>
        public static string RefuseWhy(double placed)
        {
            // Any amount above zero refuses. Zero or less lets the size be taken off or hidden.
            return placed > 0 ? "Placed: " + ItemsLaw.Num(placed) + " no. Take it out of the drawings first." : null;
        }

        /// <summary>One take-off for every size the architect has marked. Sizes with something placed
        /// are refused; <paramref name="go"/> holds the indexes that may go. Returns the human line.</summary>
        public static string ActSplit(IList<string> names, IList<double> placed, out List<int> go)
        {
            var refusals = new List<bool>();
            for (int i = 0; i < names.Count; i++)
                refusals.Add(placed != null && i < placed.Count && placed[i] > 0);
            return ItemsLaw.TakeOffSplit(names, refusals, out go);
        }

        /// <summary>Take the picked sizes off the project, or hide them. `done` is what was actually done;
        /// an empty list with a message back is a refusal.</summary>
        public static string TakeOffOrHide(string pieceName, string blockId, IList<BlockSize> picked,
            IDictionary<string, double> placedByKey, bool hide, out List<string> done)
        {
            done = new List<string>();
            if (picked == null || picked.Count == 0) return "Pick a size first.";
            // A size's own code is its name when it has one; otherwise the size is named by its
            // dimensions and finish, without the piece name.
            var names = picked.Select(z => (z.Code ?? "").Trim().Length > 0 ? z.Code.Trim() : SizeName(null, z)).ToList();
            var placed = picked.Select(z => PlacedOf(z, placedByKey)).ToList();
            // With a single pick, the refusal names the placed amount rather than the general
            // split line.
            if (picked.Count == 1)
            {
                var why = RefuseWhy(placed[0]);
                if (why != null) return names[0] + " cannot be " + (hide ? "hidden" : "taken off") + ": " + why;
            }
            var line = ActSplit(names, placed, out var go);
            // When every pick is drawn, nothing is written and `done` stays empty.
            if (go.Count == 0)
                return (picked.Count == 1 ? names[0] + " is" : "Every one of them is") + " drawn, so "
                    + (hide ? "nothing is hidden" : "nothing is taken off") + ".";
            // Sizes without an id are left out here, so `done` can be shorter than the indexes in
            // `go`.
            done = go.Select(i => picked[i].Id).Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (hide) Db.SetFurnitureSizesHidden(blockId, done, true);
            else Db.SetFurnitureSizesOff(blockId, done, true);
            if (picked.Count == 1)
                return names[0] + (hide ? " is hidden. Show Again brings it back." : " is off the project.");
            return (hide ? "Hidden: " : "Taken off the project: ") + line;
        }

        /// <summary>A size that is hidden or off on the project but placed in a drawing. WasOff says
        /// whether it was off (rather than hidden); Placed is the amount drawn.</summary>
        public sealed class Comeback
        {
            public string SizeId;
            public bool WasOff;
            public double Placed;
        }

        /// <summary>Every size of this piece that is off or hidden and has something placed under its
        /// key (see PlacedOf).</summary>
        public static List<Comeback> Comebacks(IEnumerable<BlockSize> sizes, ICollection<string> off,
            ICollection<string> hidden, IDictionary<string, double> placedByKey)
        {
            var r = new List<Comeback>();
            // With nothing placed, no size can come back.
            if (placedByKey == null || placedByKey.Count == 0) return r;
            foreach (var z in sizes ?? Enumerable.Empty<BlockSize>())
            {
                // A size with no id cannot be brought back by id, so it is skipped even when it is
                // drawn.
                if (z == null || string.IsNullOrEmpty(z.Id)) continue;
                var st = StateOf(z.Id, off, hidden);
                // Only off or hidden sizes are checked, so a shown size is never reported.
                if (st == State.Shown) continue;
                var placed = PlacedOf(z, placedByKey);
                // Zero or less placed means not drawn.
                if (placed <= 0) continue;
                r.Add(new Comeback { SizeId = z.Id, WasOff = st == State.Off, Placed = placed });
            }
            return r;
        }

        /// <summary>What a size has placed: the sum under its key, matched exactly first and then
        /// ignoring case. Zero for a size without a key or without a match.</summary>
        public static double PlacedOf(BlockSize z, IDictionary<string, double> placedByKey)
        {
            if (z == null || placedByKey == null) return 0;
            var key = FurnitureSizes.KeyOf(z);
            if (string.IsNullOrEmpty(key)) return 0;
            // An exact key match wins. Otherwise the first key that matches when case is ignored
            // is used, in the dictionary's own order. PlacedByKey keeps keys differing only in
            // case apart, so only one of them is read here.
            if (placedByKey.TryGetValue(key, out var exact)) return exact;
            foreach (var kv in placedByKey)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return 0;
        }

        /// <summary>The amount placed per variant key for one piece: area, else length, else count, of
        /// every registered row of that piece. Rows without a variant key do not count.</summary>
        public static Dictionary<string, double> PlacedByKey(BlockDef def, IEnumerable<CountRow> rows)
        {
            // Keys are compared exactly here, so "B1" and "b1" build separate sums.
            var m = new Dictionary<string, double>(StringComparer.Ordinal);
            if (def == null || rows == null) return m;
            foreach (var r in rows)
            {
                if (r == null || !r.Registered || !CountEngine.RowIs(r, def)) continue;
                var key = CountEngine.VariantKey(r.Variant) ?? "";
                // A row with no variant key cannot be tied to a size, so it adds nothing.
                if (key.Length == 0) continue;
                // Each row adds one measure only: its area if above zero, else its length, else
                // its count. For example, a row with area 0, length 12.5 and count 3 adds 12.5.
                var sum = r.AreaM2 > 0 ? r.AreaM2 : r.LengthM > 0 ? r.LengthM : r.Qty;
                m.TryGetValue(key, out var have);
                m[key] = have + sum;
            }
            return m;
        }

        /// <summary>Every piece's reconcile: each size that is off or hidden and has something drawn is
        /// brought back onto the project's list. Returns what came back, piece by piece.</summary>
        public static List<KeyValuePair<BlockDef, Comeback>> ReconcileJob(IEnumerable<BlockDef> defs,
            IEnumerable<CountRow> rows, DateTime now)
        {
            var back = new List<KeyValuePair<BlockDef, Comeback>>();
            // The rows are copied once because they are walked again for every piece; a lazy
            // sequence would be re-run per piece.
            var rs = rows == null ? new List<CountRow>() : rows.ToList();
            foreach (var def in defs ?? Enumerable.Empty<BlockDef>())
            {
                if (def == null || string.IsNullOrEmpty(def.Id)) continue;
                // The off and hidden lists are read first so a piece with nothing away costs no
                // placed-amount pass and no call that writes.
                if (Db.FurnitureSizesOff(def.Id).Count == 0 && Db.FurnitureSizesHidden(def.Id).Count == 0) continue; // nothing hidden or off — nothing to come back
                foreach (var c in Db.BringBackDrawnSizes(def.Id, PlacedByKey(def, rs), now))
                    back.Add(new KeyValuePair<BlockDef, Comeback>(def, c));
            }
            return back;
        }

        /// <summary>The Problems rows the come-back notes earn. Each piece's notes are drained down to
        /// those said today and written back when that changed them; every note said today whose size
        /// still exists becomes one row.</summary>
        public static List<Problem> SayRows(IEnumerable<BlockDef> defs, DateTime today)
        {
            var rows = new List<Problem>();
            foreach (var def in defs ?? Enumerable.Empty<BlockDef>())
            {
                if (def == null || string.IsNullOrEmpty(def.Id)) continue;
                var notes = Db.FurnitureBackNotes(def.Id);
                if (notes.Count == 0) continue;
                var said = ToSay(notes, today, out var keep);
                // The notes are written back when any were said, even when none were dropped, so
                // the stamps set by ToSay are saved. Without that, an unstamped note would be
                // stamped afresh every day and never drained.
                if (keep.Count != notes.Count || said.Any()) Db.SetFurnitureBackNotes(def.Id, keep);
                if (said.Count == 0) continue;
                // the sizes are looked up once per piece, not once per note
                var sizes = Db.GetBlockSizes(def.Id) ?? new List<BlockSize>();
                foreach (var n in said)
                {
                    var z = sizes.FirstOrDefault(s => s != null && s.Id == n.SizeId);
                    // A note whose size no longer exists is still kept in the saved notes, but it
                    // gives no row.
                    if (z == null) continue;
                    rows.Add(new Problem
                    {
                        Producer = "furniture",
                        Key = "furnback:" + def.Id + ":" + n.SizeId,
                        Family = "setup",
                        Sev = Severity.Know,
                        Rank = 30,
                        Icon = "ℹ",
                        Subject = def.Name,
                        What = (n.WasOff ? "a size you took off is drawn" : "a size you hid is drawn") + " — "
                            + FurnitureSizes.Title(z) + ((z.Finish ?? "").Trim().Length > 0
                                ? " · " + z.Finish.Trim() : "")
                            + ", " + ItemsLaw.Num(n.Placed) + " no.; back on the list",
                        Text = BackText(def.Name, z, n)
                    });
                }
            }
            return rows;
        }

        public static string BackText(string pieceName, BlockSize z, BackNote n)
        {
            var size = SizeName(pieceName, z);
            var how = n.WasOff ? "off this project" : "hidden in Project Items";
            return size + " was " + how + "; " + ItemsLaw.Num(n.Placed)
                + " no. turned up drawn, so it is back on the project's list"
                + (n.WasOff ? "" : " and shown again") + ".";
        }

        /// <summary>The size named in full: the piece, the size's dimensions and its finish.</summary>
        public static string SizeName(string pieceName, BlockSize z)
        {
            var finish = z == null ? "" : (z.Finish ?? "").Trim();
            return (pieceName + " " + FurnitureSizes.Said(z) + (finish.Length > 0 ? " · " + finish : "")).Trim();
        }

        // ─── the Furniture drawer, as it reads ───────────────────────────────────

        /// <summary>The code line: the schedule code, then the size's own code — or its dimensions
        /// when it has no code.</summary>
        public static string CodeLine(string scheduleCode, BlockSize z)
        {
            var own = z == null ? "" : (z.Code ?? "").Trim();
            var said = own.Length > 0 ? own : FurnitureSizes.Said(z);
            return string.IsNullOrEmpty(scheduleCode) ? said : scheduleCode + " · " + said;
        }

        /// <summary>The line under the codes: the dimensions, then where the seats go.</summary>
        public static string SubLine(BlockSize z)
        {
            var sp = FurnitureShapes.ReadSpec(z);
            return FurnitureSizes.Said(z) + " · " + SeatSideWords(sp == null ? "None" : sp.Seat);
        }

        /// <summary>A tile's top line — the size's dimensions.</summary>
        public static string TileMain(BlockSize z)
        {
            return FurnitureSizes.Said(z);
        }

        /// <summary>A tile's codes line — the schedule code, the size's own code when it differs, and
        /// the piece's short words, in that order. With none of them, the seat side.</summary>
        public static string TileCodes(string scheduleCode, BlockSize z, string pieceName)
        {
            var parts = new List<string>();
            var sc = (scheduleCode ?? "").Trim();
            var own = z == null ? "" : (z.Code ?? "").Trim();
            if (sc.Length > 0) parts.Add(sc);
            // The size's own code is shown only when it differs from the schedule code, case
            // aside. So "BN1" next to "bn1" shows once.
            if (own.Length > 0 && !string.Equals(own, sc, StringComparison.OrdinalIgnoreCase)) parts.Add(own);
            var words = FurnitureSizes.ShortWords(pieceName, z);
            if (words.Length > 0) parts.Add(words);
            if (parts.Count > 0) return string.Join(" · ", parts.ToArray());
            var seatSp = FurnitureShapes.ReadSpec(z);
            // With no codes and no words the tile still shows the seat side. A size with no
            // readable spec shows "no seat".
            return SeatSideWords(seatSp == null ? "None" : seatSp.Seat); // a size always says something
        }

        /// <summary>A menu's head line — the schedule code, the size's own code when it differs, the
        /// dimensions and the finish.</summary>
        public static string MenuHead(string scheduleCode, BlockSize z)
        {
            var parts = new List<string>();
            var sc = (scheduleCode ?? "").Trim();
            var own = z == null ? "" : (z.Code ?? "").Trim();
            if (sc.Length > 0) parts.Add(sc);
            if (own.Length > 0 && !string.Equals(own, sc, StringComparison.OrdinalIgnoreCase)) parts.Add(own);
            parts.Add(FurnitureSizes.Said(z));
            var fin = z == null ? "" : (z.Finish ?? "").Trim();
            if (fin.Length > 0) parts.Add(fin);
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>The hover: the piece's longer words when they add to the dimensions, the finish,
        /// the side the seat is on, and the seat count.</summary>
        public static string HoverWords(string pieceName, BlockSize z)
        {
            var parts = new List<string>();
            var words = FurnitureSizes.LongWords(pieceName, z);
            // The longer words are left out when, case aside, they only repeat the dimensions.
            if (words.Length > 0 && !string.Equals(words, FurnitureSizes.Said(z), StringComparison.OrdinalIgnoreCase))
                parts.Add(words);
            var fin = z == null ? "" : (z.Finish ?? "").Trim();
            if (fin.Length > 0) parts.Add(fin);
            var sp = FurnitureShapes.ReadSpec(z);
            parts.Add(SeatSideWords(sp == null ? "None" : sp.Seat));
            parts.Add(SeatsWords(FurnitureShapes.SeatsOf(z)));
            // Distinct collapses the two "no seat" phrases that the seat side and the seat count
            // both give for a seatless size.
            return string.Join(" · ", parts.Distinct().ToArray());
        }

        /// <summary>The tile's second line: the finish, then the seat count.</summary>
        public static string FinishLine(BlockSize z)
        {
            var fin = z == null ? "" : (z.Finish ?? "").Trim();
            return (fin.Length > 0 ? fin + " · " : "") + SeatsWords(FurnitureShapes.SeatsOf(z));
        }

        /// <summary>The seat's side in glance words ("seat at the front", "seats all round").</summary>
        public static string SeatSideWords(string seat)
        {
            switch ((seat ?? "").Trim())
            {
                case "None": case "": return "no seat";
                case "Front": return "seat at the front";
                case "Both Sides": return "seats both sides";
                case "All Round": return "seats all round";
                case "Inside": return "seats inside";
                case "Outside": return "seats outside";
                // Any seat value not listed here, such as picked edges, falls to this wording.
                default: return "seats on picked edges";
            }
        }

        /// <summary>N seats, or "no seat" for none.</summary>
        public static string SeatsWords(int n)
        {
            // Zero and below both read "no seat"; 1 gives "1 seat", 2 gives "2 seats".
            return n <= 0 ? "no seat" : n + (n == 1 ? " seat" : " seats");
        }

        /// <summary>A swatch colour for a finish, for the drawer's size rows, from the words of the
        /// finish. #RRGGBB; grey when nothing matches.</summary>
        public static string SwatchHex(string finish)
        {
            // Lower-casing first makes the match ignore case.
            string f = (finish ?? "").ToLowerInvariant();
            // The tests run in order and the first match wins, so "black oak" gets the timber
            // colour and "7016" is tested before "black".
            if (f.Contains("oak") || f.Contains("iroko") || f.Contains("larch") || f.Contains("slat")
                || f.Contains("timber") || f.Contains("wood")) return "#B58C5C";
            if (f.Contains("corten")) return "#8A4B2A";
            if (f.Contains("galv") || f.Contains("stainless") || f.Contains("steel")) return "#A9B0B6";
            if (f.Contains("7016")) return "#3B4148";
            if (f.Contains("9005") || f.Contains("black")) return "#1B1B1B";
            if (f.Contains("white")) return "#E8E6E0";
            if (f.Contains("concrete") || f.Contains("grey") || f.Contains("gray")) return "#8D8F8C";
            return "#777777";
        }

        /// <summary>The drawer's header note: the shown sizes and how many are away.</summary>
        public static string HeadCount(int shown, int off, int hidden)
        {
            // With nothing shown, the header says whether sizes are away or the piece has only one
            // form. Shown 3, off 1 and hidden 0 give "3 sizes · pick one · 1 off".
            var s = shown == 0
                ? (off + hidden > 0 ? "every size off or hidden" : "comes one way")
                : shown + (shown == 1 ? " size" : " sizes") + " · pick one";
            if (off > 0) s += " · " + off + " off";
            if (hidden > 0) s += " · " + hidden + " hidden";
            return s;
        }

        public sealed class Split
        {
            public List<BlockSize> Shown = new List<BlockSize>();
            public List<BlockSize> Hidden = new List<BlockSize>();
            public List<BlockSize> Off = new List<BlockSize>();
        }

        /// <summary>One come-back note, as the fzback_ line holds it.</summary>
        public sealed class BackNote
        {
            /// <summary>The size's own id.</summary>
            public string SizeId;

            /// <summary>Was off (rather than hidden) on this project when the drawing brought it back.</summary>
            public bool WasOff;

            /// <summary>What the drawing placed under it.</summary>
            public double Placed;

            /// <summary>When this note was recorded.</summary>
            public DateTime At;

            /// <summary>The day the note was last said, as yyyy-MM-dd; "" until it is said.</summary>
            public string SaidOn = "";
        }

        public enum State
        {
            Shown = 0,
            Hidden = 1,
            Off = 2
        }

        /// <summary>Every parseable line, in order; a line without an id is not a line.</summary>
        public static List<BackNote> ReadNotes(string text)
        {
            var r = new List<BackNote>();
            if (string.IsNullOrWhiteSpace(text)) return r;
            var inv = CultureInfo.InvariantCulture;
            // Notes are separated by tabs and fields by '|', so a size id must contain neither, or
            // it will not read back the same.
            foreach (var l in text.Split(new[] { '\t' }))
            {
                var p = l.Split(new[] { '|' });
                // A line needs at least id, state, placed and stamp, and a non-empty id. The
                // said-on field is optional.
                if (p.Length < 4 || p[0].Length == 0) continue;
                // An unreadable amount leaves 0, and an unreadable stamp leaves DateTime's default
                // value; the note is still read.
                double.TryParse(p[2], NumberStyles.Float, inv, out var placed);
                DateTime.TryParseExact(p[3], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var at);
                // Any state other than "off" reads as hidden.
                r.Add(new BackNote { SizeId = p[0], WasOff = p[1] == "off", Placed = placed, At = at,
                    SaidOn = p.Length > 4 ? p[4] : "" });
            }
            return r;
        }

        /// <summary>The notes to say today. A note without a stamp is stamped today; notes stamped on
        /// another day are dropped. <paramref name="keep"/> holds the same notes as the result.
        /// <paramref name="today"/> is a parameter so the drain is testable.</summary>
        public static List<BackNote> ToSay(IEnumerable<BackNote> notes, DateTime today, out List<BackNote> keep)
        {
            var day = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var body = new List<BackNote>();
            keep = new List<BackNote>();
            foreach (var n in notes ?? Enumerable.Empty<BackNote>())
            {
                if (n == null) continue;
                // This changes the caller's note in place. A note first seen today gets today's
                // stamp, and that stamp is what lets it be said again later today but dropped from
                // tomorrow on.
                if (string.IsNullOrEmpty(n.SaidOn)) n.SaidOn = day;
                // A note stamped on any other day is left out of both lists, so writing back the
                // kept list deletes it. Each note is therefore said on one day only.
                if (n.SaidOn != day) continue;
                body.Add(n);
                keep.Add(n);
            }
            return body;
        }

        /// <summary>One tab-separated line per note: sizeId | off|hid | placed | timestamp | said-on.</summary>
        public static string WriteNotes(IEnumerable<BackNote> notes)
        {
            var inv = CultureInfo.InvariantCulture;
            return string.Join("\t", (notes ?? Enumerable.Empty<BackNote>())
                .Where(n => n != null && !string.IsNullOrEmpty(n.SizeId))
                .Select(n => n.SizeId + "|" + (n.WasOff ? "off" : "hid") + "|"
                    + n.Placed.ToString("0.###", inv) + "|"
                    + n.At.ToString("yyyy-MM-dd HH:mm", inv) + "|"
                    + n.SaidOn).ToArray());
        }
    }

    /// <summary>The Assembler's doors — pure, so the rule is testable without the window: the
    /// Assembler opens outside a project only, and its title names what it does.</summary>
    public static class AssemblerDoors
    {
        /// <summary>Every place that opens the Assembler window.</summary>
        public static readonly string[] Hosts = { "LibraryCardWindow", "SuitePalette.Libraries" };

        /// <summary>
        /// The Assembler opens only outside a project.
        /// </summary>
        public static bool Opens(bool projectTier) { return !projectTier; }

        /// <summary>The Assembler's title for a piece it opens.</summary>
        public static string Title(Door d, string name)
        {
            var n = (name ?? "").Trim();
            // Every door other than AddAPiece, adding a size included, is titled "Edit Piece".
            var action = d == Door.AddAPiece ? "Add a Piece" : "Edit Piece";
            // A blank name gives the action alone, without the separator.
            return n.Length > 0 ? action + "  |  " + n
                : action;
        }

        public enum Door
        {
            AddAPiece = 0,
            EditInTheLibrary = 1,
            AddASize = 2,
            EditInTheDrawing = 3
        }
    }
}
