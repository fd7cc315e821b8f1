/*
 * Lays whole sets of pieces on the drawing, one block reference per member at each station.
 * PanelSet first has SetKits match every member to a template block already in the current space,
 * or to a freshly prepared definition, and stops with a message when any member cannot be had. It
 * then reads what is already there and the clearance rule once. The chosen way uses that same list
 * and rule for every click. In the click-at-a-time way, a point monitor draws transient ghosts of
 * every member under the cursor, and each click hands one station to LaySets. LaySets appends and
 * tags the blocks, checks each against that list, and leaves red rings where they clash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    // Laying whole sets of pieces on the drawing: each member of a set becomes its own
    // block reference, carrying the piece XData, and its clearance against what is
    // already there is checked.

    public static partial class BlockPlacer
    {
        // ---------------- the wire ----------------

        /// <summary>
        /// Builds the XData a placed piece carries, under the piece application name.  The rule
        /// text is split into strings of at most 250 characters.
        /// </summary>
        internal static ResultBuffer PieceXData(string runId, double facingDeg, string host,
            double hostOffsetMm, int station, int side, int row, int letter, string rule)
        {
            // Slot order matters: RunIdOf reads index 1 as the run id, so it must stay right after
            // the application name. Station is clamped into the Int16 range, so 40000 is stored as
            // 32767. Letter is clamped to 0..3, so 5 gives "D" and -1 gives "A".
            var data = new List<TypedValue>
            {
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, PieceApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, runId ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataReal, facingDeg),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, host ?? ""),
                new TypedValue((int)DxfCode.ExtendedDataReal, hostOffsetMm),
                new TypedValue((int)DxfCode.ExtendedDataInteger16,
                    (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, station))),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)side),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)row),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                    ((char)('A' + Math.Max(0, Math.Min(3, letter)))).ToString()),
            };
            // A null rule counts as empty, so no rule strings are added at all.
            string rest = rule ?? "";
            // AutoCAD caps each XData string at 255 characters, so long text is chunked. A
            // 600-character rule becomes strings of 250, 250 and 100.
            for (int at = 0; at < rest.Length; at += 250)
                data.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                    rest.Substring(at, Math.Min(250, rest.Length - at))));
            return new ResultBuffer(data.ToArray());
        }

        /// The run a piece was laid with, or "" when the object carries no piece XData.
        internal static string RunIdOf(DBObject o)
        {
            // Any failure while reading the XData is treated the same as having none.
            try
            {
                ResultBuffer rb = o.GetXDataForApplication(PieceApp);
                if (rb == null) return "";
                TypedValue[] v = rb.AsArray();
                // Index 0 is the application name and index 1 the run id, as PieceXData writes
                // them. A non-string value there also gives "".
                return v.Length > 1 ? v[1].Value as string ?? "" : "";
            }
            catch { return ""; }
        }

        /// Registers an application id in the regapp table of the drawing, if it is not there yet.
        internal static void EnsureApp(Database db, Transaction tr, string name)
        {
            // The table is opened for read and upgraded only when the name is absent, so repeated
            // calls make no write.
            RegAppTable t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(name)) return;
            t.UpgradeOpen();
            var r = new RegAppTableRecord { Name = name };
            t.Add(r);
            // Without this the transaction would not own the new record and it would not be kept
            // on commit.
            tr.AddNewlyCreatedDBObject(r, true);
        }

        /// The "dimensions" placement tag of an object, or "".
        static string SizeOf(DBObject o)
        {
            Dictionary<string, string> fields = CountEngine.PlacementTags(o);
            string sizes;
            // A null tag dictionary, a missing key and a null value all come back as "".
            return fields != null && fields.TryGetValue("dimensions", out sizes) ? sizes ?? "" : "";
        }

        /// <summary>
        /// Returns one kit per member, in member order, so kit index k lines up with
        /// set.Members[k]. missing stays null unless some member has neither a template nor a
        /// prepared definition.
        /// </summary>
        static List<SetKit> SetKits(Document doc, PlacingSet set, string unit, out string missing)
        {
            missing = null;
            var kits = set.Members.Select(m => new SetKit { M = m }).ToList();
            double mpu = FurnitureShapes.MmPer(unit);
            // A non-positive factor falls back to 1 so the radius division below stays finite.
            if (mpu <= 0) mpu = 1;
            Database db = doc.Database;
            PlacingKinds.Fresh();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // A reference matches a member only when it is not erased, its block id equals the
                // member's item id, and its "dimensions" tag equals the member's size ignoring
                // case. A null size counts as "".
                Func<BlockReference, SetMember, bool> matches = (br, m) => br != null && !br.IsErased
                    && HatchPlacer.TryReadBlockId(br, out string id)
                    && id == m.ItemId
                    && string.Equals(SizeOf(br), m.Size ?? "", StringComparison.OrdinalIgnoreCase);
                foreach (SetKit k in kits)
                {
                    BlockReference found = null;
                    // The remembered handle is hex text. It must resolve to a live matching block
                    // reference owned by the current space, and any exception just falls through
                    // to the search.
                    try                                            // the drawing remembered by its handle
                    {
                        if (!string.IsNullOrEmpty(k.M.Handle)
                            && long.TryParse(k.M.Handle, NumberStyles.HexNumber, null, out long h)
                            && db.TryGetObjectId(new Handle(h), out ObjectId id)
                            && !id.IsErased
                            && tr.GetObject(id, OpenMode.ForRead) is BlockReference r
                            && matches(r, k.M) && r.OwnerId == db.CurrentSpaceId)
                            found = r;
                    }
                    catch { }
                    // The search takes the first matching reference in the order the space lists
                    // its entities.
                    if (found == null)
                        foreach (ObjectId id in ms)                // else a search of the current space
                        {
                            // The class check skips non-block entities without opening them.
                            if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) continue;
                            var r = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (matches(r, k.M)) { found = r; break; }
                        }
                    string[] kinds = PlacingKinds.Of(k.M.ItemId);
                    // The radius is turned from millimetres into drawing units. With 1000 mm per
                    // unit, RMm 600 gives RU 0.6.
                    k.RU = k.M.RMm / mpu;
                    k.Piece = new NewPiece(k.M.Name, kinds[1], kinds[2], k.RU);
                    // A found template supplies the definition, scale and layer, so new blocks
                    // look like the one already drawn.
                    if (found != null)
                    {
                        k.Template = found.ObjectId;
                        k.TemplatePos = found.Position;
                        k.TemplateRot = found.Rotation;
                        k.Btr = found.BlockTableRecord;
                        k.Scale = found.ScaleFactors;
                        k.Layer = found.LayerId;
                    }
                }
                // Only reads were made, and committing ends the transaction before Prepare runs.
                tr.Commit();
            }
            // A member without a template in the drawing is resolved and prepared as a new
            // definition, unless it is a hatch; one that cannot be had is reported as missing.
            var missed = new List<string>();
            foreach (SetKit k in kits.Where(x => x.Template.IsNull))
            {
                PlacingType go = null;
                // A Resolve hook that throws is noted, and the member is then treated as
                // unresolved.
                try { if (PlacingRun.Resolve != null) go = PlacingRun.Resolve(new PlacingType
                    { ItemId = k.M.ItemId, Name = k.M.Name, Size = k.M.Size ?? "" }); }
                catch (System.Exception ex) { Fault.Note("PanelSet — " + k.M.Name + " was not resolved", ex); }
                // Hatch types and types without a symbol definition are never prepared and end up
                // in the missing list.
                if (go != null && go.SymDef != null && !go.IsHatch)
                {
                    k.Pr = Prepare(doc, go, unit);
                    if (k.Pr != null)
                    {
                        k.Btr = k.Pr.Btr;
                        k.Scale = new Scale3d(k.Pr.Scale);
                        k.Layer = k.Pr.Layer;
                        if (k.RU <= 0) k.Piece.R = k.RU = k.Pr.GhostR;        // the prepared ghost's size, if none is named
                        continue;
                    }
                }
                // Trim drops the trailing space when the code is empty.
                missed.Add($"{k.M.Name} {k.M.Code}".Trim());
            }
            // With one missed member the text reads "… is not in this drawing …", otherwise "… are
            // …".
            if (missed.Count > 0)
                missing = string.Join(", ", missed.Distinct().ToArray())
                    + (missed.Count == 1 ? " is" : " are")
                    + " not in this drawing and cannot be drawn from a card here: "
                    + "place one first, and " + set.Name + " lays with it.";
            return kits;
        }

        /// All the spots of one set at one click — one per member.
        static List<double[]> SetSpots(List<SetKit> kits, double x, double y,
            double angle, double mmPerU)
            => kits.Select(k => PlacingSets.At(x, y, angle, k.M, mmPerU)).ToList();

        /// The ghost of a member at a spot of its own.
        static Entity SetGhost(SetKit k, double[] at)
        {
            // The ghost is never added to the database; at holds x, y and the rotation in radians.
            var br = new BlockReference(new Point3d(at[0], at[1], 0), k.Btr)
            {
                ScaleFactors = k.Scale,
                Rotation = at[2],
            };
            // If the layer cannot be set, the ghost keeps its default layer.
            if (!k.Layer.IsNull) { try { br.LayerId = k.Layer; } catch { } }
            return br;
        }

        /// The direction of the way where a point is on it — how a set is aimed along it.
        static double PathAngle(Curve guide, Point3d p)
        {
            // Gives the tangent direction in radians at the nearest point on the curve, without
            // extending it. Any geometry failure yields 0, which aims the set along the X axis.
            try
            {
                Point3d on = guide.GetClosestPointTo(p, false);
                Vector3d d = guide.GetFirstDerivative(guide.GetParameterAtPoint(on));
                return Math.Atan2(d.Y, d.X);
            }
            catch { return 0; }
        }

        /// <summary>
        /// The whole set laid at every station — each member its own block at its own spot.
        /// Returns the number of blocks drawn.
        /// </summary>
        static int LaySets(Document doc, PlacingSet set, List<SetKit> kits,
            IList<double[]> stations, string unit, List<ThereNow> there, KeepClear.Rule rule)
        {
            double mmPerU = FurnitureShapes.MmPer(unit);
            if (mmPerU <= 0) mmPerU = 1;
            int n = 0;
            // Ids of laid blocks are grouped by member index k.
            var byMember = kits.Select(k => new List<ObjectId>()).ToList();     // a list per member
            var rings = new List<Entity>();
            var clashes = new List<Clash>();
            // Every station and member is laid inside this one call and committed once at the end.
            CommandBridge.RunInDocument((d, tr) =>
            {
                var ms = (BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForWrite);
                EnsureApp(d.Database, tr, PieceApp);
                // Both application names are registered before any XData is written, because
                // AutoCAD rejects XData under an unregistered name.
                EnsureApp(d.Database, tr, "LS_BLOCK");
                // Stations are the outer loop and members the inner, so blocks are laid station by
                // station.
                foreach (double[] st in stations)
                    for (int k = 0; k < kits.Count; k++)
                    {
                        SetKit kit = kits[k];
                        // at is the member's own x, y and rotation, derived from the station point
                        // and angle.
                        double[] at = PlacingSets.At(st[0], st[1], st[2], kit.M, mmPerU);
                        BlockReference br = new BlockReference(new Point3d(at[0], at[1], 0), kit.Btr)
                        {
                            ScaleFactors = kit.Scale,
                            Rotation = at[2],
                        };
                        if (!kit.Layer.IsNull) { try { br.LayerId = kit.Layer; } catch { } }
                        // The block is appended and handed to the transaction before the XData and
                        // size writes, which take that transaction.
                        ms.AppendEntity(br);
                        tr.AddNewlyCreatedDBObject(br, true);
                        // Prepared members get run id "set:" plus the item id, while templated
                        // members get a fresh run id per block. Facing is stored in degrees, host
                        // and numeric slots are empty or zero, and the rule slot carries the size.
                        br.XData = PieceXData(kit.Pr != null ? "set:" + kit.Pr.ItemId : PieceTag.NewRunId(), at[2] * 180.0 / Math.PI, "",
                            0, 0, 0, 0, 0, kit.M.Size ?? "");
                        new AppliedSize(kit.M.Size ?? "", "", "", "", "", "", "", "").Write(br, tr);
                        Normalize(br, tr, new AppliedSize(kit.M.Size ?? "", "", "", "", "", "", "", ""));
                        byMember[k].Add(br.ObjectId);
                        n++;
                        // Clearance is checked against the list read before placing, so blocks
                        // laid earlier in this same call are not in it.
                        List<Clash> hit = KeepClear.Find(new List<double[]> { new[] { at[0], at[1] } }, kit.Piece, there, rule, mmPerU);
                        clashes.AddRange(hit);
                        // The red ring has radius 1.15 × RU, floored at 1e-6 so a zero radius
                        // still draws. RU 0.6 gives a ring of 0.69.
                        if (hit.Count > 0) rings.Add(new Circle(new Point3d(at[0], at[1], 0), Vector3d.ZAxis, Math.Max(kit.RU, 1e-6) * 1.15) { ColorIndex = 1 });
                    }
                tr.Commit();
            });
            // A ring is kept for each block laid too close to what was there; with none, no clash
            // message is given.
            if (rings.Count > 0)                                         // the red rings stay where this stood —
            {                                                            // what it just dropped is under a red ring
                try { CalloutPlacer.KeepUntilEsc(rings); }
                catch (System.Exception ex) { Fault.Note("PanelSet — the red rings", ex); }
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + KeepClear.Placed(clashes, unit) + "\n"); }
                catch { }
            }
            // The screen is refreshed whether or not anything clashed.
            try { doc.Editor.UpdateScreen(); }
            catch { }
            // n counts blocks, not sets: 3 stations of a 4-member set give 12.
            return n;
        }

        /// <summary>
        /// Strips usage-tag strings from the LS_PLANT XData and keeps every other value. XData is
        /// rewritten only when something was removed, and a missing LS_PLANT entry is left alone.
        /// </summary>
        static void LeaveUsage(Entity e)
        {
            try
            {
                ResultBuffer existing = e.GetXDataForApplication("LS_PLANT");
                if (existing == null) return;
                TypedValue[] v = existing.AsArray();
                var kept = v.Where(x => x.TypeCode != (int)DxfCode.ExtendedDataAsciiString
                    || !Core.SiteUse.UsageTag.Is(x.Value as string)).ToArray();
                if (kept.Length != v.Length) e.XData = new ResultBuffer(kept);
            }
            catch (System.Exception ex) { Fault.Note("PanelSet — the copied piece's usage", ex); }
        }

        /// <summary>
        /// What the spots would clash with among what is there now, in words; null when there is
        /// nothing to check against.
        /// </summary>
        static string SetClashWords(List<SetKit> kits, IList<double[]> stations,
            double mmPerU, List<ThereNow> there, KeepClear.Rule rule, string unit)
        {
            // No list to check against, an empty one, or no stations gives null rather than empty
            // words.
            if (there == null || there.Count == 0 || stations.Count == 0) return null;
            var all = new List<Clash>();
            foreach (SetKit k in kits)
            {
                // Each member's spots at every station are taken, and only their x and y go to the
                // clearance check.
                var lo = stations.Select(st => PlacingSets.At(st[0], st[1], st[2], k.M, mmPerU)).Select(a => new[] { a[0], a[1] }).ToList();
                all.AddRange(KeepClear.Find(lo, k.Piece, there, rule, mmPerU));
            }
            return KeepClear.Words(all, unit);
        }

        /// <summary>
        /// Places a whole set by the chosen way — along a path, as a fill, or one click at a time.
        /// </summary>
        internal static PlacingOutcome PanelSet(Document doc, WayPane panel, string wayId,
            PlacingType t, string unit)
        {
            var set = PlacingSets.Of(t);
            if (set == null) return PlacingHedge.Wait(doc, panel, t.Name + " is no longer kept on the project. Pick another type.");
            var kits = SetKits(doc, set, unit, out string missing);
            // A missing member stops the run before anything is laid, showing the missing text in
            // the panel.
            if (missing != null) return PlacingHedge.Wait(doc, panel, missing);
            List<ThereNow> there = null; KeepClear.Rule rule = null;
            // If reading fails, there and rule stay null. The failure is noted and placing still
            // goes on.
            try { there = PlacingKeepClear.ReadThere(doc); rule = PlacingKeepClear.ListRule(); }
            catch (System.Exception ex) { Fault.Note("PanelSet — what is already there was not read", ex); }
            switch (wayId)
            {
                case "path": return SetAlong(doc, panel, t, set, kits, unit, there, rule);
                case "fill": return SetFill(doc, panel, t, set, kits, unit, there, rule);
                // SetPlaceWhere is tried first; only a null outcome falls through to the
                // click-at-a-time SetPlace.
                default: return SetPlaceWhere(doc, panel, t, set, kits, unit, there, rule) ?? SetPlace(doc, panel, t, set, kits, unit, there, rule);
            }
        }

        /// <summary>
        /// Readout line: set name, count n, what n sets add, then the set's description in the
        /// unit.
        /// </summary>
        static string SetLine(PlacingSet set, int n, string unit)
            => set.Name + " × " + n + " · " + PlacingSets.Adds(set, n) + "\n" + set.Words(unit);

        static PlacingOutcome SetPlace(Document doc, WayPane panel, PlacingType t, PlacingSet set,
            List<SetKit> kits, string unit, List<ThereNow> there, KeepClear.Rule rule)
        {
            var outcome = new PlacingOutcome();
            Editor ed = doc.Editor;
            double mmPerU = FurnitureShapes.MmPer(unit);
            if (mmPerU <= 0) mmPerU = 1;
            int n = 0;
            panel.SetCount(0);
            panel.SetReadout("Click to place one " + set.Name + "; again for the next.\n"
                + set.Words(unit), false, null);
            panel.SetFoot("Click to Place One Set · Esc Ends", false);
            Focus();
            // Ghosts live as transients on the current manager and are tracked in ghost so clear
            // can remove every one.
            var tm = TransientManager.CurrentTransientManager;
            var ints = new IntegerCollection();
            var ghost = new List<DBObject>();
            Action clear = () =>
            {
                foreach (DBObject d in ghost) { TransientGraveyard.EraseAndBury(tm, d, ints); }
                ghost.Clear();
            };
            // At each cursor move the old ghosts are removed and a ghost of every member is drawn
            // at the cursor with the UCS angle. Errors are swallowed so tracking continues.
            PointMonitorEventHandler monitor = (s, e) =>
            {
                try
                {
                    clear();
                    Point3d c = e.Context.ComputedPoint;
                    var at = SetSpots(kits, c.X, c.Y, UcsAngle(ed), mmPerU);
                    for (int i = 0; i < kits.Count; i++)
                    {
                        Entity g = SetGhost(kits[i], at[i]);
                        tm.AddTransient(g, TransientDrawingMode.DirectShortTerm, 128, ints);
                        ghost.Add(g);
                    }
                }
                catch { }
            };
            ed.PointMonitor += monitor;
            try
            {
                for (; ; )
                {
                    var o = new PromptPointOptions("\n" + Brand.LinePrefix + " Place " + set.Name + " (Esc ends): ");
                    Quiet(o.Keywords);
                    PromptPointResult r = ed.GetPoint(o);
                    if (r.Status == PromptStatus.OK)
                    {
                        // Ghosts are cleared before laying so they do not overlap the real blocks.
                        clear();
                        // The picked point is moved from UCS to world coordinates, which LaySets
                        // works in.
                        Point3d at = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        // Each click is one station, laying every member of the set once.
                        outcome.Placed += LaySets(doc, set, kits, new List<double[]> { new[] { at.X, at.Y, UcsAngle(ed) } }, unit, there, rule);
                        n++;
                        panel.SetCount(n);
                        panel.SetReadout(SetLine(set, n, unit) + "\n" + n + (n == 1 ? " set" : " sets")
                            + " in this run · one Ctrl+Z takes them all back.", false, null);
                        continue;
                    }
                    // A keyword other than "PAct" is handed back to the caller; "PAct" just ends
                    // the loop.
                    if (r.Status == PromptStatus.Keyword && r.StringResult != "PAct")
                        outcome.Keyword = r.StringResult;
                    // Esc and any other non-OK status end the loop.
                    break;
                }
                // The run counts as cancelled only when nothing was placed and no keyword came
                // back.
                outcome.Cancelled = outcome.Placed == 0 && outcome.Keyword == null;
                return outcome;
            }
            finally
            {
                // Runs even when an exception escapes, so the monitor is always unhooked and no
                // ghost is left on screen.
                ed.PointMonitor -= monitor;
                clear();
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); }
                catch { }
            }
        }
    }
}
