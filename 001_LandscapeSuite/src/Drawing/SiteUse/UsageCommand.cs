/*
 * Holds the AutoCAD commands that allocate the suite's placed things and zones to uses: L-USAGE,
 * L-ZONE, L-USAGECARD and L-ZONEUNDER. L-USAGE and L-ZONE both follow the same path. They gather
 * ids, read them into a UsagePick and a UsageDraft inside one transaction, and commit it. Then
 * Allocate shows the modal Usage Allocation window and, only if it was set, writes the draft's
 * changes in a separate document pass. L-ZONE first settles its source through Judge, or through
 * DrawOutline and ZoneJig, and carries it in a ZoneSource so that MakeZone can write the zone
 * polyline during that pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Data;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.UI;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>L-USAGE: say to what use each of the things the suite placed — plants, tiles, paving, floats, path links, bands,
    /// infrastructure — belongs, so the plant schedule and the notes can be read as uses. L-ZONE reads a closed polyline (or a drawn
    /// outline) into the drawing as a zone to allocate; L-USAGECARD opens a zone's usage; L-ZONEUNDER selects what a zone lies over.</summary>
    public static class UsageCommand
    {
        /// <summary>
        /// Command name for L-ZONE, passed to the drawing lock so it can refuse the command.
        /// </summary>
        public const string Zone = "LSZONE";

        /// <summary>
        /// Used to parse the hex handle keys of site areas in UnderTyped.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------- asking (the command line is the fallback) ----------
        private static void Say(Editor ed, string s) { try { ed.WriteMessage("\n" + s); } catch { } }

        /// <summary>The drawing's file name without its extension.</summary>
        private static string DrawingName(Document doc) { try { return Path.GetFileNameWithoutExtension(doc.Name); } catch { return ""; } }

        /// <summary>What to allocate: the right-click's pending pick, or the implied selection, or a prompted one.</summary>
        private static ObjectId[] Ids(Document doc, string command, string prompt, SelectionFilter filter)
        {
            // A pending pick left by the right-click menu for this command wins over any
            // selection, and taking it consumes it.
            var pending = UsageMenu.TakePending(doc, command);
            if (pending != null && pending.Length > 0) return pending;
            var ed = doc.Editor;
            var sel = ed.SelectImplied();
            // Next comes the implied (pre-)selection. Only when that is empty or not OK does the
            // user get prompted.
            if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0) return sel.Value.GetObjectIds();
            var opts = new PromptSelectionOptions { MessageForAdding = prompt };
            var r = filter == null ? ed.GetSelection(opts) : ed.GetSelection(opts, filter);
            // Returns null when the prompt is cancelled, so callers must check for both null and
            // empty.
            return r.Status == PromptStatus.OK ? r.Value.GetObjectIds() : null;
        }

        // ---------- L-USAGE — say to what a thing belongs ----------
        /// <summary>L-USAGE: read the pick, then the Usage Allocation window and its body.</summary>
        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The lock check comes before any prompting, so a refused drawing never asks for a
            // pick.
            if (Core.DrawingLock.Refuse("LSUSAGE")) return;
            var ed = doc.Editor;
            var db = doc.Database;
            var ids = Ids(doc, "LSUSAGE", "\nSelect what the suite placed to allocate: ", null);
            // Read after Ids, so a pending first kind from the same right-click is consumed along
            // with its pick.
            var firstKind = UsageMenu.TakeFirst(); // a right-click ▸ LSU pick: the card offers to start there
            if (ids == null || ids.Length == 0) { Say(ed, "Nothing picked — nothing changed."); return; }

            UsagePick pick;
            UsageDraft draft;
            // Reading, drafting and filling stands share one transaction that is committed before
            // the modal window opens. The window therefore works on the draft alone, with no open
            // transaction.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                pick = UsageRead.Read(db, tr, ids);
                draft = UsageRead.Draft(pick);
                UsageRead.FillStands(db, tr, draft, pick);
                tr.Commit();
            }
            if (!string.IsNullOrEmpty(firstKind)) draft.OfferFirst(firstKind);
            // Picked objects that are not the suite's are counted and reported but never become
            // things in the pick.
            if (pick.NotOurs > 0) Say(ed, pick.NotOurs + (pick.NotOurs == 1 ? " of the picked is" : " of the picked are") +
                " not the suite's (an xref, a plain line, another's block): left out.");
            if (pick.NotCounted > 0) Say(ed, pick.NotCounted + (pick.NotCounted == 1 ? " hatch is an overlay's top or a section fill" : " hatches are an overlay's top or a section fill") + ": never counted, so no usage of their own (pick the area under).");
            // Checked after the two counts are reported, so the user learns why a pick with only
            // foreign or uncounted objects came to nothing.
            if (pick.Things.Count == 0) { Say(ed, "Nothing the suite placed is in the pick — nothing changed."); return; }
            Allocate(doc, pick, draft, null);
        }

        /// <summary>
        /// Shows the allocation window and, if it was set, writes each changed thing. A null zone
        /// means plain L-USAGE. A non-null zone carries the new zone's source, which is written
        /// through MakeZone.
        /// </summary>
        private static void Allocate(Document doc, UsagePick pick, UsageDraft draft, ZoneSource zone)
        {
            var ed = doc.Editor;
            UsageAllocationWindow win;
            // SiteUseRules.Resolve() is evaluated inside the try, so a failure there is also noted
            // and leaves the drawing untouched.
            try { win = new UsageAllocationWindow(draft, DrawingName(doc), SiteUseRules.Resolve()); }
            catch (Exception ex) { Fault.Note("UsageCommand — the Usage Allocation window", ex); Say(ed, "the Usage Allocation window did not open (the fault is noted)."); return; }
            Application.ShowModalWindow(win);
            // Closing without setting changes nothing. The message depends on whether this was
            // L-USAGE, a picked outline or a drawn one.
            if (!win.Set) { Say(ed, zone == null ? "Closed — nothing changed." : (zone.Drawn == null ? "Closed — no zone made; the outline stays a plain polyline." : "Closed — no zone made, nothing drawn.")); return; }

            // the body — its own pass
            var changes = draft.Changes();
            // Counters filled inside the body pass. zoneArea and zoneFor are only used for the
            // closing message when a zone was made.
            int written = 0, refused = 0; double zoneArea = 0; string zoneFor = "";
            // RunInDocument supplies the document and transaction for the writes, and a false
            // return means the body did not run at all.
            bool ranBody = CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (var c in changes)
                {
                    var t = c.Key;
                    var ticks = c.Value;
                    try
                    {
                        // The new zone has no id in the pick, so it is made from the ZoneSource
                        // instead of being looked up.
                        if (t.NewZone)
                        {
                            // zoneFor joins the ticked usage names with " + ", for example two
                            // ticks give "Lawn + Play" when those are their names.
                            if (MakeZone(d.Database, tr, zone, ticks, draft)) { written++; zoneArea = t.Area; zoneFor = string.Join(" + ", ticks.Select(draft.NameOf)); }
                            else refused++;
                            continue;
                        }
                        // A thing with no id in the pick cannot be written and counts as refused.
                        if (!pick.Ids.TryGetValue(t, out var id)) { refused++; continue; }
                        var o = tr.GetObject(id, OpenMode.ForWrite);
                        bool ok;
                        if (UsageZones.IsZone(o))
                        {
                            var u = draft.UsageOf(ticks.FirstOrDefault());
                            // A zone with no ticks is only restamped with the empty list.
                            // Otherwise its first tick sets the zone's usage and colour. The full
                            // list is stamped only when more than one tick exists, because &&
                            // short-circuits.
                            ok = ticks.Count == 0 ? UsageStamp.Write(o, ticks) :
                                 UsageZones.SetUsage(d.Database, tr, (Autodesk.AutoCAD.DatabaseServices.Entity)o, ticks[0], u?.Colour) && (ticks.Count == 1 || UsageStamp.Write(o, ticks));
                        }
                        else ok = UsageStamp.Write(o, ticks);
                        if (ok) written++; else refused++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ae) when (ae.ErrorStatus == ErrorStatus.WasErased) { refused++; } // erased under us
                }
            });
            // When the body did not run, the reason has already been printed by the bridge, so
            // only this summary line is added.
            if (!ranBody) { Say(ed, Brand.LinePrefix + " nothing was set (the line above says why)."); return; }

            // the last used order, noted per kind
            try
            {
                // For each kind, gathers the distinct ticks over its things in order of first
                // appearance and records them as that kind's last used order. Kinds with no ticks
                // are skipped.
                foreach (var kind in draft.Kinds)
                {
                    var ticks = new List<string>();
                    foreach (var t in kind.Things) foreach (var tk in draft.Ticks(t)) if (!ticks.Contains(tk)) ticks.Add(tk);
                    if (ticks.Count > 0) Db.NoteUsagesUsed(kind.Kind, ticks);
                }
            }
            catch (System.Exception recErr) { Fault.Note("UsageCommand — the last used order was not noted", recErr); }
            // Clears the site's cached state after the writes.
            try { SiteNow.Forget(); } catch { }
            // The zone message is chosen only when a zone source was given and at least one thing
            // was written.
            if (zone != null && written > 0) Say(ed, "Zone made on L-USAGE (never printed): " + zoneFor + ", " + draft.AreaText(zoneArea) + ". One Ctrl+Z takes it off.");
            else Say(ed, draft.Done(written) + " One Ctrl+Z takes it all back.");
            if (refused > 0) Say(ed, refused + (refused == 1 ? " thing was" : " things were") + " not written (on a locked layer, or its identity would not take the stamp).");
        }

        // ---------- L-ZONE — read a polyline in as an overlay to allocate the site to ----------
        private sealed class ZoneSource
        {
            /// <summary>
            /// Null when the outline was drawn with the jig.
            /// </summary>
            public ObjectId Picked = ObjectId.Null; // the pre-existing closed polyline (owned by the drawing)
            /// <summary>
            /// Set by Judge when the polyline has a usage stamp, a HATCH persistent reactor, or a
            /// locked layer. MakeZone then builds a new polyline instead of writing onto this one.
            /// </summary>
            public bool Copy;                       // leave it as it is: a copy of its outline becomes the zone
            /// <summary>
            /// Null when a polyline was picked. Bulges[i] belongs to the segment leaving Drawn[i].
            /// </summary>
            public List<Point2d> Drawn;             // drawn with the jig: points + bulges (the drawing's own length unit)
            public List<double> Bulges;
        }

        /// <summary>L-ZONE typed: pick a closed polyline (copied first when it is something else's: an outline a hatch reacts to, a
        /// piece a tool stamped, or one on a locked layer), or read a fresh one in by jig (Draw). The implied selection is judged first.
        /// Then the Usage Allocation window and its body.</summary>
        public static void ZoneTyped()
        {
            // L-ZONE ends in one of three states: an existing zone id (updated through the pick),
            // a ZoneSource (a new zone), or an early return.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (Core.DrawingLock.Refuse(Zone)) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // Converts the drawing's millimetres per unit into the unit passed to the
            // tessellators. It falls back to 1000 when the lookup throws or gives a non-positive
            // or NaN value, since !(x > 0) also catches NaN.
            double mmU = 1000.0;
            try { mmU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); } catch { mmU = 1000.0; }
            if (!(mmU > 0)) mmU = 1000.0;
            double unit = 1.0 / mmU;

            ZoneSource zone = null;
            var existing = ObjectId.Null;
            var pick = ed.SelectImplied();
            // A pre-selection is judged only when it holds exactly one object. Otherwise the loop
            // below prompts.
            if (pick.Status == PromptStatus.OK && pick.Value != null && pick.Value.Count == 1)
            {
                var z = Judge(db, pick.Value[0].ObjectId, out existing, out _);
                // Judge sets existing through its out parameter either way. This line keeps its
                // source only when it found either a source or an existing zone.
                if (z != null || !existing.IsNull) zone = z;
            }
            var again = "";
            // Re-prompts until a usable polyline or an existing zone is picked. Each rejection's
            // reason is prefixed to the next prompt through again.
            while (zone == null && existing.IsNull)
            {
                var opts = new PromptEntityOptions("\n" + again + "Select a closed polyline for the zone, or [Draw]: ") { AllowNone = false };
                opts.AppendKeywordsToMessage = false;
                opts.Keywords.Add("Draw");
                opts.SetRejectMessage("\nOnly a closed polyline can be a zone.");
                opts.AddAllowedClass(typeof(Polyline), true);
                var res = ed.GetEntity(opts);
                // Draw hands over to the jig. A cancelled drawing ends the command without
                // changing anything.
                if (res.Status == PromptStatus.Keyword) { zone = DrawOutline(ed); if (zone != null) break; Say(ed, "Nothing drawn — nothing changed."); return; }
                if (res.Status != PromptStatus.OK) { Say(ed, "Nothing picked — nothing changed."); return; }
                var why2 = "";
                zone = Judge(db, res.ObjectId, out existing, out why2);
                if (zone == null && existing.IsNull) again = why2 + " ";
            }

            UsagePick pick2;
            UsageDraft draft;
            UsageThing th;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // An existing zone is read like any picked thing, so the window edits its current
                // usage.
                if (!existing.IsNull) pick2 = UsageRead.Read(db, tr, new[] { existing });
                else
                {
                    // For a new zone the pick starts empty, and the zone is added as a synthetic
                    // thing built from its outline loop.
                    pick2 = UsageRead.Read(db, tr, new ObjectId[0]);
                    List<LandscapeSuite.Core.Lay.LayPt> loop;
                    // Drawn outlines are tessellated from their X and Y lists plus bulges, while
                    // picked ones are read from the polyline itself, both at the same unit.
                    if (zone.Drawn != null)
                        loop = SiteGeom.Tessellate(zone.Drawn.Select(p => p.X).ToList(), zone.Drawn.Select(p => p.Y).ToList(), zone.Bulges, unit);
                    else
                    {
                        var src = (Polyline)tr.GetObject(zone.Picked, OpenMode.ForRead);
                        loop = SiteLoops.OfPolyline(src, unit);
                    }
                    pick2.Things.Add(UsageRead.NewZone(loop));
                }
                draft = UsageRead.Draft(pick2);
                UsageRead.FillStands(db, tr, draft, pick2);
                tr.Commit();
            }
            // The first thing is the zone in both branches, since each pick holds only that one.
            th = pick2.Things.FirstOrDefault();
            if (th == null) { Say(ed, "That zone could not be read — nothing changed."); return; }
            Say(ed, "The outline: " + draft.AreaText(th.Area) + (th.Narrowest > 0 ? " · narrowest " + draft.LenText(th.Narrowest) : "") + (string.IsNullOrEmpty(th.Under) ? "" : " · " + th.Under) + ".");
            if (zone != null && zone.Copy) Say(ed, "That polyline is something else's (a hatch's boundary or a tool's piece): it stays as it is, and a copy of its outline becomes the zone.");
            // An existing zone goes in with a null source, so Allocate updates it through its id
            // rather than calling MakeZone.
            Allocate(doc, pick2, draft, existing.IsNull ? zone : null);
        }

        /// <summary>What the pick can be: an open zone (updated), a closed polyline (a zone, or the copier when it is something else's),
        /// else why not.</summary>
        private static ZoneSource Judge(Database db, ObjectId id, out ObjectId existing, out string why)
        {
            // Returns null with why set when the pick cannot be a zone, null with existing set
            // when it already is one, and otherwise a source.
            existing = ObjectId.Null; why = "";
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var p = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (p == null) { why = "Only a closed polyline can be a zone."; tr.Commit(); return null; }
                // A polyline counts as closed by its flag, or by having more than two vertices
                // with the end point within 1e-9 of the start.
                bool closedOk = p.Closed || (p.NumberOfVertices > 2 && p.StartPoint.DistanceTo(p.EndPoint) < 1e-9);
                // Fewer than three vertices is rejected even when the closed flag is set.
                if (!closedOk || p.NumberOfVertices < 3) { why = "That polyline is not closed."; tr.Commit(); return null; }
                if (UsageZones.IsZone(p)) { existing = id; tr.Commit(); return null; }
                // Any usage stamp application on the polyline marks it as another tool's piece.
                bool foreign = UsageStamp.AppOf(p) != null;
                if (!foreign)
                {
                    try
                    {
                        var owners = p.GetPersistentReactorIds();
                        // A persistent reactor whose class is HATCH marks the polyline as a
                        // hatch's outline. Lookup errors are swallowed and leave the flag as it
                        // was.
                        if (owners != null) foreach (ObjectId o in owners) if (!o.IsNull && o.ObjectClass.DxfName == "HATCH") { foreign = true; break; }
                    }
                    catch { }
                }
                try
                {
                    var lk = tr.GetObject(p.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    // A polyline on a locked layer cannot be written in place, so it is copied as
                    // well.
                    if (lk != null && lk.IsLocked) foreign = true;
                }
                catch { }
                tr.Commit();
                return new ZoneSource { Picked = id, Copy = foreign };
            }
        }

        /// <summary>Make (or update) the zone's polyline for a body commit; false when there is nothing to write.</summary>
        private static bool MakeZone(Database db, Transaction tr, ZoneSource src, List<string> ids, UsageDraft draft)
        {
            // Returns false, counted as refused, when there is no source or no tick.
            if (src == null || ids == null || ids.Count == 0) return false;
            var u = draft.UsageOf(ids[0]);
            Polyline poly;
            // A picked polyline that is not foreign is turned into the zone in place.
            if (!src.Picked.IsNull && !src.Copy)
            {
                poly = (Polyline)tr.GetObject(src.Picked, OpenMode.ForWrite);
            }
            else
            {
                poly = new Polyline();
                if (src.Drawn != null)
                {
                    for (int i = 0; i < src.Drawn.Count; i++)
                        poly.AddVertexAt(i, src.Drawn[i], i < src.Bulges.Count ? src.Bulges[i] : 0, 0, 0);
                }
                else
                {
                    var o = (Polyline)tr.GetObject(src.Picked, OpenMode.ForRead);
                    for (int i = 0; i < o.NumberOfVertices; i++) poly.AddVertexAt(i, o.GetPoint2dAt(i), o.GetBulgeAt(i), 0, 0);
                    // The copy keeps the source's elevation and normal, so it lies in the same
                    // plane.
                    poly.Elevation = o.Elevation;
                    poly.Normal = o.Normal;
                }
                poly.Closed = true;
                // The new polyline takes the database's current defaults (layer, colour and the
                // like) before it is appended to model space.
                poly.SetDatabaseDefaults(db);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(poly);
                tr.AddNewlyCreatedDBObject(poly, true);
            }
            if (!poly.Closed) poly.Closed = true;
            // The first tick decides the zone's usage and colour. Further ticks are stamped only
            // when there is more than one.
            if (!UsageZones.Make(db, tr, poly, ids[0], u?.Colour)) return false;
            return ids.Count == 1 || UsageStamp.Write(poly, ids);
        }

        /// <summary>A jig to draw an outline of points and arcs: its points are kept in the drawing's units.</summary>
        private sealed class ZoneJig : DrawJig
        {
            /// <summary>
            /// Points are world X and Y of the outline. Bulges[i] belongs to the segment from
            /// Pts[i] to Pts[i+1], so it holds one fewer entry than Pts until Close adds the
            /// closing one.
            /// </summary>
            public readonly List<Point2d> Pts = new List<Point2d>();
            public readonly List<double> Bulges = new List<double>();
            /// <summary>
            /// True when the next segment is an arc that continues tangent to the previous one.
            /// </summary>
            public bool Arc;
            /// <summary>
            /// Set by Sampler when the user typed a keyword, and cleared on every sample.
            /// </summary>
            public string Keyword;
            private Point3d _cur;
            private readonly Vector3d _x;
            /// <summary>
            /// Inverse of the UCS matrix, falling back to identity if it cannot be inverted.
            /// </summary>
            private readonly Matrix3d _toUcs;
            private string _msg = "";
            private readonly List<string> _kws = new List<string>();

            public ZoneJig(Point2d first, Matrix3d ucs)
            {
                Pts.Add(first);
                _x = ucs.CoordinateSystem3d.Xaxis;
                _cur = new Point3d(first.X, first.Y, 0);
                try { _toUcs = ucs.Inverse(); } catch { _toUcs = Matrix3d.Identity; }
            }

            /// <summary>
            /// Maps the last stored point through the inverse UCS matrix to give the rubber band's
            /// base point.
            /// </summary>
            private Point3d BaseUcs() => new Point3d(Pts[Pts.Count - 1].X, Pts[Pts.Count - 1].Y, 0).TransformBy(_toUcs);

            /// <summary>
            /// Rebuilds the keyword list and message for the current mode. Close is offered only
            /// once there are at least two points.
            /// </summary>
            public void Prompt()
            {
                _kws.Clear();
                if (Arc)
                {
                    _kws.Add("Line");
                    if (Pts.Count >= 2) _kws.Add("Close");
                    _kws.Add("Undo");
                    _msg = "\nArc end point or [" + string.Join("/", _kws) + "]: ";
                }
                else
                {
                    _kws.Add("Arc");
                    if (Pts.Count >= 2) _kws.Add("Close");
                    _kws.Add("Undo");
                    _msg = "\nNext point or [" + string.Join("/", _kws) + "]: ";
                }
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var jo = new JigPromptPointOptions(_msg)
                {
                    UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted
                                      | UserInputControls.GovernedByOrthoMode,
                    UseBasePoint = true,
                    BasePoint = BaseUcs()
                };
                jo.AppendKeywordsToMessage = false;
                foreach (var k in _kws) jo.Keywords.Add(k);
                var r = prompts.AcquirePoint(jo);
                Keyword = null;
                // Keywords and an Enter both return OK, so Drag hands them back to DrawOutline to
                // act on.
                if (r.Status == PromptStatus.Keyword) { Keyword = r.StringResult; return SamplerStatus.OK; }
                if (r.Status == PromptStatus.None) return SamplerStatus.OK;
                if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
                var np = new Point3d(r.Value.X, r.Value.Y, 0);
                // NoChange when the cursor has not moved avoids redrawing the preview.
                if (np.DistanceTo(_cur) < 1e-9) return SamplerStatus.NoChange;
                _cur = np;
                return SamplerStatus.OK;
            }

            /// <summary>
            /// Direction the outline is heading at its last point. Before the second point this is
            /// the UCS X axis, or world X if that is degenerate.
            /// </summary>
            private Vector2d Tangent()
            {
                if (Pts.Count < 2) { var v = new Vector2d(_x.X, _x.Y); return v.Length > 1e-12 ? v.GetNormal() : new Vector2d(1, 0); }
                var a = Pts[Pts.Count - 2];
                var seg = Pts[Pts.Count - 1] - a;
                if (seg.Length < 1e-12) return new Vector2d(1, 0);
                var endAngle = 4.0 * Math.Atan(Bulges[Bulges.Count - 1]);
                // The end tangent is the chord rotated by half the included angle 4·atan(bulge).
                // For example, bulge 1 gives an included angle of π, so the chord (2,0) from the
                // origin gives tangent (0,1).
                return seg.GetNormal().RotateBy(endAngle / 2.0);
            }

            /// <summary>
            /// Bulge of a tangent arc from the last point to the target. It is 0 in line mode or
            /// for a zero-length chord.
            /// </summary>
            private double BulgeTo(Point2d to)
            {
                if (!Arc) return 0;
                var from = Pts[Pts.Count - 1];
                var d = to - from;
                var dx = d.X; var dy = d.Y;
                if (d.Length < 1e-12) return 0;
                var t = Tangent(); var ex = t.X; var ey = t.Y;
                // Signed angle from the tangent to the chord. The included angle is twice that, so
                // bulge = tan(angle/2). For example, tangent +X to (1,1) gives π/4 and bulge ≈
                // 0.414, a quarter circle.
                double turn = Math.Atan2(ex * dy - ey * dx, ex * dx + ey * dy);
                // Clamped so the half-angle tangent stays finite when the target lies almost
                // straight behind.
                turn = Math.Max(-3.141591653589793, Math.Min(3.141591653589793, turn));
                return Math.Tan(turn / 2.0);
            }

            public void Add()
            {
                var np = new Point2d(_cur.X, _cur.Y);
                if (np.GetDistanceTo(Pts[Pts.Count - 1]) < 1e-9) return;
                // The bulge must be computed before the point is pushed, because BulgeTo measures
                // from the current last point.
                Bulges.Add(BulgeTo(np));
                Pts.Add(np);
            }

            public bool Undo()
            {
                // The first point cannot be undone. Each undo drops a point together with the
                // bulge of the segment that led into it.
                if (Pts.Count <= 1) return false;
                Pts.RemoveAt(Pts.Count - 1);
                Bulges.RemoveAt(Bulges.Count - 1);
                return true;
            }

            public bool Close()
            {
                if (Pts.Count < 3) return false;
                // Adds the closing segment's bulge back to the first point without repeating that
                // point, leaving one bulge per point.
                Bulges.Add(BulgeTo(Pts[0]));
                return true;
            }

            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                try
                {
                    using (var p = new Polyline())
                    {
                        for (int i = 0; i < Pts.Count; i++)
                            p.AddVertexAt(i, Pts[i], i < Bulges.Count ? Bulges[i] : 0, 0, 0);
                        var np = new Point2d(_cur.X, _cur.Y);
                        // The cursor is previewed as a trailing vertex, with the live bulge on the
                        // segment that reaches it.
                        if (np.GetDistanceTo(Pts[Pts.Count - 1]) > 1e-9)
                        {
                            p.SetBulgeAt(Pts.Count - 1, BulgeTo(np));
                            p.AddVertexAt(Pts.Count, np, 0, 0, 0);
                        }
                        // With three or more vertices the preview is drawn closed, so the closing
                        // segment is visible before Close.
                        if (p.NumberOfVertices >= 3) p.Closed = true;
                        draw.Geometry.Draw(p);
                    }
                }
                catch { }
                return true;
            }
        }

        private static ZoneSource DrawOutline(Editor ed)
        {
            var ucs = ed.CurrentUserCoordinateSystem;
            var first = ed.GetPoint(new PromptPointOptions("\nFirst point of the zone: "));
            if (first.Status != PromptStatus.OK) return null;
            // GetPoint returns UCS coordinates, so the first point is moved into world coordinates
            // to match later jig samples.
            var st3 = first.Value.TransformBy(ucs);
            var jig = new ZoneJig(new Point2d(st3.X, st3.Y), ucs);
            while (true)
            {
                jig.Prompt();
                var res = ed.Drag(jig);
                // Esc or an error discards the whole outline, leaving nothing in the drawing.
                if (res.Status == PromptStatus.Cancel || res.Status == PromptStatus.Error) return null;
                if (res.Status == PromptStatus.Keyword)
                {
                    var k = jig.Keyword ?? "";
                    if (k == "Undo") { if (!jig.Undo()) Say(ed, "Nothing to undo: the first point stays (Esc leaves nothing behind)."); }
                    else if (k == "Arc") jig.Arc = true;
                    else if (k == "Line") jig.Arc = false;
                    else if (k == "Close") { if (jig.Close()) break; Say(ed, "A zone needs three points at least."); }
                    continue;
                }
                // Enter acts like Close and is refused until three points exist.
                if (res.Status == PromptStatus.None)
                {
                    if (jig.Close()) break;
                    Say(ed, "A zone needs three points at least.");
                    continue;
                }
                if (res.Status != PromptStatus.OK) continue;
                jig.Add();
            }
            // Only reached after a successful Close, so Bulges has one entry per point.
            return new ZoneSource { Drawn = jig.Pts, Bulges = jig.Bulges };
        }

        // ---------- L-USAGECARD — a zone's usage, or a placed run's card ----------
        /// <summary>L-USAGECARD: on a zone, its usage card; on a placed run, its plant or a bay, that item's own card.</summary>
        public static void CardTyped()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // Also accepts a right-click's pending pick or the implied selection through Ids.
            var ids = Ids(doc, "LSUSAGECARD", "\nSelect a usage zone whose card to open: ", null);
            if (ids == null || ids.Length == 0) return;
            string usage = null;
            bool isZone = false;
            string usageKind = null, placedId = null, itemId = null;
            bool isPlaced = false;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    var o = tr.GetObject(id, OpenMode.ForRead);
                    // The first zone in the pick wins, and its card opens on the zone's first
                    // stamped usage.
                    if (UsageZones.IsZone(o)) { isZone = true; usage = UsageStamp.First(o); break; }
                }
                // not a zone — but a placed run (or its plant), or a bay: its own card
                if (!isZone) isPlaced = HatchContextMenu.ReadCard(tr, ids, out usageKind, out placedId, out itemId) && !string.IsNullOrEmpty(usageKind);
                tr.Commit();
            }
            // If no data sheet handler is set, the command falls through to the not-a-zone
            // message.
            if (isPlaced && HatchContextMenu.OpenDataSheet != null)
            {
                // Remembers the picked item against the drawing's name so the sheet can start on
                // it.
                if (itemId != null) LandscapeSuite.Core.PlacedPick.Remember(doc.Name, itemId);
                HatchContextMenu.OpenDataSheet(usageKind, placedId);
                return;
            }
            if (!isZone) { Say(ed, Brand.LinePrefix + " Not a usage zone or an item: Open Its Card on a polyline opens a zone's usage (LSZONE makes one) or a placed run's card."); return; }
            if (string.IsNullOrEmpty(usage)) { Say(ed, Brand.LinePrefix + " This zone is for nothing yet: right-click ▸ " + Brand.Product + " ▸ Usage Allocation… says what it is for."); return; }
            UsageDoors.OpenUsages(usage, null);
        }

        // ---------- L-ZONEUNDER: select what the zone lies over ----------
        public static void UnderTyped()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            var ids = Ids(doc, "LSZONEUNDER", "\nSelect a usage zone: ", null);
            if (ids == null || ids.Length == 0) return;
            var under = new List<ObjectId>();
            var names = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Non-zone objects in the pick are dropped, and the rest are read as one pick like
                // in L-USAGE.
                var zoneIds = ids.Where(id => UsageZones.IsZone(tr.GetObject(id, OpenMode.ForRead))).ToArray();
                if (zoneIds.Length == 0) { tr.Commit(); Say(ed, Brand.LinePrefix + " Not a usage zone: Select What It Lies Over reads a zone (LSZONE makes one)."); return; }
                var pick = UsageRead.Read(db, tr, zoneIds);
                var draft = UsageRead.Draft(pick);
                UsageRead.FillStands(db, tr, draft, pick);
                var ms = SymbolUtilityServices.GetBlockModelSpaceId(db);
                // Without a site model nothing is selected, and the message says the zone lies
                // over nothing.
                var r = pick.Site;
                if (r != null)
                {
                    foreach (var t in pick.Things)
                    {
                        if (!string.IsNullOrEmpty(t.Under)) names.Add(t.Under);
                        foreach (var a in r.Input.Areas)
                        {
                            if (a == null || a.Shape == null) continue;
                            // Overlaps at or below a relative tolerance are ignored. For example,
                            // a zone of area 500 needs an overlap above 5e-7, and a tiny zone is
                            // measured against 1.
                            if (UsageGeom.Overlap(t.Shape, a.Shape) <= 1e-9 * Math.Max(1, t.Area)) continue;
                            // An area's key is its entity handle in hex. Unparsable keys and
                            // missing or erased handles are skipped.
                            if (!long.TryParse(a.Key, NumberStyles.HexNumber, Inv, out long h)) continue;
                            if (!db.TryGetObjectId(new Handle(h), out var oid) || oid.IsErased) continue;
                            var e = tr.GetObject(oid, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                            // Only model-space entities are selected, and each only once even when
                            // several zones overlap it.
                            if (e == null || e.OwnerId != ms) continue;
                            if (!under.Contains(oid)) under.Add(oid);
                        }
                    }
                }
                tr.Commit();
            }
            if (under.Count > 0) ed.SetImpliedSelection(under.ToArray());
            Say(ed, under.Count == 0 ? (Brand.LinePrefix + " The zone lies over no area of the suite.") :
                Brand.LinePrefix + " Selected what it lies over: " + string.Join(" · ", names).Replace("over ", "") + ".");
        }
    }
}
