using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing.CarParks
{
    // ---------------------------------------------------------------------
    // Moving the car park's PARTS while it IS the plan -- dragging a grip
    // moves it and the parking lays again, this time around that place.
    //
    // WHAT THE PARTS ARE (each one earns its own grip):
    //
    //     the entry, along the outline -- the crossover and the sight
    //         triangle move with it;
    //     a row's start or end -- the bays past it leave the row;
    //     a dead end -- how it is laid, and what that costs, are said
    //         beside the grip.
    //
    // HOW: a GripOverrule adds these grips to the frame's polyline, each
    // read from the words the build wrote for that frame. A drag of one of
    // them is recorded as a pending move; the re-lay is asked for from
    // ObjectOverrule.Close, once AutoCAD has finished closing the outline.
    // ---------------------------------------------------------------------
    internal sealed class FrameGrips : GripOverrule
    {
        public override void GetGripPoints(Entity entity, GripDataCollection grips,
            double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            // The base grips go in first; if the base fails, no car park grips are added, so the
            // outline never shows them without its own.
            try
            {
                base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            }
            catch (System.Exception e) { Fault.Note("CarParkGrips.GetGripPoints (base)", e); return; }

            try
            {
                Polyline pl = entity as Polyline;
                if (pl == null) return;
                // The true argument is not explained here; only a null result is acted on, meaning
                // the outline is not a car park frame.
                List<string> words = CarParkGrips.FrameWords(pl, true); // null: not a car park
                if (words == null) return;
                // Every grip point is lifted to the polyline's elevation, so the grips sit in the
                // outline's plane.
                double elev = pl.Elevation;
                // A dead end's cost, read ahead of the grips: the grip NAMES
                // itself with it, if the parking is laid as a dead end.
                string cost = "";
                // A separate pass, because the cost word may come after the dead-end word; if
                // several are written, the last one wins.
                foreach (string w in words)
                    if (w.StartsWith("G:c:", StringComparison.Ordinal))
                        cost = w.Substring("G:c:".Length);
                foreach (string w in words)
                {
                    Point3d at;
                    if (w.StartsWith("G:e:", StringComparison.Ordinal))
                    {
                        if (!CarParkGrips.Pt(w.Substring("G:e:".Length), elev, out at)) continue;
                        CarParkGrip g = new CarParkGrip();
                        g.Kind = "e";
                        g.GripPoint = at;
                        g.Tip = "The entry · drag it along the outline: the car park lays again, its crossover and sight triangle move with it";
                        grips.Add(g);
                    }
                    else if (w.StartsWith("G:r:", StringComparison.Ordinal))
                    {
                        string[] p = w.Substring("G:r:".Length).Split(':');
                        int end;
                        // A row word needs exactly three parts, row name, end and point; a
                        // malformed word yields no grip, and the other grips still do.
                        if (p.Length != 3 || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out end)
                            || !CarParkGrips.Pt(p[2], elev, out at)) continue;
                        CarParkGrip g = new CarParkGrip();
                        g.Kind = "r"; g.Row = p[0]; g.End = end;
                        g.GripPoint = at;
                        // An end of 0 reads as the start; any other number reads as the end.
                        g.Tip = p[0] + "'s " + (end == 0 ? "start" : "end")
                            + " · drag it in: the bays past it leave the row, each named";
                        grips.Add(g);
                    }
                    else if (w.StartsWith("G:d:", StringComparison.Ordinal)
                        && CarParkGrips.Pt(w.Substring("G:d:".Length), elev, out at))
                    {
                        CarParkGrip g = new CarParkGrip();
                        g.Kind = "d";
                        g.GripPoint = at;
                        g.Tip = DeadTip(cost);
                        grips.Add(g);
                    }
                }
            }
            catch (System.Exception e) { Fault.Note("CarParkGrips.GetGripPoints", e); }
        }

        // What a dead end costs, in its grip's tip. A cost the build did not
        // write, or could not read, is simply not said -- the tip is never wrong.
        private static string DeadTip(string cost)
        {
            // The cost reads as turn, loop, net and then the layout in use, for example
            // "3,2,-1,loop": three dead ends laid as a Loop, a Turning Head costs 2 bays, and a
            // Loop does not fit.
            string[] p = (cost ?? "").Split(',');
            int turn, loop, net;
            if (p.Length < 4 || !int.TryParse(p[0], out turn)
                || !int.TryParse(p[1], out loop) || !int.TryParse(p[2], out net))
                return "A dead end";
            // Any layout word other than "loop" is shown as a Turning Head.
            string now = p[3] == "loop" ? "a Loop" : "a Turning Head";
            return "A dead end (" + turn + " in all), laid with " + now
                + " · Turning Head −" + loop + " bays · Loop "
                + (net >= 0 ? "−" + net + " bays" : "does not fit") + " · right-click the car park ▸ Dead Ends to switch";
        }

        // A grip drag: each car park grip becomes a pending move for its
        // outline, to be laid again when the outline closes. Other grips are
        // passed to the base; if the sorting fails, all of them are.
        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips,
            Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            GripDataCollection kept = null;
            try
            {
                kept = new GripDataCollection();
                foreach (GripData g in grips)
                {
                    CarParkGrip cpg = g as CarParkGrip;
                    if (cpg == null) { kept.Add(g); continue; } // not a car park grip
                    // A car park grip is dropped, neither recorded nor given to the base, when the
                    // outline has no id, is not open for write, or a re-lay is already running.
                    if (entity.ObjectId.IsNull || !entity.IsWriteEnabled || CarParkGrips.Busy) continue;
                    CarParkGrips.SetPending(entity.ObjectId,
                        new CarParkGrips.Move { Kind = cpg.Kind, Row = cpg.Row, End = cpg.End,
                                                 To = cpg.GripPoint + offset, At = DateTime.UtcNow });
                }
            }
            catch (System.Exception e) { Fault.Note("CarParkGrips.MoveGripPointsAt", e); kept = null; }
            try
            {
                // A null kept list means the sorting threw partway, so the base gets every grip,
                // car park grips included; when every grip was a car park grip, the base is not
                // called at all.
                if (kept == null) base.MoveGripPointsAt(entity, grips, offset, bitFlags);
                else if (kept.Count > 0) base.MoveGripPointsAt(entity, kept, offset, bitFlags);
            }
            catch (System.Exception e) { Fault.Note("CarParkGrips.MoveGripPointsAt (base)", e); }
        }
    }

    // A frame's outline being closed. When a grip drag moved one of its
    // parts, the frame's parking is rebuilt around that part.
    internal sealed class FrameClose : ObjectOverrule
    {
        public override void Close(DBObject dbObject)
        {
            bool relay = false;
            bool modified = false;
            ObjectId id = ObjectId.Null;
            Database db = null;
            try
            {
                // Only a real close of a stored, live outline, opened for write, counts; undo, a
                // new object and a close during a re-lay are left alone, so the re-lay cannot
                // start itself again.
                if (!CarParkGrips.Busy && dbObject.IsWriteEnabled && dbObject.IsReallyClosing
                    && !dbObject.IsUndoing && !dbObject.IsErased && !dbObject.IsNewObject
                    && dbObject.Database != null && !dbObject.ObjectId.IsNull)
                {
                    // Read before base.Close, while the object is still open.
                    modified = dbObject.IsModifiedGraphics;
                    // Looked at only when the polyline was really changed,
                    // or when a grip move is still pending for it.
                    if ((modified || CarParkGrips.HasPending(dbObject.ObjectId))
                        && CarParkGrips.InGripStretch()
                        && CarParkGrips.FrameWords(dbObject, false) != null)
                    {
                        relay = true; id = dbObject.ObjectId; db = dbObject.Database;
                    }
                }
            }
            catch (System.Exception e) { Fault.Note("CarParkGrips.Close (the test)", e); relay = false; }

            // The base close runs before the re-lay, which then works from the id and database
            // alone, after the outline is fully closed; if the base close fails, no re-lay
            // happens.
            try { base.Close(dbObject); }
            catch (System.Exception e) { Fault.Note("CarParkGrips.Close (base)", e); return; }

            if (!relay) return;

            try { CarParkGrips.RelayAfterDrag(db, id, modified); }
            catch (System.Exception e) { Fault.Note("CarParkGrips.Close (the re-lay)", e); }
        }
    }
}
