using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// The car park frame's grips: two overrules on car park frames (filtered by their XData), a
    /// remembered grip move per frame, and the relay of the car park after a frame drag — rows,
    /// entry and end cuts follow the grip that was moved, in one transaction.
    /// </summary>
    public static class CarParkGrips
    {
        static FrameGrips   _grips;
        static FrameClose   _close;
        static bool         _on;
        internal static bool Busy;

        public static void Ensure()
        {
            // Calling this again once the overrules are on adds nothing; after a failure, _on
            // stays false and the next call tries again.
            if (_on) return;
            try
            {
                RXClass cls = RXObject.GetClass(typeof(Polyline));
                _grips  = new FrameGrips();
                // Both overrules act only on polylines carrying "LS_CARPARK" XData, so other
                // polylines keep their default grips.
                _grips.SetXDataFilter("LS_CARPARK");
                _close  = new FrameClose();
                _close.SetXDataFilter("LS_CARPARK");
                Overrule.AddOverrule(cls, _grips, false);
                Overrule.AddOverrule(cls, _close, false);
                Overrule.Overruling = true;
                _on = true;
            }
            catch (System.Exception ex)
            {
                Fault.Note("CarParkGrips.Ensure — the car park's grips are not on (the frame's own grips still work; Health says Out of Date after a drag)", ex);
            }
        }

        public static void Remove()
        {
            if (!_on) return;
            RXClass cls = RXObject.GetClass(typeof(Polyline));
            try { Overrule.RemoveOverrule(cls, _grips); } catch { }
            try { Overrule.RemoveOverrule(cls, _close); } catch { }
            // The overrules are taken off but Overrule.Overruling is left on, since other
            // overrules may still use it.
            _on = false;
        }

        // ---- relay-after-drag: the remembered grip move per frame ----

        /// <summary>One remembered grip move, pending its relay after the drag.</summary>
        internal sealed class Move
        {
            public int             End;       // with kind "r": the row end that was pulled
            public Point3d         To;        // where the grip was dragged to (drawing units)
            /// <summary>
            /// A move older than 30 seconds is dropped by HasPending as an abandoned drag.
            /// </summary>
            public DateTime        At;        // when the drag happened — a pending move is only honoured promptly
            public string          Kind = ""; // "" frame move; "e" entry; "d" dead end; "r" row end
            public string          Row = "";  // with kind "r": the row's letter
        }

        static readonly Dictionary<ObjectId, Move> _pending = new Dictionary<ObjectId, Move>();

        internal static void SetPending(ObjectId id, Move m)
        { lock (_pending) _pending[id] = m; }

        internal static bool HasPending(ObjectId id)
        {
            lock (_pending)
            {
                Move m;
                if (!_pending.TryGetValue(id, out m)) return false;
                // A stale move is deleted here, so it cannot steer a later, unrelated relay.
                if ((DateTime.UtcNow - m.At).TotalSeconds > 30)   // an abandoned drag
                { _pending.Remove(id); return false; }
                return true;
            }
        }

        /// <summary>
        /// A move is taken only once; a second call for the same frame gets null.
        /// </summary>
        internal static Move TakePending(ObjectId id)
        {
            lock (_pending)
            {
                Move m;
                if (_pending.TryGetValue(id, out m)) { _pending.Remove(id); return m; }
                return null;
            }
        }

        /// <summary>True while AutoCAD's own grip stretch is running (read from CMDNAMES).</summary>
        internal static bool InGripStretch()
        {
            try
            {
                string names = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES") as string;
                // CMDNAMES may list nested commands, so the grip stretch is looked for anywhere in
                // the list, ignoring case.
                return names != null && names.ToUpperInvariant().Contains("GRIP_STRETCH");
            }
            catch { return false; }
        }

        /// <summary>The frame's XData words when it is a car park frame ("R:frame" among them),
        /// else null. With grips, the stored grip words replace the grip words of the XData.</summary>
        internal static List<string> FrameWords(DBObject o, bool withGrips = true)
        {
            using (ResultBuffer rb = o.GetXDataForApplication("LS_CARPARK"))
            {
                if (rb == null) return null;
                List<string> words = new List<string>();
                foreach (TypedValue v in rb)
                    if (v.TypeCode == 1000) words.Add(v.Value as string ?? "");
                // Car park entities that are not frames carry the same XData name, so only a word
                // list holding "R:frame" is treated as a frame.
                if (!words.Contains("R:frame")) return null;
                List<string> grips = withGrips ? StoredWords(o) : null;
                if (grips == null) return words;
                // Stored grip words replace the XData grip words entirely, rather than adding to
                // them.
                words.RemoveAll(w => CarParkGripWords.IsGrip(w));
                words.AddRange(grips);
                return words;
            }
        }

        /// <summary>The grip words stored in the frame's extension dictionary, or null.</summary>
        internal static List<string> StoredWords(DBObject o)
        {
            try
            {
                if (o == null || o.Database == null) return null;
                ObjectId extId = o.ExtensionDictionary;
                if (extId.IsNull || extId.IsErased) return null;
                // An open-close transaction is used so this read works inside or outside any
                // transaction the caller holds.
                using (OpenCloseTransaction tr = o.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    DBDictionary ext = tr.GetObject(extId, OpenMode.ForRead) as DBDictionary;
                    if (ext == null || !ext.Contains("LS_CARPARK_GRIPS")) return null;
                    Xrecord xr = tr.GetObject(ext.GetAt("LS_CARPARK_GRIPS"), OpenMode.ForRead) as Xrecord;
                    List<string> words = new List<string>();
                    if (xr != null && xr.Data != null)
                        using (ResultBuffer rb = xr.Data)
                            foreach (TypedValue v in rb)
                                if (v.TypeCode == (short)DxfCode.Text) words.Add(v.Value as string ?? "");
                    tr.Commit();
                    return words;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("CarParkGrips.StoredWords", ex);
                return null;
            }
        }

        internal static bool Pt(string s, double z, out Point3d p)
        {
            p = Point3d.Origin;
            // Expects exactly "x,y" in invariant culture, for example "12.5,-3"; z is supplied by
            // the caller. On failure p is the origin.
            string[] b = (s ?? "").Split(',');
            double x, y;
            if (b.Length != 2 || !double.TryParse(b[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                || !double.TryParse(b[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)) return false;
            p = new Point3d(x, y, z);
            return true;
        }

        /// <summary>The relay after a frame edit: the remembered grip move becomes a change to the
        /// car park's spec or edits, the car park is laid again in one transaction, and the result
        /// is mirrored and reported.</summary>
        internal static void RelayAfterDrag(Database db, ObjectId frameId, bool frameMoved)
        {
            // Busy is set for the whole relay and cleared in finally, even when it throws, so
            // other code can tell a relay from a user edit.
            Busy = true;
            List<string> said = new List<string>();
            CarParkRelayed r = null;
            string word = "laid again to its moved frame";
            try
            {
                Move pend = TakePending(frameId);
                // A dead end drag changes nothing: only a hint is given, and a relay runs only if
                // the frame itself also moved.
                if (pend != null && pend.Kind == "d")
                {
                    said.Add("a dead end's grip shows what each way costs — right-click the car park ▸ Dead Ends to switch Turning Head and Loop.");
                    pend = null;
                    if (!frameMoved) { Say(db, null, said, word); return; }
                }
                double mm = ThumbnailService.MmPerUnitOf(db);
                if (!(mm > 0)) mm = 1;
                CarParkChange change = new CarParkChange();
                if (pend != null && pend.Kind == "e")
                {
                    // Grip points are in drawing units and the spec is in millimetres; for
                    // example, at 1000 mm per unit, X 12 becomes 12000.
                    LandscapeSuite.Core.Lay.LayPt to = new LandscapeSuite.Core.Lay.LayPt(pend.To.X * mm, pend.To.Y * mm);
                    change.Spec = delegate (CarParkSpec s) { CarParkLive.MoveEntry(s, to); };
                    word = "laid again to its moved entry";
                }
                else if (pend != null && pend.Kind == "r")
                {
                    LandscapeSuite.Core.Lay.LayPt at = new LandscapeSuite.Core.Lay.LayPt(pend.To.X * mm, pend.To.Y * mm);
                    string row = pend.Row;
                    int end = pend.End;
                    change.Edits = delegate (CarParkEdits e)
                    {
                        // Only one cut is kept per row end; a new pull replaces the earlier one.
                        e.Cuts.RemoveAll(c => c.Row == row && c.End == end);
                        e.Cuts.Add(new CarParkRowCut { Row = row, End = end, At = at });
                    };
                    word = row + "'s end pulled in";
                }
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline f = tr.GetObject(frameId, OpenMode.ForRead) as Polyline;
                    // A frame with no id, or an object that is not a polyline, skips the relay but
                    // still commits and reports.
                    string id = f == null ? "" : CarParkRelay.IdOf(f);
                    if (id.Length > 0) r = CarParkRelay.Replace(db, tr, id, change, said);
                    if (r != null && r.Ok) CarParkRelay.MirrorIn(db, tr, id, r.Result);
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("CarParkGrips — the car park was not laid again after the drag", ex);
                said.Add("the car park was not laid again after the drag (" + ex.Message + ") — Health lists it Out of Date; Re-Lay lays it.");
            }
            finally { Busy = false; }
            // The report runs after Busy is cleared, whether the relay worked, failed or was
            // skipped.
            Say(db, r, said, word);
        }

        /// <summary>Report the relay on the editor's prompt line.</summary>
        static void Say(Database db, CarParkRelayed r, List<string> said, string word)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.GetDocument(db);
                if (doc == null) return;
                CarParkRelay.Report(doc.Editor, r, said, word, ThumbnailService.MmPerUnitOf(db), ThumbnailService.UnitShortOf(db));
            }
            catch { }
        }
    }

    /// <summary>
    /// A grip of the car park frame, with the job it does and the tooltip that says it.
    /// </summary>
    internal sealed class CarParkGrip : GripData
    {
        public int    End;
        public string Kind = "";   // the grip's job; "" a corner
        public string Row = "";    // the row the grip belongs to, where it has one
        public string Tip  = "";
        public override string GetTooltip()
        {
            // A tooltip failure must not reach the grip display, so an empty tip is returned
            // instead.
            try { return Tip; }
            catch { return ""; }
        }
    }
}
