/*
 * Compares a stored run with the drawing and plans how to rebuild it while keeping the user's hand
 * edits. Edits walks the record's pieces and asks the caller's now callback what each looks like
 * at present. It returns HandEdit entries for pieces that are left out, changed to another type,
 * or moved beyond a tolerance, and Words turns that list into a sentence. Plan takes the record, a
 * freshly computed RunResult and those edits, and returns RelayStep instructions matched by piece
 * Key. Stale tells whether the run's edges are gone or changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// Reports one stored piece as the now callback sees it. StandIn, when set for an absent piece,
    /// makes Edits report a swap to that handle.
    /// </summary>
    public sealed class PieceNow
    {
        public bool Present;
        public double X;
        public double Y;
        public string TypeKey = "";
        public string StandIn = "";
        public string Words = "";
    }

    /// <summary>
    /// Number is the one-based place of Piece in the record's list. AlongU and AcrossU are filled
    /// only for Moved, and NowKey and NowName only for Swapped.
    /// </summary>
    public sealed class HandEdit
    {
        public RunRecordPiece Piece;
        public int Number;
        public EditKind Kind;
        public double AlongU;
        public double AcrossU;
        public string NowKey = "";
        public string NowHandle = "";
        public string NowName = "";
    }

    /// <summary>
    /// Lay uses Letter, X, Y and NewPiece; Move uses Handle, X, Y and NewPiece; Erase uses Handle
    /// only; KeepOut carries only NewPiece.
    /// </summary>
    public sealed class RelayStep
    {
        public RelayDo Do;
        public int Letter;
        public double X;
        public double Y;
        public RunRecordPiece NewPiece;
        public string Handle = "";
    }

    public static class RunRelay
    {
        public static List<HandEdit> Edits(RunRecord rec, Func<RunRecordPiece, PieceNow> now, double tolU)
        {
            var edits = new List<HandEdit>();
            if (rec == null)
                return edits;
            // The counter advances for every piece, left-out ones included, so Number always
            // matches the piece's place in the record.
            int number = 0;
            foreach (var p in rec.Pieces)
            {
                number++;
                // A piece already marked Out is reported as left out without consulting the
                // callback.
                if (p.Out)
                {
                    edits.Add(new HandEdit { Piece = p, Number = number, Kind = EditKind.LeftOut });
                    continue;
                }
                PieceNow cur = now != null ? now(p) : null;
                // A null callback or a null result counts as absent, so with no callback every
                // piece becomes LeftOut.
                if (cur == null || !cur.Present)
                {
                    if (cur != null && !string.IsNullOrEmpty(cur.StandIn))
                        edits.Add(new HandEdit { Piece = p, Number = number, Kind = EditKind.Swapped, NowKey = cur.TypeKey, NowHandle = cur.StandIn, NowName = cur.Words });
                    else
                        edits.Add(new HandEdit { Piece = p, Number = number, Kind = EditKind.LeftOut });
                    continue;
                }
                string wanted = rec.LetterKey(p.Letter);
                // A type mismatch is reported only when both keys are known. It does not end the
                // checks, so the same piece can also get a Moved edit.
                if (!string.IsNullOrEmpty(cur.TypeKey) && !string.IsNullOrEmpty(wanted)
                    && !string.Equals(cur.TypeKey, wanted, StringComparison.Ordinal))
                    edits.Add(new HandEdit { Piece = p, Number = number, Kind = EditKind.Swapped, NowKey = cur.TypeKey, NowHandle = p.Handle, NowName = cur.Words });
                double dx = cur.X - p.X;
                double dy = cur.Y - p.Y;
                if (Math.Sqrt(dx * dx + dy * dy) > tolU)
                {
                    // The offset is turned into the piece's own frame, along its angle and
                    // perpendicular to it. At 90 degrees, dx 0 and dy 2 give along 2 and across 0.
                    double rad = p.AngleDeg * Math.PI / 180d;
                    double cos = Math.Cos(rad);
                    double sin = Math.Sin(rad);
                    edits.Add(new HandEdit
                    {
                        Piece = p,
                        Number = number,
                        Kind = EditKind.Moved,
                        AlongU = dx * cos + dy * sin,
                        AcrossU = -dx * sin + dy * cos,
                        NowHandle = p.Handle,
                    });
                }
            }
            return edits;
        }

        public static string Words(List<HandEdit> edits, string noun, Func<double, string> len)
        {
            if (edits == null || edits.Count == 0)
                return "This run has no hand edits.";
            noun = string.IsNullOrEmpty(noun) ? "piece" : noun;
            var said = new List<string>();
            foreach (var e in edits)
            {
                string text = noun + " " + e.Number.ToString() + " ";
                if (e.Kind == EditKind.LeftOut)
                {
                    text += "erased";
                }
                else if (e.Kind == EditKind.Swapped)
                {
                    text = text + "changed to " + (string.IsNullOrEmpty(e.NowName) ? "another type" : e.NowName);
                }
                else
                {
                    var moves = new List<string>();
                    // Components under 1e-9 are left out of the wording. A negative along distance
                    // is said as "back", with its absolute value formatted by len.
                    if (Math.Abs(e.AlongU) > 1e-09)
                        moves.Add(len(Math.Abs(e.AlongU)) + (e.AlongU >= 0d ? " along" : " back"));
                    if (Math.Abs(e.AcrossU) > 1e-09)
                        moves.Add(len(Math.Abs(e.AcrossU)) + " across");
                    text = text + "moved " + string.Join(" and ", moves);
                }
                said.Add(text);
            }
            // The count is of edits, not pieces: a piece that is both swapped and moved adds two.
            return "This run has " + edits.Count.ToString() + " hand edit" + (edits.Count == 1 ? "" : "s") + ": " + string.Join(", ", said) + ".";
        }

        public static List<RelayStep> Plan(RunRecord rec, RunResult fresh, List<HandEdit> edits, bool keep)
        {
            var steps = new List<RelayStep>();
            // When two record pieces share a Key, the first one is the piece matched.
            var oldByKey = new Dictionary<string, RunRecordPiece>(StringComparer.Ordinal);
            foreach (var p in rec.Pieces)
            {
                if (!oldByKey.ContainsKey(p.Key))
                    oldByKey[p.Key] = p;
            }
            // Edits are grouped by the piece object they came from, by reference, so they must
            // have been computed from this same record.
            var editsByPiece = new Dictionary<RunRecordPiece, List<HandEdit>>();
            foreach (var e in edits ?? new List<HandEdit>())
            {
                List<HandEdit> list;
                if (!editsByPiece.TryGetValue(e.Piece, out list))
                    editsByPiece[e.Piece] = list = new List<HandEdit>();
                list.Add(e);
            }
            var matched = new HashSet<string>(StringComparer.Ordinal);
            // rec and fresh must be non-null. Steps come out in fresh-piece order, followed by
            // erasures of old pieces the fresh run no longer has.
            foreach (RunPiece fp in fresh.Pieces)
            {
                var np = new RunRecordPiece
                {
                    Station = fp.Station,
                    Side = fp.Side,
                    Row = fp.Row,
                    Letter = fp.Letter,
                    Mid = fp.Mid,
                    X = fp.X,
                    Y = fp.Y,
                    AngleDeg = fp.AngleDeg,
                    Chainage = fp.Chainage,
                    RotDeg = fp.RotDeg,
                };
                RunRecordPiece old;
                if (!oldByKey.TryGetValue(np.Key, out old))
                {
                    steps.Add(new RelayStep { Do = RelayDo.Lay, Letter = np.Letter, X = np.X, Y = np.Y, NewPiece = np });
                    continue;
                }
                matched.Add(np.Key);
                List<HandEdit> its;
                editsByPiece.TryGetValue(old, out its);
                HandEdit erased = its != null ? its.FirstOrDefault(x => x.Kind == EditKind.LeftOut) : null;
                HandEdit moved = its != null ? its.FirstOrDefault(x => x.Kind == EditKind.Moved) : null;
                HandEdit swapped = its != null ? its.FirstOrDefault(x => x.Kind == EditKind.Swapped) : null;
                // A left-out piece, including one already Out in the record, stays out when keep
                // is set: it is recorded with Out and nothing is drawn. Without keep it is laid
                // again.
                if (erased != null)
                {
                    if (keep)
                    {
                        np.Out = true;
                        steps.Add(new RelayStep { Do = RelayDo.KeepOut, NewPiece = np });
                    }
                    else
                    {
                        steps.Add(new RelayStep { Do = RelayDo.Lay, Letter = np.Letter, X = np.X, Y = np.Y, NewPiece = np });
                    }
                    continue;
                }
                string handle = swapped != null ? swapped.NowHandle : old.Handle;
                // Without keep, a swapped piece is erased by its current handle and laid again by
                // the rule. With keep it falls through, and the swapped object is moved instead.
                if (swapped != null && !keep)
                {
                    steps.Add(new RelayStep { Do = RelayDo.Erase, Handle = handle });
                    steps.Add(new RelayStep { Do = RelayDo.Lay, Letter = np.Letter, X = np.X, Y = np.Y, NewPiece = np });
                    continue;
                }
                double x0 = np.X;
                double y0 = np.Y;
                // The hand offset is reapplied in the fresh piece's frame, so it turns with the
                // run: at angle 0, along 2 and across 1 add 2 to X and 1 to Y. Without keep the
                // offset is dropped.
                if (keep && moved != null)
                {
                    double rad = np.AngleDeg * Math.PI / 180d;
                    double cos = Math.Cos(rad);
                    double sin = Math.Sin(rad);
                    x0 += moved.AlongU * cos - moved.AcrossU * sin;
                    y0 += moved.AlongU * sin + moved.AcrossU * cos;
                }
                np.Handle = handle;
                steps.Add(new RelayStep { Do = RelayDo.Move, Handle = handle, X = x0, Y = y0, NewPiece = np });
            }
            // Old pieces whose Key the fresh run lacks are erased, unless they were out or erased
            // by hand and so have nothing drawn.
            foreach (var p in rec.Pieces)
            {
                if (matched.Contains(p.Key) || p.Out)
                    continue;
                List<HandEdit> its;
                editsByPiece.TryGetValue(p, out its);
                if (its != null && its.Any(x => x.Kind == EditKind.LeftOut))
                    continue;
                HandEdit swapped = its != null ? its.FirstOrDefault(x => x.Kind == EditKind.Swapped) : null;
                string handle = swapped != null ? swapped.NowHandle : p.Handle;
                // An empty handle gives no Erase step.
                if (!string.IsNullOrEmpty(handle))
                    steps.Add(new RelayStep { Do = RelayDo.Erase, Handle = handle });
            }
            return steps;
        }

        public static string Stale(RunRecord rec, string edgePrintNow, bool edgeThere, string otherPrintNow, bool otherThere)
        {
            // Null means nothing changed or there is no record. "missing" is checked before
            // "moved", and the second edge counts only when the record names one.
            if (rec == null)
                return null;
            if (!edgeThere)
                return "missing";
            if (!string.IsNullOrEmpty(rec.OtherHandle) && !otherThere)
                return "missing";
            // Prints are compared as exact ordinal strings, with a null current print treated as
            // "".
            if (!string.Equals(rec.EdgePrint, edgePrintNow ?? "", StringComparison.Ordinal))
                return "moved";
            if (!string.IsNullOrEmpty(rec.OtherHandle)
                && !string.Equals(rec.OtherPrint, otherPrintNow ?? "", StringComparison.Ordinal))
                return "moved";
            return null;
        }
    }
}
