using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Kerbs;
using Db = LandscapeSuite.Data.Db;

namespace LandscapeSuite.Drawing.Types
{
    // Reads the picked pieces into types.PieceOwn and saves a types.PieceEdit back — one transaction,
    // one undo.
    internal static class PieceAct
    {
        /// <summary>
        /// The angle of the current UCS X axis in world XY, in radians. It is 0 when the editor
        /// cannot give it, so headings are then read as world headings.
        /// </summary>
        private static double UcsX(Editor ed)
        {
            try { Vector3d v = Vector3d.XAxis.TransformBy(ed.CurrentUserCoordinateSystem); return Math.Atan2(v.Y, v.X); }
            catch { return 0; }
        }

        // The words for a piece's host: its library block's name, else its type, else its handle.
        private static string Words(Transaction tr, Database db, string handle)
        {
            // A piece with no host shows an empty host line, not a "gone" one.
            if (string.IsNullOrEmpty(handle)) return "";
            try
            {
                List<ObjectId> held = SizeFollow.ByHandles(db, new[] { handle });
                // The handle no longer resolves, so the card shows it as gone while still naming
                // the handle.
                if (held.Count == 0) return "gone (" + handle + ")";
                Entity e = tr.GetObject(held[0], OpenMode.ForRead) as Entity;
                string plant = e == null ? null : BlockPlacer.PlantIdOfEntity(e);
                if (!string.IsNullOrEmpty(plant))
                {
                    BlockDef d = Db.BlockJobFirst(plant);
                    if (d != null && !string.IsNullOrEmpty(d.Name)) return d.Name;
                }
                // Falls back to the CLR type name, such as "Polyline", when no library block names
                // the host.
                return e == null ? handle : e.GetType().Name;
            }
            catch { return handle; }
        }

        // What the dialog shows for the pieces. A kerb run piece without a stamp takes its kind
        // from its RunRecord — read here, for the dialog only.
        internal static List<PieceOwn> Read(Document doc, Transaction tr, IEnumerable<ObjectId> ids)
        {
            var list = new List<PieceOwn>();
            Database db = doc.Database;
            double ucs = UcsX(doc.Editor);
            SizePieces.SizeBook book = new SizePieces.SizeBook();
            // A null ids list yields an empty list rather than throwing.
            foreach (ObjectId id in ids ?? Enumerable.Empty<ObjectId>())
            {
                try
                {
                    if (id.IsNull || id.IsErased) continue;
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent is Hatch) continue;     // the fill a kerb carries is noise
                    string item, name; List<string> tags;
                    // Read before the tags, because a kerb piece without a stamp can only be named
                    // through its run.
                    RunFacts run = RunOf(db, tr, ent);
                    if (!SizePieces.ReadTags(ent, out item, out name, out tags))
                    {
                        // Untagged things that are not kerb pieces never reach the card.
                        if (run == null || run.Kind != "kerb") continue;
                        item = KerbItemOf(db, tr, run.RunId, out name);
                        tags = new List<string>();
                    }
                    PieceOwn p = new PieceOwn { Handle = ent.Handle.ToString(), ItemId = item ?? "", ItemName = name ?? "",
                        Domain = book.DomainOf(item), Run = run };
                    string bank = book.NameOf(item);
                    // The size book's name, when it has one, overrides the name stamped on the
                    // piece.
                    if (!string.IsNullOrEmpty(bank)) p.ItemName = bank;

                    BlockReference br = ent as BlockReference;
                    if (br != null)
                    {
                        p.FacingDeg = PieceProps.FacingInUcs(br.Rotation, ucs);
                        // Only a single mirror makes the product of the X and Y scales negative. A
                        // piece mirrored on both axes counts as not flipped.
                        try { p.Flipped = br.ScaleFactors.X * br.ScaleFactors.Y < 0; } catch { p.Flipped = false; }
                        PlacedPiece mine = SizePieces.Read(tr, br, book);    // its own box
                        if (mine != null && mine.Size != null)
                        {
                            p.SizeId = mine.Size.Id;
                            p.SizeWords = LandscapeSuite.Core.FurnitureSizes.LabelOf(mine.Size);
                        }
                    }
                    else p.IsRun = ent is Curve;

                    // A kerb piece is a block but belongs to a run, so it is marked as a run after
                    // the block branch.
                    if (run != null && run.Kind == "kerb") p.IsRun = true;
                    p.OffsetMm = SizeStamp.ReadNum(SizeStamp.TagOf(tags, "OF:"));
                    p.Comments = SizeStamp.TagOf(tags, "CM:") ?? "";
                    p.HostHandle = SizeStamp.TagOf(tags, "HO:") ?? "";
                    if (string.IsNullOrEmpty(p.HostHandle))                 // a plant piece: the other ledger
                    {
                        PieceTag.Record pt = PieceTag.Read(ent);
                        if (pt != null && pt.HasHost)
                        {
                            p.HostHandle = pt.HostHandle;
                            // The plant ledger's distance is used only when the stamp gave no
                            // offset and the ledger's value is positive.
                            if (double.IsNaN(p.OffsetMm) && pt.HostMm > 0) p.OffsetMm = pt.HostMm;
                        }
                    }
                    p.HostWords = Words(tr, db, p.HostHandle);
                    // A piece that is no run has a path when it has a host or its run's edge line.
                    p.HasPath = !p.IsRun
                        && (!string.IsNullOrEmpty(p.HostHandle) || PathHandleOf(db, tr, ent).Length > 0);
                    p.SetOut = LandscapeSuite.Core.SetOut.SpWords.ReadNumber(tags);
                    p.Usage = LandscapeSuite.Core.SiteUse.UsageTag.Decode(tags);
                    // A lamp placed before sizes were stamped has no SizeId. Its "V:" variant id
                    // is matched case-insensitively against the item's light variants instead.
                    if (string.IsNullOrEmpty(p.SizeId) && p.Domain == "light")   // an OLD lamp: only its number
                    {
                        string vid = SizeStamp.TagOf(tags, "V:");
                        try
                        {
                            LightVariant v = string.IsNullOrEmpty(vid) ? null
                                : (Db.GetLightVariants(item) ?? new List<LightVariant>()).FirstOrDefault(
                                    w => string.Equals(w.Id, vid, StringComparison.OrdinalIgnoreCase));
                            if (v != null) { p.SizeId = v.Id; p.SizeWords = v.Code ?? ""; }
                        }
                        catch { }
                    }
                    // A piece is added only once every field above has been read. Any throw skips
                    // it and notes the skip.
                    list.Add(p);
                }
                catch (System.Exception pe)
                {
                    // One unreadable piece leaves the card without itself; say so rather than drop it silently.
                    LandscapeSuite.Core.Fault.Note("PieceAct.Read — a piece was not read", pe);
                }
            }
            return list;
        }

