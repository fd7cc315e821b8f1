using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using ClosedXML.Excel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Core
{
    // ALLAVIA-137 — a finished brick area, named: the sum of the bricks it is
    // paved in, and how it is laid. Carries no AutoCAD reference.
    public sealed class ThisArea
    {
        public string Handle;             // the closed pline
        public string Drawing;            // its own drawing
        public string Unit = "m²";
        public double Area;               // the bricks, summed, net
        public bool Unread;               // one of the bricks would not say
        public bool Laid;                 // whether the area was paved
        public bool LaidChanged;         // its hatch was changed by hand
        public string LaidAs;             // the laying wording, when it was
        public long Pieces, Cut;          // Pieces is what it would price by
        public int FloorAreas = 1;        // the areas sharing one floor
        public bool Estimated;
        public string Joint;              // "one" or "two"
        public double Gap;
        public string Dir;                // 0, 90, 45, edge, custom or hand
        public string Start;              // edge, point, centred, best or hand
        public double DirValue;

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // The card's rows — the Area row, how it is laid and, when laid, its
        // joint, direction and floor, then its drawing — as string pairs.
        public System.Collections.Generic.List<string[]> Rows()
        {
            var rows = new System.Collections.Generic.List<string[]>();
            // Area and Laid always appear; Joint, Direction and Floor appear only when the area is
            // laid.
            rows.Add(new[] { "Area", Count() });
            rows.Add(new[] { "Laid", LaidWords() });
            if (Laid)
            {
                rows.Add(new[] { "Joint", JointWords(Joint, Gap) });
                rows.Add(new[] { "Direction", DirWords(Dir, DirValue) + " · start " + StartWords(Start) });
                // FloorAreas counts this area too, so 3 reads "One floor with 2 other areas" and 1
                // adds no row.
                if (FloorAreas > 1) rows.Add(new[] { "Floor", "One floor with " + (FloorAreas - 1) + " other area" + (FloorAreas - 1 == 1 ? "" : "s") });
            }
            rows.Add(new[] { "Drawing", string.IsNullOrEmpty(Drawing) ? "this drawing" : Drawing });
            return rows;
        }

        // Numbers to one decimal, and the joint in operator words.
        private static string N(double v) { return (Math.Round(v * 10) / 10).ToString("0.#", Inv); }
        public static string JointWords(string joint, double gap)
        {
            // Anything other than "two", null included, reads as one line and shows no gap.
            return joint == "two" ? "Two Lines · " + Types.MadeUnits.Said(gap) + " gap" : "One Line";
        }

        // The direction and the start as words, for the card and the list.
        public static string DirWords(string dir, double value)
        {
            // A null direction reads as 0°, while an unknown one is shown as it was stored.
            switch (dir ?? "0")
            {
                case "0": return "0°"; case "90": return "90°"; case "45": return "45°";
                case "edge": return "Along an Edge";
                case "custom": return "Custom · " + N(value) + "°";
                case "hand": return "By Hand · " + N(value) + "°";
                default: return dir;
            }
        }

        public static string StartWords(string start)
        {
            // A null start reads as Edge; an unknown one is shown as stored.
            switch (start ?? "edge")
            {
                case "edge": return "Edge"; case "point": return "Point";
                case "centred": return "Centred"; case "best": return "Best Cuts"; case "hand": return "By Hand";
                default: return start;
            }
        }

        // The count, for the card — dashed when any brick would not say what
        // its area is.
        public string Count()
        {
            // When any brick did not report its area the sum is dashed, so a partial figure is
            // never shown as the whole.
            return (Unread ? "—" : N(Area)) + " " + (Unit ?? "m²");
        }

        // How it is laid, for the list and the card both — one home for the words.
        public string LaidWords()
        {
            if (!Laid) return LaidChanged
                ? "Its hatch was changed by hand — it counts as a Hatch"
                : "Not laid — it draws as the variant's hatch";
            string words = "At true size";
            if (!string.IsNullOrEmpty(LaidAs)) words += " · " + LaidAs;
            // The cut count appears only on an exact count; an estimate shows "≈" and no cut
            // figure.
            if (Pieces > 0) words += " · " + (Estimated ? "≈ " : "") + Pieces.ToString("#,0", Inv)
                + " pieces" + (Estimated ? "" : " (" + Cut.ToString("#,0", Inv) + " cut)");
            return words;
        }
    }

    // The piece handle a right-click last sent, taken once by the next
    // placement in the same drawing within five seconds.
    public static class PlacedPick { static string _handle; static string _doc; static int _tick; static readonly object Gate = new object();
        // Right-click remembers the handle it sent; the next placement takes it —
        // never an older one.
        public static void Remember(string docName, string handle){lock(Gate){_doc = docName; _handle = handle; _tick = Environment.TickCount;}}
        public static string Take(string docName)
        {
            lock (Gate)
            {
                // The slot is cleared before any check, so a stale or foreign pick is dropped and
                // never served to a later placement.
                string h = _handle, d = _doc; int at = _tick;
                _handle = null; _doc = null;
                if (string.IsNullOrEmpty(h)) return null;
                // TickCount subtraction stays correct across its wraparound, so the five-second
                // window holds across the wrap.
                if (Environment.TickCount - at > 5000) return null;
                return string.Equals(d ?? "", docName ?? "", StringComparison.OrdinalIgnoreCase) ? h : null;
            }
        }
    }

    // ALLAVIA-138 — what the last Manage-This-One pick read, remembered once at
    // the pick and taken once by the create, so a later create of any other
    // family is untouched.
    public static class ThisOnePick
    {
        public sealed class Picked
        {
            public string DocName = "", Drawing = "", ItemId = "";
            public System.Collections.Generic.List<LandscapeSuite.Core.Types.PieceOwn> Pieces = new System.Collections.Generic.List<LandscapeSuite.Core.Types.PieceOwn>();
            public System.Collections.Generic.List<string> Usages = new System.Collections.Generic.List<string>();
            public string Footing = "";
        }
        static Picked _last;
        static DateTime _at;
        internal static void Remember(Document doc, ObjectId[] ids, string itemId)
        {
            // The old pick is cleared first, so a pick that fails to read leaves nothing behind
            // for a later create.
            _last = null;
            if (doc == null || ids == null || ids.Length == 0 || string.IsNullOrEmpty(itemId)) return;
            var p = Read(doc, ids.Select(i => i.Handle.ToString()).ToList(), itemId, true);
            if (p == null || p.Pieces.Count == 0) return;
            _last = p; _at = DateTime.UtcNow;
        }
        // A read of pieces already known by handle: each owned piece of the
        // item with its usages, and a lone furnishing's footing. Inside an
        // outer operation no read lock is taken.
        public static Picked Read(Document doc, IList<string> handles, string itemId, bool inside)
        {
            if (doc == null || handles == null || handles.Count == 0) return null;
            // Outside an outer operation the read gives up while the guard holds, returning null
            // rather than waiting.
            if (!inside && RedoGuard.Holds()) return null;
            var p = new Picked { DocName = doc.Name ?? "", ItemId = itemId ?? "" };
            try { p.Drawing = System.IO.Path.GetFileNameWithoutExtension(doc.Name ?? ""); } catch { p.Drawing = ""; }
            // A null in a using statement is allowed, so inside an outer operation no lock is
            // taken and none is released.
            using (inside ? null : UndoGroup.ReadLock(doc))
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                var ids = LandscapeSuite.Drawing.Types.SizeFollow.ByHandles(doc.Database, handles);
                foreach (var own in LandscapeSuite.Drawing.Types.PieceAct.Read(doc, t, ids))
                {
                    // An empty item id keeps every piece the handles read.
                    if (string.IsNullOrEmpty(itemId) || string.Equals(own.ItemId, itemId, StringComparison.OrdinalIgnoreCase))
                    { p.Pieces.Add(own); p.Usages.Add(UsageNames(own.Usage)); }
                }
                // The footing is read only for a single furnishing that is not a run.
                if (p.Pieces.Count == 1 && p.Pieces[0].Domain == "furn" && !p.Pieces[0].IsRun)
                {
                    var fx = LandscapeSuite.Drawing.Types.SizeFollow.ByHandles(doc.Database, new[] { p.Pieces[0].Handle });
                    if (fx.Count == 1) p.Footing = LandscapeSuite.Drawing.Parts.FurnFixAct.WordsFor(doc.Database, t, fx[0]) ?? "";
                }
                t.Commit();
            }
            return p;
        }
        static string UsageNames(IList<string> ids)
        {
            if (ids == null || ids.Count == 0) return "";
            try
            {
                var all = Data.Db.Usages(true) ?? new System.Collections.Generic.List<Data.Usage>();
                return string.Join(" + ", ids.Select(id =>
                {
                    var u = all.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                    // An id missing from the usage list is named as unknown rather than dropped,
                    // so the usage count stays right.
                    return u != null ? u.Name : "a usage no list has";
                }).ToArray());
            }
            catch { return string.Join(" + ", ids.ToArray()); }
        }
        public static Picked TakeFor(string itemId)
        {
            var p = _last;
            if (p == null) return null;
            // After 15 seconds the pick is dropped whatever item asks for it.
            if ((DateTime.UtcNow - _at).TotalSeconds > 15) { _last = null; return null; }
            // A create for a different item still takes the pick within the first 5 seconds; after
            // that, a mismatched create leaves it in place for the matching one.
            if (!string.Equals(p.ItemId, itemId ?? "", StringComparison.OrdinalIgnoreCase)
                && (DateTime.UtcNow - _at).TotalSeconds > 5) return null;
            _last = null;
            return p;
        }
    }}
