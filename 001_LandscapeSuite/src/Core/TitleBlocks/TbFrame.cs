using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// One frame file, attached as an overlay to every sheet. Which part of a block goes to
    /// the frame and which to each sheet, the names of the file, and the rows and sentences
    /// that speak of it.
    /// </summary>
    public static class TbFrame
    {
        // The choice, and the facts it holds.
        public const string KeyRecord = "pj_tb_frame";
        public const string KeyWait = "pj_tb_frame_wait";

        // The frame's one register entry.
        public const string App = "LS_TBFRAME";

        // The sentence a sheet's own words carry behind their own name, so the summary
        // reads what they are on that sheet. The frame's own carries none.
        public const string SheetMark = " · Shared Frame @";

        // The two ledger endings.
        public const string OffHead = "Sheet Part Off Its Frame";
        public const string OffFix = "Bring the Words to the Frame";

        // The door the ledger row for a sheet part off its frame uses.
        public const string OffDoor = "tbwrite:offframe:";

        // The short way it is called everywhere a person reads it.
        public const string WaitHead = "The Shared Frame Waits";
        public const string NotHead = "The Shared Frame Is Not Written";

        // Where Health lands when the frame file waits or was not written: its own door.
        public const string FrameDoor = "tbwrite:frame";

        // Her sentence on Title Blocks, and on the line above Map beside the panes.
        public const string WayOwnWords = "Each Sheet Its Own";
        public const string WaySharedWords = "A Shared Frame";

        /// <summary>Is the shared frame chosen (seam, for a test)?</summary>
        public static Func<bool> SharedForTests;

        /// <summary>The fact the status holds (seam, for a test).</summary>
        public static Func<string> RecordForTests;

        // The register entry's key, and its kind, held in its remembered strings.
        public const string StampKey = "LS_TBFRAME";
        public const string StampKind = "frame";

        /// <summary>Is the shared frame the way this project's sheets are written?</summary>
        public static bool Shared()
        {
            // The test seam wins whenever it is set, so a test never reaches TbFace or the
            // project's settings.
            return SharedForTests != null ? SharedForTests() : TbFace.Shared();
        }

        /// <summary>The fact the status holds. Never null.</summary>
        public static TbFrameRecord Record()
        {
            // Any failure reading the setting gives an empty record rather than an exception, so
            // callers never see null.
            if (RecordForTests != null) return TbFrameRecord.Read(RecordForTests());
            try { return TbFrameRecord.Read(Db.GetSetting(KeyRecord)); }
            catch { return new TbFrameRecord(); }
        }

        /// <summary>
        /// Which part one taught box belongs to — the frame's ("F"), or the sheet's own ("S") —
        /// decided here in one place.
        /// </summary>
        public static string PartOf(TbTaught b)
        {
            // Order matters: logos and boxes printed the same everywhere go to the frame before
            // any kind test, so a logo of kind "number" still lands in the frame.
            if (b == null) return "S";
            if (b.IsLogo || b.Prints == "same") return "F";
            string k = b.Kind;
            if (k == "number" || k == "revisions" || k == "keyplan" || k == "north" || k == "bar")
                return "S";
            // Revisions and key plans are caught by content as well as by kind, so one under
            // another kind still stays with each sheet and never lives in the frame.
            if (TbWrite.IsRevisions(b) || TbWrite.IsKeyPlan(b)) return "S";
            if (TbWrite.CellKeyOf(b) != null) return "F";
            if (TbWrite.IsNotes(b)) return "F";
            // Boxes with no source, the user's fixed words or empty space read the same on every
            // sheet, so they belong to the frame.
            string canon = TbSources.Canon(b.From ?? "");
            if (canon.Length == 0 || canon == "Your Words" || canon == "Empty Space") return "F";
            if (canon.StartsWith("The Sheet", StringComparison.Ordinal)
                || canon.StartsWith("The Issue", StringComparison.Ordinal)
                || canon.StartsWith("People", StringComparison.Ordinal)) return "S";
            if (canon.StartsWith("The Project", StringComparison.Ordinal)
                || canon.StartsWith("Parties", StringComparison.Ordinal)
                || canon.StartsWith("The Office", StringComparison.Ordinal)) return "F";
            // Last resort by group: only project, parties and office go to the frame; any other or
            // missing group stays with the sheet.
            return b.Group == "project" || b.Group == "parties"
                || b.Group == "office" ? "F" : "S";
        }

        /// <summary>The frame's own part of the block — everything but the sheet's words.</summary>
        public static TbTeaching FramePart(TbTeaching t)
        {
            if (t == null) return null;
            // Works on a copy so the caller's teaching keeps all its boxes; FramePart and
            // SheetPart together split every box exactly once.
            TbTeaching c = t.Copy();
            c.Boxes = c.Boxes.Where(b => PartOf(b) == "F").ToList();
            return c;
        }

        /// <summary>The sheet's own part, with a mark so its summary reads what it is.</summary>
        public static TbTeaching SheetPart(TbTeaching t, string geo)
        {
            if (t == null) return null;
            TbTeaching c = t.Copy();
            c.Boxes = c.Boxes.Where(b => PartOf(b) == "S").ToList();
            // The mark makes the summary name this as a sheet part; an empty geometry mark is
            // written as "none", e.g. "Block · Shared Frame @none".
            c.Block = c.Block + SheetMark + (string.IsNullOrEmpty(geo) ? "none" : geo);
            return c;
        }

        /// <summary>What every sheet begins as at her keystroke, shared frame or not.</summary>
        public static TbTeaching ForSheets(TbTeaching t)
        {
            if (t == null) return null;
            // Under each sheet its own words the teaching goes out whole and unmarked.
            if (!Shared()) return t;
            return SheetPart(t, Record().Mark);
        }

        /// <summary>How many boxes of one teaching belong to the frame and how many to each sheet.</summary>
        public static void Count(TbTeaching t, out int frame, out int sheet)
        {
            frame = 0; sheet = 0;
            if (t == null) return;
            foreach (TbTaught b in t.Boxes)
            {
                if (PartOf(b) == "F") frame++; else sheet++;
            }
        }

        /// <summary>The frame file's name for a project and the block's paper (A0 where none is given).</summary>
        public static string FileName(string code, TbTeaching t)
        {
            // A missing teaching or empty paper both fall back to A0.
            return TbFace.FrameFileName(code, t != null && !string.IsNullOrEmpty(t.Paper) ? t.Paper : "A0");
        }

        /// <summary>
        /// Whether the file at a path is the same thing as the file chosen — with or without
        /// its directory, since her sheets are listed both ways.
        /// </summary>
        public static bool IsOurs(string pathName, string recorded, string expected)
        {
            // Backslashes are normalised first, so "dir/frame.dwg" and "dir\frame.dwg" both
            // compare as "frame.dwg", case ignored.
            string f = FileOf(pathName);
            if (string.IsNullOrEmpty(f)) return false;
            return (!string.IsNullOrEmpty(recorded) && string.Equals(f, recorded, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(expected) && string.Equals(f, expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether a block is ours. The register entry says so whenever it carries the frame's
        /// kind — by the record's id, or else by the project — and the file's name says so only
        /// when there is no such entry to ask: a name the record knows, or the expected one.
        /// </summary>
        public static bool IsOurs(string pathName, TbFrameRecord rec, string expected, string[] stamp, string projectId)
        {
            // A register entry of the frame's kind is decisive: when present, the file name is
            // never consulted, even if it would match.
            if (stamp != null && stamp.Length >= 2 && stamp[1] == StampKind)
            {
                // The record's id is only trusted when non-empty and the entry has a third string;
                // otherwise the project id in the first string decides.
                if (rec != null && rec.Id.Length > 0 && stamp.Length >= 3
                    && string.Equals(stamp[2], rec.Id, StringComparison.Ordinal)) return true;
                return !string.IsNullOrEmpty(projectId) && string.Equals(stamp[0], projectId, StringComparison.Ordinal);
            }
            string f = FileOf(pathName);
            if (string.IsNullOrEmpty(f)) return false;
            if (rec != null && rec.Names(f)) return true;
            return !string.IsNullOrEmpty(expected) && string.Equals(f, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string FileOf(string pathName)
        {
            // Any path Path.GetFileName rejects yields null, which both IsOurs overloads treat as
            // not ours.
            try { return Path.GetFileName((pathName ?? "").Trim().Replace('/', '\\')); }
            catch { return null; }
        }

        /// <summary>Which of the three things a rename of the open frame's file asks of her.</summary>
        public static Rename RenameWhat(TbFrameRecord rec, string newName, bool oldThere, bool newThere, bool oldHeld)
        {
            // A name equal to the recorded one, ignoring case, is no rename at all; nor is
            // anything done before the record is ready.
            if (rec == null || !rec.Ready || string.Equals(rec.File, newName ?? "", StringComparison.OrdinalIgnoreCase))
                return Rename.None;
            // With the old file gone or the new name already taken there is nothing to move, so
            // the frame is written afresh under the new name.
            if (!oldThere || newThere) return Rename.WriteNew;
            return oldHeld ? Rename.Waits : Rename.Move;
        }

        public enum Rename
        {
            None,
            Move,
            Waits,
            WriteNew
        }

        /// <summary>Whether the frame file is to be written afresh.</summary>
        public static bool NeedsWrite(TbFrameRecord rec, string sigNow, string fileName, bool fileThere)
        {
            // Any doubt about the record or the file on disk means a fresh write; only a matching
            // name and signature skip it.
            if (rec == null || !rec.Ready || !fileThere) return true;
            if (!string.Equals(rec.File, fileName ?? "", StringComparison.OrdinalIgnoreCase)) return true;
            return !string.Equals(rec.Sig ?? "", sigNow ?? "", StringComparison.Ordinal);
        }

        /// <summary>A point on the geometry block, as the frame is placed on her sheet.</summary>
        public static void StripToBlock(TbFrameRecord rec, double x, double y, out double bx, out double by)
        {
            // Sheet y runs down from the strip's top while block y runs up, hence the subtraction.
            bx = rec.Sx0 + x;
            by = rec.STop - y;
        }

        /// <summary>A geometry-block point, as the frame file holds it.</summary>
        public static void BlockToFrame(TbFrameRecord rec, double bx, double by, out double fx, out double fy)
        {
            fx = bx + rec.Dx; fy = by + rec.Dy;
        }

        /// <summary>A point in the file's space, carried through the overlay.</summary>
        public static void Through(double ix, double iy, double rot, double k, double x, double y,
            out double ox, out double oy)
        {
            // Rotate by rot (radians) about the origin, scale by k, then translate; e.g. rot 0, k
            // 2, point (1,1) from (10,10) gives (12,12).
            double c = Math.Cos(rot), s = Math.Sin(rot);
            ox = ix + k * (c * x - s * y);
            oy = iy + k * (s * x + c * y);
        }

        /// <summary>Where the frame was drawn, from the block's insertion and its angle.</summary>
        public static void FrameWhereHisStood(TbFrameRecord rec, double ix, double iy, double rot,
            double k, out double fx, out double fy)
        {
            // The inverse pair: FrameWhereHisStood carries by minus the offset and
            // HisWhereFrameStood by plus it, so one undoes the other when rot and k match.
            Through(ix, iy, rot, k, -rec.Dx, -rec.Dy, out fx, out fy);
        }

        /// <summary>Where the block's insertion was, from the frame's own insertion and its angle.</summary>
        public static void HisWhereFrameStood(TbFrameRecord rec, double fx, double fy, double rot,
            double k, out double ix, out double iy)
        {
            Through(fx, fy, rot, k, rec.Dx, rec.Dy, out ix, out iy);
        }

        /// <summary>What Settle will do when it comes round: set the file going again, bring the wait up to date, or nothing.</summary>
        public static Settle SettleWhat(TbFrameRecord rec, string sigNow, string fileName, bool fileThere,
            bool heldNow, string waitRaw)
        {
            bool wheld; string wsig, wwords;
            ReadWait(waitRaw, out wheld, out wsig, out wwords);
            // When nothing needs writing, a leftover wait is cleared; an empty wait means no work
            // at all.
            if (!NeedsWrite(rec, sigNow, fileName, fileThere))
                return string.IsNullOrEmpty(waitRaw) ? Settle.Nothing : Settle.ClearWait;
            // A file still held by another hand cannot be overwritten, so the wait is refreshed
            // instead.
            if (fileThere && heldNow) return Settle.Waits;
            // A "not written" wait recorded at this same signature is not retried on its own;
            // retry comes from Try Now.
            if (!wheld && !string.IsNullOrEmpty(waitRaw) && wsig == (sigNow ?? "")) return Settle.Nothing;
            return Settle.Write;
        }

        public enum Settle
        {
            Nothing,
            ClearWait,
            Waits,
            Write
        }

        // -----------------------------------------------------------------------------
        // The wait, written and read
        // -----------------------------------------------------------------------------

        /// <summary>The words the frame wait holds while the file is held by someone else's hand.</summary>
        public static string HeldText(string words)
        {
            return "held:" + words;
        }

        /// <summary>The words the frame wait holds when the file was not written, at this wording.</summary>
        public static string NotText(string sig, string why)
        {
            // The signature must hold no colon: ReadWait splits at the first one, so any colon in
            // it would move into the words.
            return "no:" + sig + ":" + why;
        }

        /// <summary>Read the frame wait back to its facts.</summary>
        public static void ReadWait(string raw, out bool held, out string sig, out string words)
        {
            held = false; sig = ""; words = "";
            if (string.IsNullOrEmpty(raw)) return;
            if (raw.StartsWith("held:", StringComparison.Ordinal))
            {
                held = true;
                words = raw.Substring("held:".Length);
                return;
            }
            if (raw.StartsWith("no:", StringComparison.Ordinal))
            {
                string rest = raw.Substring("no:".Length);
                int c = rest.IndexOf(':');
                // A "no:" wait with no colon keeps everything as words and an empty signature.
                if (c < 0) { words = rest; return; }
                sig = rest.Substring(0, c);
                words = rest.Substring(c + 1);
            }
        }

        // -----------------------------------------------------------------------------
        // Where the overlay was put
        // -----------------------------------------------------------------------------

        /// <summary>Where the frame was put on one sheet, written four-dp so a change is a change.</summary>
        public static string Laid(double x, double y, double rot, double scale)
        {
            return R4(x) + "," + R4(y) + "," + R4(rot) + "," + R4(scale);
        }

        // Four places, the way a point is given everywhere here.
        private static string R4(double d)
        {
            // Rounding to four places before "R" keeps float noise out, so the same placement
            // always writes the same string.
            return Math.Round(d, 4).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Whether the overlay on a sheet is no longer where it was put.</summary>
        public static bool Moved(string laid, double x, double y, double rot, double scale)
        {
            // An empty or unreadable record never counts as moved, so a sheet without a laid
            // string raises no row.
            if (string.IsNullOrEmpty(laid)) return false;
            string[] b = laid.Split(',');
            if (b.Length < 4) return false;
            double[] v = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(b[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            }
            // Angles compare modulo a full turn by the shorter way round, so 0 and 2π, or 0.00005
            // and 6.2831, are not a move.
            double d = Math.Abs(v[2] - rot) % (Math.PI * 2);
            if (d > Math.PI) d = Math.PI * 2 - d;
            // Positions tolerate 0.01; scale tolerates a relative 0.0001 with a floor of 0.0001,
            // e.g. scale 50 allows 0.005.
            return Math.Abs(v[0] - x) > 0.01 || Math.Abs(v[1] - y) > 0.01 || d > 0.0001
                || Math.Abs(v[3] - scale) > Math.Max(0.0001, Math.Abs(scale) * 0.0001);
        }

        /// <summary>The title, the two sentences and the button the way switch asks, with their counts in them.</summary>
        public static string[] SwitchAsk(bool toShared, string frameShown, int frameBoxes, int sheetBoxes,
            int open, int closed)
        {
            int sheets = open + closed;
            string have = sheets + " sheet" + (sheets == 1 ? "" : "s");
            string going = (open > 0 ? open + " open here re-laid as each comes in front, one Ctrl+Z each" : "")
                + (open > 0 && closed > 0 ? "; " : "")
                + (closed > 0
                    ? closed + " closed wait in Health ▸ Bring the Title Blocks Up to Date (Write Them)" : "");
            // With no sheets the counted clauses are replaced outright, so the plural phrase never
            // reads "0 sheets: ".
            if (sheets == 0) going = "no sheet yet: every new sheet file takes " + (toShared ? "the frame" : "the whole block");
            if (toShared)
            {
                return new[] { "Switch to A Shared Frame",
                    "One frame file, *" + frameShown + "*, holds your block's lines, the logos and the words every sheet shares (" + frameBoxes + " box" + (frameBoxes == 1 ? "" : "es") + "). Each sheet attaches it as an overlay at its paper's corner and writes only its own words on top (" + sheetBoxes + " box" + (sheetBoxes == 1 ? "" : "es") + ": number, title, scale, revisions …).",
                    have + ": " + going + ". The revisions never live in the frame.",
                    "Switch to A Shared Frame" };
            }
            return new[] { "Switch to " + WayOwnWords,
                    "Every sheet takes your whole block again, with all its words written on it; the frame file *" + frameShown + "* is left where it is, attached by no sheet.",
                    have + ": " + going + ".",
                    "Switch to " + WayOwnWords };
        }

        /// <summary>The sentence a card carries about the way the sheets are written.</summary>
        public static string WayLine(bool shared, string frameShown)
        {
            if (!shared) return "Every sheet carries your whole office block, all its words written on it.";
            return "One frame file every sheet attaches, " + frameShown + "; each sheet writes only its own words on top.";
        }

        /// <summary>What a save promises afresh, at its wording.</summary>
        public static string SaveLine(string code, string readLine, string frameShown, int sheets)
        {
            return "Saved in " + (string.IsNullOrEmpty(code) ? "the project" : code) + "'s file · " + readLine
                + " · the frame " + frameShown + " is written now · " + sheets + " sheet" + (sheets == 1 ? "" : "s") + " see" + (sheets == 1 ? "s" : "") + " it";
        }

        /// <summary>The ledger's row for a sheet part left behind by a frame moved.</summary>
        public static Problem OffRow(string drawing, string path, IList<string> layouts)
        {
            // No layouts means no row; callers must cope with null.
            if (layouts == null || layouts.Count == 0) return null;
            // The key lowercases the path so one file named two ways gives one row, while the door
            // keeps the path as given for opening it.
            return new Problem
            {
                Producer = "tbwrite",
                Key = OffDoor + (path ?? "").ToLowerInvariant(),
                Sev = Severity.Decide,
                Rank = 26,
                Icon = "▭",
                Subject = drawing,
                What = OffHead,
                Text = drawing + " · " + OffHead + " · " + string.Join(", ", layouts.ToArray())
                    + ": the shared frame was moved, the sheet's own words stayed where they were",
                Fix = OffFix,
                FixWord = OffFix,
                FixDoor = OffDoor + path,
                Path = path,
                Locates = Locates.File
            };
        }

        /// <summary>Health's row while the frame file cannot be written.</summary>
        public static Problem WaitRow(string raw, string fileName)
        {
            bool held; string sig, words;
            ReadWait(raw, out held, out sig, out words);
            // The wait is read before the null check, which ReadWait already makes harmless for an
            // empty string.
            if (string.IsNullOrEmpty(raw)) return null;
            string head = held ? WaitHead : NotHead;
            return new Problem
            {
                Producer = "tbwrite",
                Key = "tbwrite:framewait",
                Sev = Severity.Decide,
                Rank = 29,
                Icon = "▭",
                Subject = head,
                What = fileName ?? "",
                Text = head + " · " + (words.Length > 0 ? words : (fileName ?? "the frame file") + " was not written"),
                Fix = "Try Now",
                FixWord = "Try Now",
                FixDoor = FrameDoor,
                Locates = Locates.Nowhere
            };
        }
    }
}