        // mm per drawing unit — the drawing's, else 1.
        private static double MmPerU(Database db)
        {
            double s = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
            // A zero, negative or NaN scale falls back to 1, so lengths stay finite.
            return s > 0 ? s : 1.0;
        }

        // The length a run's own edge measures, in mm (NaN when it measures nothing), for the card's Length row.
        private static double LengthMmOf(Database db, Transaction tr, string handle)
        {
            // The length is in drawing units, converted to mm. With 1000 mm per unit, an edge of
            // 12.5 units reads as 12500 mm.
            try { RunPath p = RunRecords.PathNow(db, tr, handle); return p == null ? double.NaN : p.Length * MmPerU(db); }
            catch { return double.NaN; }
        }

        // The run facts for the card's Run group, by the run's mark alone. null for a thing
        // that is no run — a plain block, a furniture piece. Kind "line" is a bare curve:
        // the card shows Length only.
        internal static RunFacts RunOf(Database db, Transaction tr, Entity ent)
        {
            try
            {
                // The order matters: a kerb mark wins, then a piece tag's run, then a bare curve.
                // The first match returns.
                string runId = KerbRun.RunIdOf(ent);
                if (!string.IsNullOrEmpty(runId))
                {
                    RunRecord rec = RunRecords.Read(db, tr, runId);
                    if (rec != null)
                    {
                        KerbRule rule = KerbRule.Parse(rec.Extra);
                        RunFacts f = new RunFacts { Kind = "kerb", RunId = runId, Way = rule.Way ?? "",
                            Side = rule.Side, OffsetMm = rule.OffsetMm };
                        // A fence run: its segment values and its wall's name, for the card's Fence group.
                        if (string.Equals(LandscapeSuite.Core.HardKind.RunSort(rule.ItemId, rule.PickedKey), "Fence", StringComparison.OrdinalIgnoreCase))
                        {
                            f.Fence = rule.Fence ?? new FenceRunVals();
                            f.WallName = FenceEdit.WallNameOf(db, tr, rule);
                        }
                        foreach (UpstandStretch st in rule.Upstand)
                            f.Upstand.Add(new double[] { st.FromMm, st.Mm });   // the upstand, for the card's Upstand group

                        f.LengthMm = LengthMmOf(db, tr, rec.EdgeHandle);
                        // Pieces: the tally of the run's pieces, read from this piece or the run's first one.
                        try
                        {
                            // Only a block can carry the tally. For a curve, the run's first
                            // recorded piece is read instead.
                            DBObject piece = ent as BlockReference ?? (DBObject)null;
                            if (piece == null && rec.Pieces != null && rec.Pieces.Count > 0)
                            {
                                var pi = SizeFollow.ByHandles(db, new[] { rec.Pieces[0].Handle });
                                // A handle that resolves to more or fewer than one object leaves
                                // the Pieces row out.
                                if (pi.Count == 1) piece = tr.GetObject(pi[0], OpenMode.ForRead);
                            }
                            if (piece != null) f.PiecesWords = LandscapeSuite.Core.Kerbs.KerbCardWords.Pieces(KerbRun.TallyOf(piece));
                        }
                        catch (System.Exception te)
                        {
                            // Leaves the card's Pieces row out.
                            LandscapeSuite.Core.Fault.Note("PieceAct.RunOf — a kerb run's pieces were not read; its Pieces row is left out", te);
                        }
                        return f;
                    }
                }

                PieceTag.Record rt = PieceTag.Read(ent);
                if (rt != null && !string.IsNullOrEmpty(rt.RunId))
                {
                    RunRecord rec = RunRecords.Read(db, tr, rt.RunId);
                    if (rec != null)
                    {
                        // Placed counts only the run's pieces that are not Out and whose Row is
                        // below 50.
                        RunFacts f = new RunFacts { Kind = "pieces", RunId = rt.RunId, Side = rec.Side,
                            Placed = rec.Pieces.Count(x => !x.Out && x.Row < 50) };
                        // The rule behind them, only for a piece run.
                        if (rec.Kind == "piece")
                        {
                            PieceRule pr = PieceRule.Parse(rec.Extra);
                            f.SpacingMm = pr.SpacingMm;
                            f.OffsetMm = pr.EdgeOffsetMm;
                            f.Count = pr.Count;
                            // Any setting other than RunSides.One counts as both sides.
                            f.BothSides = pr.Sides != RunSides.One;
                        }
                        f.LengthMm = LengthMmOf(db, tr, rec.EdgeHandle);
                        return f;
                    }
                }

                if (ent is Curve c)     // a drawn run: its length only — NO RECORD (it is not any of our runs)
                {
                    double len = double.NaN;
                    // The distance at the end parameter is the curve's whole length in drawing
                    // units.
                    try { len = c.GetDistanceAtParameter(c.EndParam) * MmPerU(db); } catch { len = double.NaN; }
                    return new RunFacts { Kind = "line", LengthMm = len };
                }
            }
            catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("PieceAct.RunOf — a run's values were not read", e); }
            return null;
        }

        // The kerb run's itemId, for a piece of one whose stamp was written before it carried the name.
        private static string KerbItemOf(Database db, Transaction tr, string runId, out string name)
        {
            name = "";
            // An unreadable or missing run gives an empty item id and name, never a throw.
            try { RunRecord rec = RunRecords.Read(db, tr, runId); if (rec == null) return "";
                KerbRule rule = KerbRule.Parse(rec.Extra); name = rule.ItemName ?? ""; return rule.ItemId ?? ""; } catch { return ""; }
        }

        // The host a thin piece stands on: its run's edge line, read back from the piece's own tag
        // (PieceTag), else "".
        private static string PathHandleOf(Database db, Transaction tr, Entity ent)
        {
            // A piece tag with no RunId has no path, so it returns "".
            try { PieceTag.Record t = PieceTag.Read(ent); if (t == null || string.IsNullOrEmpty(t.RunId)) return "";
                RunRecord rec = RunRecords.Read(db, tr, t.RunId); return rec == null ? "" : (rec.EdgeHandle ?? ""); }
            catch { return ""; }
        }

        // A host mark as its point: the closest point on a curve host, else a block host's position.
        private static Point3d? HostPoint(Transaction tr, Database db, string handle, Point3d from)
        {
            List<ObjectId> ids = SizeFollow.ByHandles(db, new[] { handle });
            if (ids.Count == 0) return null;
            Entity e = tr.GetObject(ids[0], OpenMode.ForRead) as Entity;
            Curve c = e as Curve;
            // Not extended, so a point on a line host stays within the line's ends.
            if (c != null) { try { return c.GetClosestPointTo(from, false); } catch { return null; } }
            if (e is BlockReference br) return br.Position;
            return null;
        }

        // ---- Save: one transaction, one undo, said aloud ----

        internal static int Save(Document doc, IList<string> handles, PieceEdit e)
        {
            // An edit with nothing set saves nothing and says nothing.
            if (doc == null || handles == null || handles.Count == 0 || e == null || !e.Any) return 0;
            int done = 0;
            List<string> notes = new List<string>();     // what was left alone — said aloud, never lost
            bool ok = LandscapeSuite.Core.CommandBridge.RunInDocument(delegate (Document d, Transaction tr)
            {
                Database db = d.Database;
                double ucs = UcsX(d.Editor);
                double mm = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
                if (!(mm > 0)) mm = 1.0;
                SizePieces.SizeBook book = new SizePieces.SizeBook();
                // Pieces are reopened by handle, because ids from the read transaction are not
                // carried over. Handles that no longer resolve are skipped.
                foreach (ObjectId id in SizeFollow.ByHandles(db, handles))       // ForWrite, by handle
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    string item, name; List<string> tags;
                    // Only tagged pieces are saved. An untagged kerb piece shown on the card is
                    // left untouched here.
                    if (ent == null || ent is Hatch || !SizePieces.ReadTags(ent, out item, out name, out tags)) continue;

                    BlockReference br = ent as BlockReference;
                    // oldDeg follows each turn below, so the stamp and tag record the final
                    // rotation.
                    double oldDeg = br == null ? 0 : br.Rotation * 180.0 / System.Math.PI;
                    if (br != null && e.Facing.HasValue)
                    {
                        // The rotation is applied as a transform about the insertion point, so
                        // attributes and nested geometry turn with the block. Turns under 1e-9 rad
                        // are skipped.
                        double dRad = PieceProps.WorldTurn(e.Facing.Value, ucs) - br.Rotation;
                        if (Math.Abs(dRad) > 1e-9) br.TransformBy(Matrix3d.Rotation(dRad, br.Normal, br.Position));
                        oldDeg = br.Rotation * 180.0 / System.Math.PI;
                    }
                    // Facing toward or away from the path runs after an explicit facing and
                    // overrides it.
                    if (br != null && (e.Way == FacingWay.TowardPath || e.Way == FacingWay.AwayFromPath))
                    {
                        string hostH = SizeStamp.TagOf(tags, "HO:");
                        if (string.IsNullOrEmpty(hostH))
                        {
                            PieceTag.Record pt = PieceTag.Read(ent);
                            if (pt != null && pt.HasHost) hostH = pt.HostHandle;
                        }
                        // A piece with no host falls back to its run's edge line as the thing it
                        // faces.
                        string hostHandle = string.IsNullOrEmpty(hostH) ? PathHandleOf(db, tr, ent) : hostH;
                        Point3d? host = string.IsNullOrEmpty(hostHandle) ? null : HostPoint(tr, db, hostHandle, br.Position);
                        bool light = book.DomainOf(item) == "light";
                        double want = host == null ? double.NaN
                            : PieceProps.TurnToward(br.Position.X, br.Position.Y, host.Value.X, host.Value.Y, e.Way == FacingWay.AwayFromPath, light);
                        // NaN means there is no direction to face. The note explains which case
                        // applied, and the rotation is kept.
                        if (double.IsNaN(want))
                            notes.Add(host == null ? "a piece has no path to face (no host, no run), so it keeps its turn"
                                                   : "a piece stands on its path, so it keeps its turn");
                        else
                        {
                            double dRad = want * Math.PI / 180.0 - br.Rotation;
                            if (Math.Abs(dRad) > 1e-9) br.TransformBy(Matrix3d.Rotation(dRad, br.Normal, br.Position));
                            oldDeg = br.Rotation * 180.0 / System.Math.PI;
                        }
                    }
                    if (br != null && e.Flipped.HasValue)
                    {
                        bool nowFlipped = br.ScaleFactors.X * br.ScaleFactors.Y < 0;
                        // Mirroring always toggles, so it runs only when the state differs from
                        // the one asked for. A second save with the same choice does nothing.
                        if (nowFlipped != e.Flipped.Value)      // only when not already as asked
                        {
                            try
                            {
                                Vector3d ax = Vector3d.XAxis.RotateBy(br.Rotation, br.Normal);
                                // The mirror line runs through the insertion point along the
                                // block's own X axis, so the position stays put and only the Y
                                // side flips.
                                br.TransformBy(Matrix3d.Mirroring(new Line3d(br.Position, br.Position + ax)));
                            }
                            catch (System.Exception fe)
                            {
                                // No mirror axis here: the piece keeps its way of standing, said.
                                notes.Add("a piece did not flip (" + fe.Message + ")");
                            }
                        }
                    }

                    // Its offset FROM ITS HOST first — and only when its host is standing: the piece
                    // is moved to stand `Offset` from it. A piece with no live host keeps the words
                    // it had.
                    string hoH = SizeStamp.TagOf(tags, "HO:");
                    if (string.IsNullOrEmpty(hoH))
                    {
                        PieceTag.Record opt = PieceTag.Read(ent);
                        if (opt != null && opt.HasHost) hoH = opt.HostHandle;
                    }
                    // LetGoHost wins over an offset. A piece that is letting go of its host is
                    // never moved toward it.
                    if (e.Offset.HasValue && br != null && !string.IsNullOrEmpty(hoH) && !e.LetGoHost)
                    {
                        Point3d? host = HostPoint(tr, db, hoH, br.Position);
                        if (host != null)
                        {
                            Vector3d pull = br.Position - host.Value;
                            double now = pull.Length * mm;
                            // A piece sitting exactly on its host point gives no direction, so it
                            // is not moved.
                            if (pull.Length > 1e-9)
                            {
                                // The piece moves along the host-to-piece line until it stands at
                                // the asked distance. For example, at 1 mm per unit, standing at
                                // 1500 with 1000 asked, it moves 500 units toward the host. An
                                // offset larger than the current distance moves it away.
                                Vector3d move = pull.GetNormal() * ((e.Offset.Value - now) / mm);
                                br.TransformBy(Matrix3d.Displacement(move));
                            }
                        }
                        else notes.Add("a host is gone, so the offset is kept as written only");
                    }
                    else if (e.Offset.HasValue && string.IsNullOrEmpty(hoH))
                        notes.Add("no host to measure the offset from: it is kept as written");

                    // The stamp after the geometry, so it reads the pose the piece was left in.
                    List<string> written = PieceProps.Tags(tags, e, oldDeg);
                    // The size is read from the piece as it now stands, after all the moves and
                    // mirrors above.
                    PlacedPiece mine = br == null ? null : SizePieces.Read(tr, br, book);
                    if (mine != null && mine.Size != null) written = SizeStamp.Stamped(written, mine.Size);
                    SizePieces.WriteTags(db, tr, ent, item, name, written);

                    // And the piece's own tag.
                    PieceTag.Record t = PieceTag.Read(ent);
                    if (e.LetGoHost)
                    {
                        // Clears the host in the plant ledger, keeping the final rotation.
                        if (t != null && t.HasHost) PieceTag.WriteHost(tr, db, ent, "", 0, oldDeg);
                    }
                    else if (e.Offset.HasValue && br != null && t != null && t.HasHost)
                    {
                        // The host's distance as the piece now stands, else the offset asked for.
                        Point3d? host = HostPoint(tr, db, t.HostHandle, br.Position);
                        // The distance is measured after the move above, so the tag holds where
                        // the piece ended up rather than only what was asked.
                        double dist = host == null ? e.Offset.Value
                            : (br.Position - host.Value).Length * mm;
                        PieceTag.WriteHost(tr, db, ent, t.HostHandle, ThisOne.HostMmFor(dist), oldDeg);
                    }
                    // Every piece that got this far counts, whether or not any geometry changed.
                    done++;
                }
            });
            // A failed transaction reports nothing and returns 0. The notes are discarded with it.
            if (!ok) return 0;
            // Said once the Save has gone through.
            SizePieces.Say(doc, PieceProps.SavedLine(done, e) + (notes.Count > 0 ? " " + string.Join("; ", notes.Distinct().ToArray()) + "." : ""));
            return done;
        }

        // ---- Pick host: one object host for the chosen pieces ----

        internal static int PickHost(Document doc, IList<string> handles)
        {
            if (doc == null || handles == null || handles.Count == 0) return 0;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Pick its host (a tree, a run, a line): ");
            PromptEntityResult ppr = doc.Editor.GetEntity(peo);
            // A cancelled pick changes nothing.
            if (ppr.Status != PromptStatus.OK) return 0;

            int done = 0;
            string hostWords = "";
            // One transaction for the whole host choice; a failed one says nothing.
            bool ok = LandscapeSuite.Core.CommandBridge.RunInDocument(delegate (Document d, Transaction tr)
            {
                Database db = d.Database;
                double mm = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db);
                if (!(mm > 0)) mm = 1.0;
                Entity host = tr.GetObject(ppr.ObjectId, OpenMode.ForRead) as Entity;
                if (host == null) return;
                string hostH = host.Handle.ToString();
                hostWords = Words(tr, db, hostH);
                foreach (ObjectId id in SizeFollow.ByHandles(db, handles))
                {
                    // The host itself, if it is among the chosen pieces, is never made its own
                    // host.
                    if (id == ppr.ObjectId) continue;                  // no self-host
                    Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    string item, name; List<string> tags;
                    if (ent == null || !SizePieces.ReadTags(ent, out item, out name, out tags)) continue;
                    // A piece that is not a block is measured from the world origin.
                    Point3d at = ent is BlockReference b2 ? b2.Position : Point3d.Origin;
                    Point3d? hostAt = HostPoint(tr, db, hostH, at);    // the host's distance from the piece
                    List<string> written = SizeStamp.WithTag(tags, "HO:", hostH);
                    double gap = hostAt == null ? double.NaN : (at - hostAt.Value).Length * mm;
                    // When the host has no point, only "HO:" is written. The old "OF:" stays as it
                    // was.
                    if (hostAt != null)
                        written = SizeStamp.WithTag(written, "OF:", SizeStamp.Num(gap));
                    SizePieces.WriteTags(db, tr, ent, item, name, written);
                    // The plant ledger is written only when both the host and the piece are
                    // blocks. A NaN gap goes to HostMmFor as it is.
                    if (host is BlockReference && ent is BlockReference b)
                        LandscapeSuite.Core.Placing.PieceTag.WriteHost(tr, db, ent, hostH, LandscapeSuite.Core.Types.ThisOne.HostMmFor(gap), b.Rotation * 180.0 / System.Math.PI);
                    done++;
                }
            });
            // Said AFTER the commit (a failed host choice says nothing).
            if (ok) SizePieces.Say(doc, "LSTHISONEHOST: " + TypeWords.Pieces(done, "piece", "pieces") + " now " + (done == 1 ? "has" : "have") + " " + hostWords + " as host — one Ctrl+Z.");
            return ok ? done : 0;
        }

        // ---- The two run surgeries ----

        internal static void FlipRun(Document doc, string runId)
        {
            if (doc == null || string.IsNullOrEmpty(runId)) return;
            RunRecord rec;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            { rec = RunRecords.Read(doc.Database, tr, runId); tr.Commit(); }
            if (rec == null) { SizePieces.Say(doc, "That kerb run is no longer in this drawing."); return; }
            // Negating Side swaps the run's back to the other side. A positive value reads as
            // left.
            KerbRun.Relay(doc, rec, r => { r.Side = -r.Side; return "its back now on its " + (r.Side > 0 ? "left" : "right"); });
        }

        internal static void RelayRun(Document doc, string runId)
        {
            if (doc == null || string.IsNullOrEmpty(runId)) return;
            RunRecord rec;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            { rec = RunRecords.Read(doc.Database, tr, runId); tr.Commit(); }
            if (rec == null) { SizePieces.Say(doc, "That kerb run is no longer in this drawing."); return; }
            // Re-lays the run with its record unchanged.
            KerbRun.Relay(doc, rec, null);
        }

        internal static List<string> Implied(Document doc)
        {
            var names = new List<string>();
            try
            {
                // Returns the handles of the pre-picked selection. Having none, or any failure,
                // gives an empty list.
                PromptSelectionResult sel = doc.Editor.SelectImplied();
                if (sel.Status != PromptStatus.OK || sel.Value == null) return names;
                foreach (ObjectId oid in sel.Value.GetObjectIds()) names.Add(oid.Handle.ToString());
            }
            catch { }
            return names;
        }
    }
}
