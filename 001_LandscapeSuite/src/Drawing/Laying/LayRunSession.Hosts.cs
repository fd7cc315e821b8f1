/*
 * Turns outlines into hosts for a border band: HostCurve reads a clicked closed curve and its
 * openings as millimetre loops, and AddHost registers them as a placer target, a one-area floor of
 * the run and a HostEntry keyed by the entity's handle or a "T" number. Openings not yet in the
 * drawing wait on the entry until WriteOutlines writes them as closed polylines, and a pending
 * outer written there becomes the entry's entity. HostedScene brings bands the hosts already carry
 * into the scene, and HostMap hands each host to the border draw with a record of its outline and
 * live openings. Cached lookups give hardware status, the band layer and the facts card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.UI;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Laying
{
    // Lay > Run — the outlines a band follows:
    //
    //   · a CLOSED POLYLINE / CIRCLE / ELLIPSE / SPLINE you click at — the designer's OWN entity is
    //     the area the band is hatched to (HostCurve), with its openings as holes;
    //   · a traced outline that is not yet in the drawing — Lay writes it as one closed polyline
    //     (WriteOutlines).

    internal sealed partial class LayRunSession
    {
        // ------------- HOSTS: an existing line (Curve / Traced) --------------------------------

        private bool HostCurve(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Curve c, List<NewLoop> holes)
        {
            // CurveLoop fills a with per-vertex arc data and returns null when the curve is not a
            // closed loop; loops and arcs below stay parallel, index for index, with the outline
            // at index 0.
            List<int[]> a = new List<int[]>();
            List<LayPt> mm = LayHatch.CurveLoop(c, MmPerU, a);
            if (mm == null) { _flash = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It."; return false; }
            List<System.Collections.Generic.IList<LayPt>> loops = new List<System.Collections.Generic.IList<LayPt>> { mm };
            List<List<int[]>> arcs = new List<List<int[]>> { a };

            // The openings: an existing curve keeps its arcs; a loop not yet drawn is written later.
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> nibs = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            List<NewLoop> nibsNew = new List<NewLoop>();
            foreach (NewLoop h in holes ?? new List<NewLoop>())
            {
                List<LayPt> hm = null;
                List<int[]> hb = new List<int[]>();
                // A hole whose curve is null or erased has no entity to read, so it goes straight
                // to its flat points.
                var hc = h.Curve.IsNull || h.Curve.IsErased ? null : tr.GetObject(h.Curve, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                // Only a hole whose curve reads as a loop is listed in nibs, the existing openings
                // kept on the host.
                if (hc != null) { hm = LayHatch.CurveLoop(hc, MmPerU, hb); if (hm != null) nibs.Add(h.Curve); }  // an existing curve: its bulges stay
                // Reached when there is no curve or CurveLoop refused it; flat points are scaled
                // to mm and hb is emptied so the loop carries no arcs. Only loops of three or more
                // points are queued for writing.
                if (hm == null) { hm = h.Flat.Select(p => p * MmPerU).ToList(); hb.Clear(); if (hm.Count >= 3) nibsNew.Add(h); }  // a loop just drawn: the polyline that will be written for it
                // Holes under three points are dropped from the loops entirely.
                if (hm.Count >= 3) { loops.Add(hm); arcs.Add(hb); }
            }

            // World Z and zero elevation stay as defaults if reading the plane throws, since the
            // catch ignores the failure.
            double[] n = new double[] { 0, 0, 1 };
            double el = 0;
            try
            {
                var pl = c as Autodesk.AutoCAD.DatabaseServices.Polyline;
                // A lightweight polyline gives its own normal and elevation; any other curve gives
                // its plane normal and the Z of its start point.
                if (pl != null) { n = new double[] { pl.Normal.X, pl.Normal.Y, pl.Normal.Z }; el = pl.Elevation; }
                else { var v = c.GetPlane().Normal; n = new double[] { v.X, v.Y, v.Z }; el = c.StartPoint.Z; }
            }
            catch { }

            string shape = c is Autodesk.AutoCAD.DatabaseServices.Polyline || c is Autodesk.AutoCAD.DatabaseServices.Polyline2d ? "polyline"
                : c is Autodesk.AutoCAD.DatabaseServices.Circle ? "circle" : c is Autodesk.AutoCAD.DatabaseServices.Ellipse ? "ellipse"
                : c is Autodesk.AutoCAD.DatabaseServices.Spline ? "spline" : "outline";
            // A blank layer or layer "0" gives no name.
            string name = string.IsNullOrWhiteSpace(c.Layer) || c.Layer == "0" ? null : c.Layer;

            HostEntry e = AddHost(BorderHostKind.Curve, c.ObjectId, name, shape, loops, arcs, n, el, nibs);
            // Drawn holes are queued only when the host joined; a refused host leaves them
            // unwritten.
            if (e != null) e.HolesToWrite.AddRange(nibsNew);
            return e != null;
        }

        private HostEntry AddHost(BorderHostKind kind, Autodesk.AutoCAD.DatabaseServices.ObjectId entity, string name, string shape,
            List<System.Collections.Generic.IList<LayPt>> loopsMm, List<List<int[]>> arcs, double[] normal, double elevation,
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> holes)
        {
            // The outline must have at least three points to be a loop.
            if (loopsMm == null || loopsMm.Count == 0 || loopsMm[0].Count < 3)
            { _flash = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It."; return null; }

            // An entity uses its handle text; a traced loop gets "T1", "T2" and so on, and the
            // counter advances even if the host is then refused.
            string code = !entity.IsNull ? entity.Handle.ToString() : "T" + (++_traced).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The same entity clicked twice is refused, since its handle is already an area or a
            // host key.
            if (Run.Areas.Contains(code) || Hosts.ContainsKey(code))
            { _flash = "That outline is in this run already."; return null; }

            // The outer first: the largest loop goes to loops[0], the rest are holes.
            int best = 0; double bestA = -1;
            // Picks the loop of largest absolute area; the strict comparison keeps the earlier
            // loop on a tie. Areas 4, 100, 9 give best = 1.
            for (int i = 0; i < loopsMm.Count; i++)
            { double a = Math.Abs(LayMath.Area(loopsMm[i])); if (a > bestA) { bestA = a; best = i; } }
            // The outer loop moves to index 0 and its arc list moves with it, so loops and arcs
            // stay paired; arcs shorter than best are left as they are.
            if (best != 0) { var o = loopsMm[best]; loopsMm.RemoveAt(best); loopsMm.Insert(0, o); if (arcs != null && best < arcs.Count) { var aa = arcs[best]; arcs.RemoveAt(best); arcs.Insert(0, aa); } }

            string words = LayingBorder.HostWords(kind, name, shape);
            // The target has no drawing Id; it is found through NewHandle and its "host:" block
            // id.
            LayPlacer.Target t = new LayPlacer.Target
            {
                Id = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null,
                NewHandle = code,
                BlockId = "host:" + code,
                VariantKey = "",
                Name = words,
                Facts = null,
                Loops = loopsMm,
                Arcs = arcs ?? loopsMm.ConvertAll(x => new List<int[]>()),
                MmPerU = MmPerU,
                Normal = normal ?? new double[] { 0, 0, 1 }
            };
            Targets.Add(t);
            Run.Areas.Add(code);
            // Each host is a floor of its own, and the run's current area becomes the one just
            // added.
            Run.Floors.Add(new List<string> { code });
            Run.Current = Run.Areas.Count - 1;

            HostEntry e = new HostEntry
            {
                Kind = kind, Words = words, Name = name, Shape = shape,
                Entity = entity, Holes = holes ?? new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>(),
                Elevation = elevation, Normal = t.Normal
            };
            // The same code keys Hosts and Run.Areas, which HostedScene and HostMap rely on.
            Hosts[code] = e;

            SceneAgain();
            _flash = LayingBorder.Joined(words, Run.Areas.Count) + (kind == BorderHostKind.Traced ? " It is several lines: Lay writes it as one closed polyline the band follows (nothing inside changes)." : "");
            HatchTagLog.Line("border › " + words + " joins (" + kind + ", " + loopsMm.Count + (loopsMm.Count == 1 ? " loop" : " loops") + ", " + code + ")");
            return e;
        }

        // Writes the outlines and openings that are not yet drawing entities as closed polylines,
        // and returns what it wrote.
        internal System.Collections.Generic.List<string> WriteOutlines(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, string layer)
        {
            List<string> w = new List<string>();
            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord space = null;
            int outers = 0, holesDone = 0;
            foreach (HostEntry e in Hosts.Values)
            {
                // Entries with nothing pending are skipped, so the current space is opened for
                // write only when something will be written.
                if (e.OuterToWrite == null && e.HolesToWrite.Count == 0) continue;
                if (space == null) space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

                // A pending outer is written only while the entry has no entity.
                if (e.OuterToWrite != null && e.Entity.IsNull)
                {
                    var id = WriteLoop(tr, db, space, e.OuterToWrite, layer);
                    // Once written, the entry becomes a curve host on its new polyline.
                    if (!id.IsNull) { e.Entity = id; e.Kind = BorderHostKind.Curve; e.Shape = "polyline"; e.Words = "the outline you clicked inside (its polyline)"; outers++; }
                }
                foreach (NewLoop h in e.HolesToWrite)
                {
                    var id = WriteLoop(tr, db, space, h, layer);
                    // A failed write returns a null id, which is neither added to the holes nor
                    // counted.
                    if (!id.IsNull) { e.Holes.Add(id); holesDone++; }
                }
                // Pending loops are cleared even when a write failed, so a later call neither
                // writes a loop twice nor retries a failure.
                e.OuterToWrite = null; e.HolesToWrite.Clear();
            }
            // The list holds one summary line when anything was written, and is empty otherwise.
            if (outers + holesDone > 0) w.Add(LayingBorder.OutlinesWritten(outers, holesDone, layer));
            return w;
        }

        private static Autodesk.AutoCAD.DatabaseServices.ObjectId WriteLoop(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord space, NewLoop l, string layer)
        {
            // Fewer than three vertices cannot close a polyline, so nothing is written.
            if (l == null || l.Verts.Count < 3) return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            try
            {
                var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                for (int i = 0; i < l.Verts.Count; i++)
                    pl.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(l.Verts[i][0], l.Verts[i][1]), l.Verts[i][2], 0, 0);
                pl.Closed = true;
                // Database defaults are set first so the elevation and layer set next override
                // them.
                pl.SetDatabaseDefaults(db);
                // A failed elevation or layer is ignored and the polyline is still written with
                // its defaults.
                try { pl.Elevation = l.Elevation; } catch { }
                if (!string.IsNullOrEmpty(layer))
                { try { pl.Layer = layer; } catch { } }
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // The new id is stored on the loop as well as returned.
                l.Curve = pl.ObjectId;
                return pl.ObjectId;
            }
            catch (Exception e)
            {
                // Any failure is noted and a null id returned, so the caller counts nothing.
                LandscapeSuite.Core.Fault.Note("LayRun — a traced outline was not written as a polyline (its band is drawn, not hosted)", e);
                return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            }
        }

        // ---------- hardware -------------------------------------------------------------------

        // Whether a block's category is hardware, remembered per block.
        private bool IsHard(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            bool v;
            // Both true and false answers are cached per block id.
            if (_hard.TryGetValue(blockId, out v)) return v;
            try
            {
                // Categories load once and are shared with BandLayer.
                if (_cats == null) _cats = LandscapeSuite.Data.Db.GetCategoriesFlat();
                var b = LandscapeSuite.Data.Db.BlockJobFirst(blockId);
                v = b != null && Core.Domain.Of(b, _cats) == "hard";
            }
            catch { v = false; }
            _hard[blockId] = v;
            return v;
        }

        // A block's name, or null when it cannot be read.
        private string ItemNameOf(string blockId)
        {
            try { var b = LandscapeSuite.Data.Db.BlockJobFirst(blockId); return b != null ? b.Name : null; }
            catch { return null; }
        }

        // Add the bands the outlines already have to the scene, each once, and remember on its host
        // which border and hatches it was.
        internal void HostedScene(Autodesk.AutoCAD.DatabaseServices.Transaction tr)
        {
            // Nothing is read with no hosts or no scene.
            if (Hosts.Count == 0 || Scene == null) return;
            try
            {
                foreach (BorderDraw.HostedBand b in BorderDraw.HostedBands(tr, Db))
                {
                    if (b.Record == null || b.Record.Lay == null) continue;
                    // A band matches a host by its key or by its entity's handle, which finds a
                    // traced host ("T1") once its polyline is written.
                    KeyValuePair<string, HostEntry> hit = Hosts.FirstOrDefault(kv => kv.Key == b.Record.Host
                        || (!kv.Value.Entity.IsNull && kv.Value.Entity.Handle.ToString() == b.Record.Host));
                    if (hit.Value == null) continue;
                    HostEntry host = hit.Value;
                    // A clone of the stored lay, re-pointed at this border and this host's area,
                    // with its added list emptied.
                    DraftLay d = b.Record.Lay.Clone();
                    d.From = b.BorderId;
                    d.Areas = new List<string> { hit.Key };
                    d.Added.Clear();
                    // A border joins the scene once, but the host's old border and hatches are
                    // refreshed on every match.
                    if (!Scene.Placed.Exists(x => x.From == b.BorderId)) Scene.Placed.Add(d);
                    host.OldBorderId = b.BorderId;
                    host.OldBand = b.Hatches.Select(x => x.Handle.ToString()).ToList();
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("LayRun — the bands the outlines already have were not read", ex);
            }
        }

        // Each host as the border draw takes it, with the record of its outline and openings.
        internal Dictionary<string, BorderDraw.Host> HostMap(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, string layer)
        {
            Dictionary<string, BorderDraw.Host> map = new Dictionary<string, BorderDraw.Host>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, HostEntry> kv in Hosts)
            {
                HostEntry e = kv.Value;
                BorderDraw.Host h = new BorderDraw.Host
                {
                    Id = e.Entity, Layer = layer, Elevation = e.Elevation,
                    Normal = new Autodesk.AutoCAD.Geometry.Vector3d(e.Normal[0], e.Normal[1], e.Normal[2]),
                    OldBorderId = e.OldBorderId, OldBand = new List<string>(e.OldBand)
                };
                // A record is built only for kinds LayingBorder.Hosted accepts, with a live
                // entity; otherwise Record stays null and the band goes out without one.
                if (LayingBorder.Hosted(e.Kind) && !e.Entity.IsNull && !e.Entity.IsErased)
                {
                    try
                    {
                        var ent = tr.GetObject(e.Entity, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                        // Erased or null openings are left out of both the print and the record's
                        // holes.
                        List<Autodesk.AutoCAD.DatabaseServices.ObjectId> live = e.Holes.Where(x => !x.IsNull && !x.IsErased).ToList();
                        List<string> prints = live.Select(x => LandscapeSuite.Drawing.Kerbs.RunHostStamp.Print(db,
                            tr.GetObject(x, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity)).ToList();
                        h.Record = new BorderHostRecord
                        {
                            Host = kv.Key,
                            Kind = e.Kind == BorderHostKind.Hatch ? "hatch" : e.Kind == BorderHostKind.Bed ? "bed" : "curve",
                            Print = BorderHostRecord.PrintOf(LandscapeSuite.Drawing.Kerbs.RunHostStamp.Print(db, ent), prints),
                            Area = kv.Key,
                            Name = e.Words ?? "",
                            Shape = e.Shape ?? "",
                            Holes = live.Select(x => x.Handle.ToString()).ToList()
                        };
                    }
                    catch (Exception ex)
                    {
                        LandscapeSuite.Core.Fault.Note("LayRun — an outline's shape was not read: its band is drawn, not hosted", ex);
                        h.Record = null;
                    }
                }
                map[kv.Key] = h;
            }
            return map;
        }

        // The layer a band is written on: the band item's own mapped layer, made when it is missing.
        internal string BandLayer(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            try
            {
                // The band item is found by the run's band key; no item or block gives null.
                var item = Items.Find(i => i.Key == Run.Band.Item);
                var b = item != null ? LandscapeSuite.Data.Db.BlockJobFirst(item.BlockId) : null;
                if (b == null) return null;
                // Categories are loaded here too when IsHard has not loaded them yet.
                string lay = LayerState.MappedLayer(b, _cats ?? (_cats = LandscapeSuite.Data.Db.GetCategoriesFlat()));
                if (string.IsNullOrEmpty(lay)) return null;
                // The mapped layer is made in the database when missing before it is returned.
                LayerState.Ensure(db, tr, lay, 0);
                return lay;
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("LayRun — the band's layer was not made; the band goes on the outline's", e);
                // Any failure is noted and null is returned in place of a layer name.
                return null;
            }
        }

        // ---------- the facts card ---------------------------------------------------------------

        // A border-only run: the facts card names the band item, its size and the number of hosts.
        private void BorderFacts(LayingFacts f)
        {
            // Only border-only runs fill these fields.
            if (Run == null || !Run.BorderOnly) return;
            f.BorderRound = RoundWords();
            f.BorderHosts = Run.Areas.Count;
            var item = Items.Find(i => i.Key == Run.Band.Item);
            if (item != null)
            {
                f.BandItem = item.Name;
                f.BandSize = N(item.L) + " × " + N(item.W);
            }
            // Item takes the band item's name, or "" when none was found.
            f.Item = f.BandItem ?? "";
        }

        public LayPlacer.Target TargetOf(string handle)
        {
            // First target whose handle text matches, or null when none does.
            return Targets.Find(t => t.HandleText == handle);
        }

        public LayPlacer.Target Current
        {
            // Falls back to the first target when the current area has none, and is null with no
            // targets.
            get { return TargetOf(Run.CurrentArea) ?? Targets.FirstOrDefault(); }
        }
    }
}
