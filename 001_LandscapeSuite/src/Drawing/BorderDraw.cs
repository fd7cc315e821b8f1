/*
 * Keeps landscaping borders on AutoCAD hatches. Each area hatch that carries a border holds a text
 * record in its extension dictionary under DictKey. The band hatches a border draws sit in the
 * modelspace, tagged with xdata under DrawnApp that holds the border id. Commit is the main path:
 * it reads every area's old record, erases the bands of borders being replaced, draws one band per
 * laid border through DrawBand, and then either regrows each live area from its recorded loops
 * through Regrow or reshapes it to its new loops through Shape. Remove and Redraw both end in
 * Commit. OutlineFp fingerprints the outline curves so StyleValue and KeepAsEdited can tell
 * whether an outline moved, and bands drawn round an outline also get a host record that
 * HostedBands gathers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LayMath = LandscapeSuite.Core.Lay.LayMath;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Laying;
using ShapeTie = LandscapeSuite.Core.Laying.ShapeTie;

namespace LandscapeSuite.Drawing
{
    // At close, write every border beside the areas it fills, or remove
    // everything a removed border owns. A border is its own extension-
    // dictionary record on each of its areas; its objects live in the
    // modelspace and carry one tag of ours.
    public static class BorderDraw
    {
        /// <summary>
        /// Key of the xrecord in an area's extension dictionary that holds the border record text;
        /// Read and Write use it.
        /// </summary>
        public const string DictKey = "LS_BORDER";
        /// <summary>
        /// Registered application name of the xdata on every band hatch and on the inner polylines
        /// Shape draws; IsBand tests only for its presence, and BandBorderId reads the border id
        /// stored with it.
        /// </summary>
        public const string DrawnApp = "LS_BORDERDRAWN";
        /// <summary>
        /// Key of the host xrecord on band hatches drawn round an outline; only ReadHost and
        /// WriteHost use it.
        /// </summary>
        const string HostKey = "LS_BORDERHOST";

        // Reads a border's record, or nothing.
        public static BorderRecord Read(Transaction tr, DBObject o)
        {
            // Any failure is logged through Fault.Note and gives null, so callers treat an
            // unreadable record exactly like a missing one.
            try
            {
                // No extension dictionary means no record, and nothing is opened.
                if (o == null || o.ExtensionDictionary.IsNull) return null;
                DBDictionary d = tr.GetObject(o.ExtensionDictionary,
                    OpenMode.ForRead) as DBDictionary;
                // The as-casts turn an object of the wrong kind into null, which ends the read
                // here and below.
                if (d == null || !d.Contains(DictKey)) return null;
                Xrecord xr = tr.GetObject(d.GetAt(DictKey),
                    OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                // Write may split the text over several Text values; they are joined in stored
                // order and other type codes are skipped, so chunks "ab", "cd" and "e" read back
                // as "abcde".
                StringBuilder sb = new StringBuilder();
                foreach (TypedValue v in xr.Data)
                    if (v.TypeCode == (int)DxfCode.Text) sb.Append(v.Value as string);
                return BorderRecord.Parse(sb.ToString());
            }
            catch (System.Exception ex) { Fault.Note("BorderDraw.Read — an area's border record could not be read", ex); return null; }
        }
        // A null record removes the xrecord and the dictionary if it is empty.
        static void Write(Transaction tr, DBObject o, BorderRecord r)
        {
            // The owner must be open for write before its extension dictionary can be created or
            // changed.
            if (!o.IsWriteEnabled) o.UpgradeOpen();
            if (r == null)
            {
                // With no dictionary there is nothing to remove.
                if (o.ExtensionDictionary.IsNull) return;
                DBDictionary d = (DBDictionary)tr.GetObject(o.ExtensionDictionary,
                    OpenMode.ForWrite);
                if (d.Contains(DictKey))
                {
                    DBObject xo = tr.GetObject(d.GetAt(DictKey), OpenMode.ForWrite);
                    // The entry leaves the dictionary first and the xrecord is then erased; both
                    // are opened for write.
                    d.Remove(DictKey); xo.Erase();
                }
                return;
            }
            // The dictionary is created on the first write.
            if (o.ExtensionDictionary.IsNull) o.CreateExtensionDictionary();
            DBDictionary dd = (DBDictionary)tr.GetObject(o.ExtensionDictionary,
                OpenMode.ForWrite);
            Xrecord x;
            // An existing xrecord is reused, so a rewrite replaces its data instead of adding a
            // second entry under the same key.
            if (dd.Contains(DictKey))
                x = (Xrecord)tr.GetObject(dd.GetAt(DictKey), OpenMode.ForWrite);
            else
            {
                x = new Xrecord();
                dd.SetAt(DictKey, x);
                // A new xrecord is handed to the transaction only after the dictionary owns it.
                tr.AddNewlyCreatedDBObject(x, true);
            }
            // BorderRecord.Chunks cuts the text with 1000 as its size argument, and each piece
            // becomes one Text value that Read concatenates back.
            x.Data = new ResultBuffer(BorderRecord.Chunks(r.ToText(), 1000)
                .Select(c => new TypedValue((int)DxfCode.Text, c)).ToArray());
        }

        // =====================================================================
        // the outer boundary at the moment of the stitch — what the fills
        // grow back into if the border object is never to be seen again
        // =====================================================================
        public static List<RawLoop> RawLoops(Hatch h)
        {
            // Every loop of the hatch becomes plain X, Y and bulge lists plus the handles of its
            // boundary objects. Capture stores these loops and Restore rebuilds a hatch from them.
            List<RawLoop> outs = new List<RawLoop>();
            for (int i = 0, n = h.NumberOfLoops; i < n; i++)
            {
                HatchLoop loop = h.GetLoopAt(i);
                // The loop type is kept as an int so Restore can cast it back when it appends the
                // loop.
                RawLoop r = new RawLoop { Type = (int)loop.LoopType };
                // A polyline loop supplies its vertices and bulges directly.
                if (loop.IsPolyline)
                {
                    foreach (BulgeVertex bv in loop.Polyline)
                    {
                        r.X.Add(bv.Vertex.X); r.Y.Add(bv.Vertex.Y); r.Bulge.Add(bv.Bulge);
                    }
                    // The polyline the loop is read from may repeat its first
                    // vertex at the end; the repeat is dropped.
                    if (r.Count > 1 && Math.Abs(r.X[0] - r.X[r.Count - 1]) < 1.0e-9
                        && Math.Abs(r.Y[0] - r.Y[r.Count - 1]) < 1.0e-9)
                    {
                        // Each of the three parallel lists loses its last entry, so they stay the
                        // same length. The 1e-9 tolerance only catches a true repeat of the first
                        // vertex.
                        r.X.RemoveAt(r.Count - 1); r.Y.RemoveAt(r.Y.Count - 1);
                        r.Bulge.RemoveAt(r.Bulge.Count - 1);
                    }
                }
                else
                {
                    // An edge loop gives each edge's start point; an edge's end is the next edge's
                    // start, and the loop closes back to the first point.
                    foreach (Curve2d c in loop.Curves)
                    {
                        CircularArc2d arc = c as CircularArc2d;
                        // A straight edge is a vertex with bulge 0.
                        if (c is LineSegment2d)
                        {
                            r.X.Add(c.StartPoint.X); r.Y.Add(c.StartPoint.Y); r.Bulge.Add(0);
                        }
                        else if (arc != null)
                        {
                            // The bulge is the tangent of a quarter of the swept angle, negated
                            // for clockwise arcs: a counterclockwise half circle (sweep π) gives
                            // tan(π/4) = 1, and a quarter circle gives tan(π/8) ≈ 0.414.
                            double bu = Math.Tan((arc.EndAngle - arc.StartAngle) / 4.0)
                                        * (arc.IsClockWise ? -1 : 1);
                            r.X.Add(arc.StartPoint.X); r.Y.Add(arc.StartPoint.Y); r.Bulge.Add(bu);
                        }
                        else
                        {   // an ellipse edge: follow it with chords
                            // Each sample except the last becomes a straight vertex; the last is
                            // left out because the following edge starts there.
                            Point2d[] ps = c.GetSamplePoints(24);
                            for (int k = 0; k + 1 < ps.Length; k++)
                            { r.X.Add(ps[k].X); r.Y.Add(ps[k].Y); r.Bulge.Add(0); }
                        }
                    }
                }
                try
                {
                    // The handles of the objects tied to loop i are kept as text, so Restore can
                    // tie the loop to the same curves again.
                    foreach (ObjectId id in h.GetAssociatedObjectIdsAt(i))
                        if (!id.IsNull) r.Handles.Add(id.Handle.ToString());
                }
                catch { /* deleted edges: the ties resolve to nothing */ }
                // A loop with fewer than two vertices cannot enclose anything and is not kept.
                if (r.Count >= 2) outs.Add(r);
            }
            return outs;
        }

        /// <summary>
        /// Invariant culture makes handle parsing and fingerprint numbers come out the same on any
        /// machine setting.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // A handle from a record, resolved in the database being drawn into.
        static ObjectId IdOf(Database db, string handle)
        {
            try
            {
                long hv;
                if (!long.TryParse(handle, NumberStyles.HexNumber, Inv, out hv)) return ObjectId.Null;
                ObjectId id;
                return db.TryGetObjectId(new Handle(hv), out id) && !id.IsErased ? id : ObjectId.Null;
            }
            catch { return ObjectId.Null; }
        }
        // A fingerprint of where the outline curves are now: each handle with
        // its extents and length, or that it is gone.
        public static string OutlineFp(Transaction tr, Database db, IEnumerable<string> handles)
        {
            // There is one part per handle, joined with "|" in the order given, so the same
            // handles on unmoved curves reproduce the same string. A 10 by 5 rectangle at the
            // origin with handle 2A gives "2A:0,0,10,5:30".
            List<string> parts = new List<string>();
            foreach (string h in handles)
            {
                ObjectId id = IdOf(db, h);
                // A vanished curve still adds a part, so erasing one changes the fingerprint.
                if (id.IsNull) { parts.Add(h + ":gone"); continue; }
                Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                // An object that is not a curve adds no part at all.
                if (cv == null) continue;
                string p = h;
                // A failure while measuring appends ":?" after whatever parts were already added.
                try
                {
                    Extents3d e;
                    // Extents are rounded to three decimals, so noise smaller than that does not
                    // count as a move. "0.###" drops trailing zeros, giving "10" rather than
                    // "10.000".
                    if (SafeExtents.TryGet(cv, out e))
                        p += ":" + string.Join(",", new[]{ e.MinPoint.X, e.MinPoint.Y,
                            e.MaxPoint.X, e.MaxPoint.Y }
                            .Select(v => Math.Round(v, 3).ToString("0.###", Inv)));
                    // The last field is the curve's length from its start to its end parameter,
                    // rounded the same way.
                    p += ":" + Math.Round(cv.GetDistanceAtParameter(cv.EndParam), 3)
                        .ToString("0.###", Inv);
                }
                catch { p += ":?"; }
                parts.Add(p);
            }
            return string.Join("|", parts);
        }

        // "border", "border|moved" where the outline has moved since the
        // record was written, or nothing where the area has no border.
        public static string StyleValue(Hatch h, Transaction tr)
        {
            // Returns null when there is no hatch or it has no extension dictionary, without
            // reading anything.
            if (h == null || h.ExtensionDictionary.IsNull) return null;
            BorderRecord r = Read(tr, h);
            if (r == null || string.IsNullOrEmpty(r.BorderId)) return null;
            List<string> hs = new List<string>(r.OutlineHandles);
            // With no handles or no stored fingerprint there is nothing to compare, so a move
            // cannot be seen and plain "border" is returned.
            if (hs.Count == 0 || string.IsNullOrEmpty(r.Fp)) return "border";
            // The current fingerprint is built from the hatch's own database and compared as a
            // whole string.
            return OutlineFp(tr, h.Database, hs) == r.Fp ? "border" : "border|moved";
        }

        // =====================================================================
        //  KEEP A CHANGED BORDER AS IT IS NOW
        // =====================================================================
        // Where the outline has moved since the record was written, the record
        // takes the new fingerprint. No curve is moved. A second call sees its
        // own writing and does nothing.
        public static bool KeepAsEdited(Transaction tr, Database db, Hatch h)
        {
            // False means nothing was written: missing inputs, no border record, nothing to
            // compare, or an unchanged fingerprint.
            if (h == null || tr == null || db == null) return false;
            if (h.ExtensionDictionary.IsNull) return false;
            BorderRecord r = Read(tr, h);
            if (r == null || string.IsNullOrEmpty(r.BorderId)) return false;
            List<string> hs = new List<string>(r.OutlineHandles);
            if (hs.Count == 0 || string.IsNullOrEmpty(r.Fp)) return false;
            string now = OutlineFp(tr, db, hs);
            if (now == r.Fp) return false;                  // nothing moved
            // Only the fingerprint changes; the rest of the record is written back as it was read.
            r.Fp = now;
            Write(tr, h, r);
            return true;
        }

        // =====================================================================
        //  COMMIT THE DRAFT — the close of the mode
        // =====================================================================
        public sealed class Outcome
        {
            /// <summary>
            /// Borders counts the borders drawn, Removed the lays that had a border and lost it,
            /// Shrunk the areas reshaped by Shape, and Grown the outlines regrown by Regrow.
            /// </summary>
            public int Borders, Removed, Shrunk, Grown;
            /// <summary>
            /// BandObjects is the number of band handles drawn, RoundHosts the borders that found a
            /// host, and Hosted those whose band was stamped with a host record.
            /// </summary>
            public int BandObjects, RoundHosts, Hosted;
            /// <summary>
            /// Sum of every drawn border's run divided by 1000.
            /// </summary>
            public double LengthM;
            public int Pieces, Cut;
            public readonly List<string> Lines = new List<string>();
        }
        public static Outcome Commit(Transaction tr, Database db,
            BorderDraft d, IDictionary<string, ObjectId> ids, double mmPerU)
        {
            // Runs the full commit with no hosts, so every band uses the frame of the first area
            // present.
            return Commit(tr, db, d, ids, mmPerU, null);
        }
        // hosts: area -> the outline a border's band is drawn round, where
        // the border has one.
        public sealed class Host
        {
            /// <summary>
            /// The host record is what StampHost copies onto the band; only records with Hosted set
            /// are stamped.
            /// </summary>
            public ObjectId Id = ObjectId.Null;
            public BorderHostRecord Record;
            /// <summary>
            /// The id and band of the border that was round this host before; that band is erased
            /// when Commit replaces that border.
            /// </summary>
            public string OldBorderId;
            public List<string> OldBand = new List<string>();
            /// <summary>
            /// Layer, Elevation and Normal make the frame the band is drawn in; a null Layer falls
            /// back to the first area's layer.
            /// </summary>
            public string Layer;
            public double Elevation;
            public Vector3d Normal = Vector3d.ZAxis;
        }
        public static Outcome Commit(Transaction tr, Database db,
            BorderDraft d, IDictionary<string, ObjectId> ids, double mmPerU,
            IDictionary<string, Host> hosts)
        {
            // Everything is counted into o as the steps below proceed.
            Outcome o = new Outcome();
            // The live scene supplies border geometry, areas and loops in mm for both passes.
            PlanScene live = d.Live;
            // each area's border record before this commit rebuilds it
            Dictionary<string, BorderRecord> old =
                new Dictionary<string, BorderRecord>(StringComparer.Ordinal);
            // Every area's record is read before anything is redrawn, because Shape and Regrow
            // later rewrite or drop these records, and Regrow needs the outline that was recorded.
            foreach (KeyValuePair<string, ObjectId> kv in ids)
            {
                ObjectId hid = kv.Value;
                if (hid.IsNull) continue;
                Hatch h = tr.GetObject(kv.Value, OpenMode.ForRead) as Hatch;
                BorderRecord r = h == null ? null : Read(tr, h);
                if (r != null) old[kv.Key] = r;
            }
            // The borders this commit replaces: their old bands go first.
            HashSet<string> replaced = new HashSet<string>(
                d.Lays.Where(L => L.From != null).Select(L => L.From),
                StringComparer.Ordinal);
            // A lay with From set replaces that border. Every band handle listed in the old
            // records of its areas is erased, whether or not the lay still lays a border. Areas
            // that share a border list the same band, but an erased handle resolves to nothing in
            // IdOf, so the repeat does nothing.
            foreach (BorderRecord ra in old.Values.Where(r =>
                r.BorderId != null && replaced.Contains(r.BorderId)).ToList())
                foreach (string g in ra.Band) EraseHandle(tr, db, g);
            // Bands kept on hosts for a replaced border are erased as well.
            if (hosts != null)
                foreach (Host hh in hosts.Values)
                    if (hh != null && hh.OldBorderId != null
                        && replaced.Contains(hh.OldBorderId))
                        foreach (string g in hh.OldBand) EraseHandle(tr, db, g);

            // the border each area carries, and the band objects drawn for it
            Dictionary<string, KeyValuePair<string, DraftLay>> laid =
                new Dictionary<string, KeyValuePair<string, DraftLay>>(StringComparer.Ordinal);
            // laid maps an area to its border id and kept lay, where a null id marks a border
            // taken off. bands maps an area to the band handles drawn for its border.
            Dictionary<string, List<string>> bands = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            // the frame a border is drawn in: read it from the first area that is there
            Frame hostF = FrameOf(tr, ids, d.Lays.SelectMany(L => L.Areas)
                .FirstOrDefault(a => { ObjectId id; return ids.TryGetValue(a, out id) && !id.IsNull; }));
            // Each lay gets a band when d.BorderOf gives it a plan border. hostF, the frame read
            // from the first area present, serves every border that has no host.
            for (int i = 0; i < d.Lays.Count; i++)
            {
                DraftLay L = d.Lays[i];
                PlanBorder pb = d.BorderOf(i);

                // A lay with no plan border marks its areas with a null id, so the second pass
                // sees the border as gone even where an old record still names it. Removed counts
                // only lays that had a border.
                if (pb == null)
                {
                    if (L.From != null) o.Removed++;
                    foreach (string a in L.Areas) laid[a] = new KeyValuePair<string, DraftLay>(null, (DraftLay)null);
                    continue;
                }

                // A border being replaced keeps its id; a new border gets one from NewId.
                string id = L.From ?? NewId();
                // The kept lay is a clone whose From names its own border, so a later commit knows
                // which border it replaces. Its Added list is cleared.
                DraftLay keep = L.Clone(); keep.From = id; keep.Added.Clear();
                PlanGeo g = BorderPlan.Geo(live, pb);
                BorderItem it = d.ItemOf(L.Item);

                // One host per border: the first of its areas that has one.
                Host host = null;
                // Areas are tried in lay order, and the first one with a non-null host wins.
                if (hosts != null)
                    foreach (string a in L.Areas)
                    { Host hh; if (hosts.TryGetValue(a, out hh) && hh != null) { host = hh; break; } }
                // A host gives the band its own plane, level and layer; otherwise the shared hostF
                // is used.
                Frame F = host != null
                    ? new Frame { Normal = host.Normal,
                                  Elevation = host.Elevation, Layer = host.Layer ?? hostF.Layer }
                    : hostF;
                List<string> handles = DrawBand(tr, db, g, L.TrueSize, it, id, F, mmPerU);
                o.BandObjects += handles.Count;
                o.Borders++;
                // Reading the run, pieces or tally may throw. The border still counts, but the
                // totals after the failing read are not added.
                try
                {
                    o.LengthM += g.Run / 1000.0;
                    o.Pieces += g.Pieces.Count;
                    o.Cut += g.Tally.Cut;
                }
                catch { }
                // RoundHosts counts every border with a host; Hosted counts only those whose host
                // record is marked Hosted and stamped.
                if (host != null)
                {
                    o.RoundHosts++;
                    double runM = 0; int nPieces = 0;
                    try
                    {
                        runM = g.Run / 1000.0; nPieces = g.Pieces.Count;
                    }
                    catch { }
                    if (host.Record != null && host.Record.Hosted)
                    {
                        StampHost(tr, db, handles, host.Record, id, keep, runM, nPieces);
                        o.Hosted++;
                    }
                }
                // Every area of the lay shares the same id, kept lay and handle list.
                foreach (string a in L.Areas)
                {
                    laid[a] = new KeyValuePair<string, DraftLay>(id, keep);
                    bands[a] = handles;
                }
            }

            // Every area still in the scene: an outline that lost its border
            // grows back; every other area is shaped to its loops and keeps
            // its record.
            foreach (KeyValuePair<string, ObjectId> kv in ids)
            {
                string a = kv.Key;
                ObjectId hid = kv.Value;
                // Areas that are not in the live scene are left untouched.
                if (hid.IsNull || live.Area(a) == null) continue;
                Hatch h = tr.GetObject(kv.Value, OpenMode.ForRead) as Hatch;
                if (h == null) continue;
                BorderRecord rec;
                old.TryGetValue(a, out rec);
                KeyValuePair<string, DraftLay> nl;   // the border to carry
                bool fin = laid.TryGetValue(a, out nl);
                // prev is the border an area carries after this commit: the laid one if this
                // commit touched it, otherwise the one in its old record.
                string prev = fin ? nl.Key : (rec == null ? null : rec.BorderId);

                // An outline with no border now is never shaped. It grows back to its recorded
                // loops if a record exists; without a record there is nothing to grow back to.
                if (BorderFields.IsOutline(live, a) && prev == null)
                {
                    // an outline whose border is gone
                    if (rec != null) { Regrow(tr, db, h, rec); o.Grown++; }
                    continue;
                }

                List<IList<LayPt>> loopsMm = BorderFields.Loops(live, a);

                // Only an area without a record captures its outline as it is now. Later commits
                // keep that first Outline, so Regrow returns to the shape before the first border.
                if (rec == null) rec = Capture(tr, db, h, d.Area(a) ?? live.Area(a));
                // An area laid in this commit takes the new id and lay, and its own copy of the
                // band list.
                if (fin)
                {
                    rec.BorderId = nl.Key;
                    rec.Lay = nl.Value;
                    List<string> hm;
                    rec.Band = bands.TryGetValue(a, out hm) ? new List<string>(hm) : new List<string>();
                }
                // Pairs and steps come from the draft when the area was laid now or its record has
                // none yet; otherwise the recorded ones stay.
                if (fin || rec.Pairs.Count == 0)
                {
                    rec.Pairs = new Dictionary<string, string>(d.Pairs, StringComparer.Ordinal);
                    rec.Steps = new Dictionary<string, string>(d.Steps, StringComparer.Ordinal);
                }
                // New inner polylines are tagged with the border id, or with "cut" where the area
                // carries none.
                Shape(tr, db, h, rec, loopsMm, mmPerU, rec.BorderId ?? "cut");
                o.Shrunk++;
            }
            return o;
        }

        // Removing a border from a file: its objects go and its records with them.
        public static Outcome Remove(Transaction tr, Database db,
            BorderDraft d, IDictionary<string, ObjectId> ids, double mmPerU)
        {
            foreach (DraftLay L in d.Lays) L.Item = null;   // no border laid at all
            d.Changed();
            // The commit then runs with no item on any lay, and its Removed count reports the lays
            // that had a border.
            return Commit(tr, db, d, ids, mmPerU);
        }

        // A new border's id.
        static string NewId() { return "B" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(); }

        // Erases one object of a border by its handle, where it is still there.
        static void EraseHandle(Transaction tr, Database db, string handle)
        {
            // IdOf gives Null for erased or unknown handles, so erasing the same handle twice does
            // nothing.
            ObjectId id = IdOf(db, handle);
            if (id.IsNull) return;
            try
            {
                // The object is opened even if erased and erased only if it is not. A failure is
                // logged instead of thrown, so one object cannot stop a whole commit.
                DBObject o = tr.GetObject(id, OpenMode.ForWrite, false, true);
                if (!o.IsErased) o.Erase();
            }
            catch (System.Exception ex) { Fault.Note("BorderDraw — a border's object was not erased", ex); }
        }

        // The plane, level and layer a band is drawn on.
        sealed class Frame { public Vector3d Normal = Vector3d.ZAxis; public double Elevation; public string Layer; }

        // The frame of the given area's hatch, or the plain one.
        static Frame FrameOf(Transaction tr, IDictionary<string, ObjectId> ids, string first)
        {
            // The default frame is the Z axis, elevation zero and no layer.
            Frame f = new Frame();
            ObjectId id;
            // No usable first area leaves the default frame.
            if (first == null || !ids.TryGetValue(first, out id) || id.IsNull) return f;
            // A failure, such as the id not being a hatch, keeps whatever was already copied.
            try
            {
                Hatch h = (Hatch)tr.GetObject(id, OpenMode.ForRead);
                f.Normal = h.Normal;
                f.Elevation = h.Elevation;
                f.Layer = h.Layer;
            }
            catch { }
            return f;
        }

        // A first record for an area: its outline as it is now.
        static BorderRecord Capture(Transaction tr, Database db, Hatch h, PlanArea plan)
        {
            // The plan comes from the caller, and the fingerprint of the captured outline handles
            // is the base StyleValue compares against.
            BorderRecord r = new BorderRecord { Outline = RawLoops(h), Plan = plan };
            r.Fp = OutlineFp(tr, db, r.OutlineHandles);
            return r;
        }

        // Drops a hatch's ties and all its loops.
        static void Untie(Transaction tr, Hatch h)
        {
            // Removing ties and loops needs write access.
            if (!h.IsWriteEnabled) h.UpgradeOpen();
            try
            {
                // A failure to drop the ties is logged and the hatch is still made
                // non-associative.
                if (h.Associative) h.RemoveAssociatedObjectIds();
            }
            catch (System.Exception ex) { Fault.Note("BorderDraw.Untie — the boundary objects kept their tie", ex); }
            // All loops go, so the following AppendLoop calls start from an empty hatch.
            h.Associative = false;
            while (h.NumberOfLoops > 0) h.RemoveLoopAt(0);
        }

        // Shapes an area (and its sibling) to the given loops: a loop that an
        // outline curve already holds is tied to that curve, every other loop
        // gets a closed polyline of its own, tagged and kept on the record.
        static void Shape(Transaction tr, Database db, Hatch h, BorderRecord rec,
            IList<IList<LayPt>> loopsMm, double mmPerU, string tag)
        {
            // The sibling hatch is untied and tied to the same polylines, so both hatches follow
            // one boundary.
            Hatch sib = SiblingOf(tr, db, h);
            if (!h.IsWriteEnabled) h.UpgradeOpen();
            Untie(tr, h);
            if (sib != null) { sib.UpgradeOpen(); Untie(tr, sib); }
            // Polylines drawn by an earlier Shape are erased and forgotten; the new ones take
            // their place in Inner.
            foreach (string g in rec.Inner) EraseHandle(tr, db, g);
            rec.Inner.Clear();
            // New polylines go into the hatch's own block, which need not be the modelspace.
            BlockTableRecord owner = (BlockTableRecord)tr.GetObject(h.OwnerId, OpenMode.ForWrite);
            List<ObjectId> polys = new List<ObjectId>();
            List<KeyValuePair<string, IList<LayPt>>> lines = new List<KeyValuePair<string, IList<LayPt>>>();
            // Each distinct handle of the recorded outline is read as points in mm; only curves
            // with at least three points can hold a loop.
            foreach (string hd in rec.Outline.SelectMany(x => x.Handles).Distinct())
            {
                List<LayPt> pts = ShapeWriter.LineMm(tr, db, hd, h.Normal, mmPerU);
                if (pts != null && pts.Count >= 3)
                    lines.Add(new KeyValuePair<string, IList<LayPt>>(hd, pts));
            }
            foreach (IList<LayPt> l in loopsMm)
            {
                if (l == null || l.Count < 3) continue;
                // The first loop is never matched to a curve: Tie makes it outermost and it gets
                // its own polyline. Later loops are matched against the outline curves with a
                // tolerance of 1.0.
                string holder = polys.Count > 0 ? ShapeTie.Holder(l, lines, 1.0) : null;
                if (holder != null)
                {
                    // If the holding curve has vanished, the loop falls through to a new polyline.
                    ObjectId held = IdOf(db, holder);
                    if (!held.IsNull)
                    {
                        tr.GetObject(held, OpenMode.ForWrite);
                        polys.Add(held);
                        continue;
                    }
                }
                // Vertices are converted from mm to drawing units by dividing by mmPerU: with 1000
                // mm per unit, a point at 2500 mm becomes 2.5.
                Polyline pl = new Polyline();
                for (int k = 0; k < l.Count; k++)
                    pl.AddVertexAt(k, new Point2d(l[k].X / mmPerU, l[k].Y / mmPerU), 0, 0, 0);
                pl.Closed = true;
                pl.SetDatabaseDefaults(db);
                // The polyline shares the hatch's plane, level and layer; a layer that cannot be
                // set is ignored.
                pl.Normal = h.Normal;
                pl.Elevation = h.Elevation;
                try { pl.Layer = h.Layer; } catch { }
                owner.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // The polyline is tagged, and its handle goes into Inner so the next Shape or
                // Regrow erases it.
                Tag(tr, db, pl, tag);
                polys.Add(pl.ObjectId);
                rec.Inner.Add(pl.ObjectId.Handle.ToString());
            }
            // The hatches are tied, the laid record learns the new outline, and only then is the
            // border record written.
            Tie(h, polys);
            if (sib != null) Tie(sib, polys);
            AfterShape(tr, db, h, mmPerU);
            Write(tr, h, rec);
        }

        // Adds holes (and their outline loops) to an area's record, or takes
        // them off it; the record is written only where something changed.
        internal static bool ShapeHole(Transaction tr, Database db, Hatch h,
            IList<IList<LayPt>> holesMm, IList<RawLoop> raws, ICollection<string> lines,
            bool add, double tolMm)
        {
            // Only an area with a record that has a plan can take or drop holes.
            BorderRecord r = Read(tr, h);
            if (r == null || r.Plan == null) return false;
            bool changed = false;
            if (add)
            {
                foreach (IList<LayPt> l in holesMm)
                {
                    // A hole already in the plan within tolMm is not added twice.
                    if (r.Plan.Holes.Any(x => LayShapes.SameOutline(x, l, tolMm))) continue;
                    r.Plan.Holes.Add(l.ToList());
                    // HoleArcs is kept index-aligned with Holes, so a new hole gets an empty arc
                    // list.
                    r.Plan.HoleArcs.Add(new List<int[]>());
                    changed = true;
                }
                if (raws != null)
                    foreach (RawLoop raw in raws)
                    {
                        // A raw loop is skipped when an outline loop with handles already has the
                        // same handle sequence.
                        if (r.Outline.Any(x => x.Handles.Count > 0 && x.Handles.SequenceEqual(raw.Handles))) continue;
                        r.Outline.Add(raw);
                        changed = true;
                    }
            }
            else
            {
                // The loop walks backwards so RemoveAt does not shift holes still to be checked.
                for (int i = r.Plan.Holes.Count - 1; i >= 0; i--)
                {
                    List<LayPt> hl = r.Plan.Holes[i];
                    if (!holesMm.Any(s => LayShapes.SameOutline(hl, s, tolMm))) continue;
                    r.Plan.Holes.RemoveAt(i);
                    // The matching arc list is removed at the same index where it exists.
                    if (i < r.Plan.HoleArcs.Count) r.Plan.HoleArcs.RemoveAt(i);
                    changed = true;
                }
                // An outline loop goes only when every one of its handles is among the given
                // lines; loops with no handles are kept.
                if (lines != null)
                    changed |= r.Outline.RemoveAll(l =>
                        l.Handles.Count > 0 && l.Handles.All(lines.Contains)) > 0;
            }
            if (!changed) return false;
            // A changed record gets a fresh fingerprint, so StyleValue does not report its own
            // edit as a move.
            r.Fp = OutlineFp(tr, db, r.OutlineHandles);
            Write(tr, h, r);
            return true;
        }

        // Ties a hatch to its polylines: the first is the outermost loop.
        static void Tie(Hatch h, IList<ObjectId> polys)
        {
            h.Associative = true;
            // Each loop is tied to exactly one object. The first becomes Outermost, so the
            // caller's order decides which loop is the outer one.
            for (int i = 0; i < polys.Count; i++)
                h.AppendLoop(i == 0 ? HatchLoopTypes.Outermost : HatchLoopTypes.Default,
                    new ObjectIdCollection(new[] { polys[i] }));
            // A failed evaluation is logged and the ties stay in place.
            try { h.EvaluateHatch(true); }
            catch (System.Exception ex) { Fault.Note("BorderDraw — a field did not evaluate", ex); }
        }

        // Grows an area back to the outline it had before its border, and
        // drops its record.
        static void Regrow(Transaction tr, Database db, Hatch h, BorderRecord rec)
        {
            // The sibling is untied and restored together with the hatch.
            Hatch sib = SiblingOf(tr, db, h);
            if (!h.IsWriteEnabled) h.UpgradeOpen();
            Untie(tr, h);
            if (sib != null) { sib.UpgradeOpen(); Untie(tr, sib); }
            // Inner polylines are erased; Inner is not cleared because the whole record is dropped
            // below.
            foreach (string g in rec.Inner) EraseHandle(tr, db, g);
            // Both hatches get the recorded outline loops back.
            Restore(db, h, rec.Outline);
            if (sib != null) Restore(db, sib, rec.Outline);
            // The unit scale comes from the database, because Regrow is not given one.
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            AfterShape(tr, db, h, mmPerU);
            // The border record is removed, so the next commit captures this area's outline
            // afresh.
            Write(tr, h, null);
        }

        // Puts the recorded loops back: tied to their curves where every one
        // is still there, otherwise as plain loops of the recorded points.
        static void Restore(Database db, Hatch h, IList<RawLoop> loops)
        {
            // Each loop's handles are resolved to ids in the drawing.
            List<List<ObjectId>> ties = loops
                .Select(l => l.Handles.Select(x => IdOf(db, x)).ToList()).ToList();
            // Ties are used only if there is at least one loop and every loop has at least one
            // handle that still resolves; a single missing curve makes every loop plain.
            if (loops.Count > 0 && ties.All(t => t.Count > 0 && t.All(x => !x.IsNull)))
            {
                h.Associative = true;
                // Loop types are cast back from the stored ints.
                for (int i = 0; i < loops.Count; i++)
                    h.AppendLoop((HatchLoopTypes)loops[i].Type, new ObjectIdCollection(ties[i].ToArray()));
            }
            else
            {
                h.Associative = false;
                foreach (RawLoop r in loops)
                {
                    Point2dCollection ps = new Point2dCollection();
                    DoubleCollection bs = new DoubleCollection();
                    for (int i = 0; i < r.Count; i++)
                    {
                        ps.Add(new Point2d(r.X[i], r.Y[i]));
                        // A missing bulge is taken as 0, a straight segment.
                        bs.Add(i < r.Bulge.Count ? r.Bulge[i] : 0);
                    }
                    // The first point is repeated with bulge 0 to close the loop, undoing the drop
                    // made in RawLoops.
                    ps.Add(new Point2d(r.X[0], r.Y[0]));
                    bs.Add(0);
                    h.AppendLoop((HatchLoopTypes)r.Type, ps, bs);
                }
            }
            try { h.EvaluateHatch(true); }
            catch (System.Exception ex) { Fault.Note("BorderDraw — a field grown back did not evaluate", ex); }
        }

        // A laid field learns the fingerprint of its new outline.
        static void AfterShape(Transaction tr, Database db, Hatch h, double mmPerU)
        {
            try
            {
                LayRecord lr;
                // Only a hatch that is a laid field has a record to update.
                if (!LayHatch.IsLaid(h, out lr) || lr == null) return;
                List<IList<LayPt>> loops = LayHatch.Loops(h, mmPerU, null);
                // A hatch with no loops gets an empty fingerprint.
                lr.Fp = loops == null || loops.Count == 0 ? "" : LayHatch.OutlineFp(loops);
                LayHatch.Write(tr, db, h, lr);
            }
            catch (System.Exception ex) { Fault.Note("BorderDraw — a laid field's record did not learn its new outline", ex); }
        }

        // The hatch placed alongside an area's first hatch, or nothing.
        static Hatch SiblingOf(Transaction tr, Database db, Hatch h)
        {
            try
            {
                string key;
                int slot;
                // Only the hatch in slot 0 has a sibling, looked up in slot 1 under the same key;
                // any failure gives null.
                if (!HatchPlacer.ReadHatchIdentity(h, out key, out slot) || slot != 0) return null;
                return LayPlacer.Sibling(tr, db, h, key, 1);
            }
            catch { return null; }
        }

        // Whether an object is one a border drew.
        public static bool IsBand(DBObject o)
        {
            try
            {
                // A hatch is a band if it has any xdata under DrawnApp; any failure means it is
                // not.
                using (ResultBuffer rb = o == null ? null : o.GetXDataForApplication(DrawnApp))
                    return rb != null;
            }
            catch { return false; }
        }
        // The border a drawn object belongs to, or nothing.
        public static string BandBorderId(DBObject o)
        {
            try
            {
                using (ResultBuffer rb = o == null ? null : o.GetXDataForApplication(DrawnApp))
                {
                    if (rb == null) return null;
                    // The first ASCII string is the border id. An empty one gives null, matching
                    // the empty string Tag writes for a null id.
                    foreach (TypedValue v in rb)
                        if (v.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                        {
                            string s = v.Value as string;
                            return string.IsNullOrEmpty(s) ? null : s;
                        }
                }
            }
            catch { }
            return null;
        }

        // Gives a band its item, so it is counted and tagged as that item.
        static void Identify(Transaction tr, Database db, Hatch h, BorderItem it)
        {
            // Only a band with an item that names a block can be identified.
            if (h == null || it == null || string.IsNullOrEmpty(it.BlockId)) return;
            try
            {
                HatchPlacer.EnsureRegApp(db, tr);
                string part0, part1, part2, part3;
                // The variant key is split into four parts that go into the identity xdata.
                CountEngine.SplitVariantKey(it.VariantKey, out part0, out part1, out part2, out part3);
                string variantId = null;
                // A failed variant lookup leaves the variant id null, and the identity is still
                // written.
                try { variantId = Db.VariantIdFor(it.BlockId, it.VariantKey); } catch { }
                h.XData = HatchPlacer.IdentityXData(it.BlockId, it.Name,
                    part0, part1, part2, part3, 0, null, variantId, null);
            }
            catch (System.Exception ex) { Fault.Note("BorderDraw — a band was not given its item (it is not counted or tagged)", ex); }
        }

        // The one tag of ours on every object a border draws.
        static void Tag(Transaction tr, Database db, Entity e, string borderId)
        {
            // The application is registered on first use; the table is upgraded to write only
            // then.
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!rat.Has(DrawnApp))
            {
                rat.UpgradeOpen();
                RegAppTableRecord app = new RegAppTableRecord { Name = DrawnApp };
                rat.Add(app);
                tr.AddNewlyCreatedDBObject(app, true);
            }
            // The xdata holds the application name and the border id, or an empty string.
            e.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, DrawnApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, borderId ?? ""));
        }

        // Draws a border's band into the modelspace and returns the handles
        // drawn. True size: one hatch of a pattern made from the pieces'
        // joints for the ring, another for the cuts. Otherwise one hatch per
        // course of an edge, and one per corner or taper piece.
        static List<string> DrawBand(Transaction tr, Database db, PlanGeo g, bool trueSize,
            BorderItem it, string bid, Frame f, double mmPerU)
        {
            // Band handles are collected in the order they are drawn.
            List<string> made = new List<string>();
            // Total area of the usable pieces (three or more points). Absolute values make the
            // winding direction irrelevant.
            double allArea = g.Pieces.Where(p => p.Poly != null && p.Poly.Count >= 3)
                .Sum(p => Math.Abs(LayMath.Area(p.Poly)));
            // a hatch's pieces by kind, with its share of the run by area
            Action<Hatch, List<BorderPiece>> tally = (hh, mine) =>
            {
                // Nothing is kept without an item or pieces.
                if (it == null || mine.Count == 0) return;
                try
                {
                    double ap = mine.Where(p => p.Poly != null && p.Poly.Count >= 3)
                        .Sum(p => Math.Abs(LayMath.Area(p.Poly)));
                    // A hatch's share of the run is split by area: with a 12000 mm run, 600 of
                    // area in all and 150 in this hatch, it gets 12000 × 150 / 600 = 3000. With no
                    // area at all the share is 0.
                    PieceTallyX.Write(tr, db, hh, PieceTally.Of(mine,
                        new BorderUnit(it.BlockId, it.L, it.W, 5.0, false),
                        allArea > 0 ? g.Run * ap / allArea : 0));
                }
                catch (System.Exception ex) { Fault.Note("BorderDraw — a band's pieces by kind were not kept (the schedule shows its m² alone)", ex); }
            };
            // the pieces whose centre lies inside an odd number of the loops
            Func<IEnumerable<IList<LayPt>>, List<BorderPiece>> inside = ls =>
            {
                // A piece counts if its centroid lies inside an odd number of the loops: a piece
                // between an outer ring and its island is inside one loop and kept, while one
                // inside the island is inside two and left out.
                List<IList<LayPt>> L2 = ls.ToList();
                return g.Pieces.Where(p => p.Poly != null && p.Poly.Count >= 3
                    && (L2.Count(l => LayMath.Inside(l, LayMath.Centroid(p.Poly))) & 1) == 1).ToList();
            };
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // A new hatch is added to the modelspace and the transaction before its plane, level
            // and layer are set. It is not associative, because its loops are plain points.
            Func<Hatch> fresh = () =>
            {
                Hatch nh = new Hatch();
                nh.SetDatabaseDefaults(db);
                ms.AppendEntity(nh);
                tr.AddNewlyCreatedDBObject(nh, true);
                nh.Normal = f.Normal;
                nh.Elevation = f.Elevation;
                if (!string.IsNullOrEmpty(f.Layer))
                    try { nh.Layer = f.Layer; } catch { }
                nh.Associative = false;
                return nh;
            };
            // A loop with fewer than three points is ignored. Points go from mm to units, the
            // first point is repeated to close the loop, every bulge is 0, and the loop is
            // appended as External.
            Action<Hatch, IList<LayPt>> loop = (h, l) =>
            {
                if (l == null || l.Count < 3) return;
                Point2dCollection ps = new Point2dCollection();
                DoubleCollection bs = new DoubleCollection();
                foreach (LayPt p in l)
                {
                    ps.Add(new Point2d(p.X / mmPerU, p.Y / mmPerU));
                    bs.Add(0);
                }
                ps.Add(new Point2d(l[0].X / mmPerU, l[0].Y / mmPerU));
                bs.Add(0);
                h.AppendLoop(HatchLoopTypes.External, ps, bs);
            };
            // The frame's normal as an array, for LayHatch.OcsUcs.
            double[] normal = { f.Normal.X, f.Normal.Y, f.Normal.Z };
            // Cut polygons from every entry of g.Cuts are flattened into one list; those with
            // fewer than three points are dropped.
            List<List<LayPt>> cuts = g.Cuts.SelectMany(kv => kv.Value)
                .Where(c => c != null && c.Count >= 3).ToList();

            if (trueSize)
            {
                // The ring hatch's loops are the plan loops, the inner loops, and both the outer
                // loop and the island of each box.
                List<IList<LayPt>> rings = new List<IList<LayPt>>();
                foreach (PlanLoop pl in g.Loops) rings.Add(pl.Pts);
                foreach (List<LayPt> q in g.Inner) rings.Add(q);
                foreach (PlanBox bx in g.Boxes) { rings.Add(bx.Outer); rings.Add(bx.Island); }
                List<IList<LayPt>> all = rings.Concat(cuts.Cast<IList<LayPt>>()).ToList();
                // Joints are found against the rings and cuts with a tolerance of 1.0 and grouped
                // into pattern families about the origin (0,0), which the band origin set below
                // matches.
                List<PatFamily> fams = BandPattern.Families(BandPattern.Joints(g.Pieces, all, 1.0), new LayPt(0, 0));
                string name = BandPattern.Name(fams);
                // The pattern text is registered under its name before any hatch uses it.
                PatternCache.Band(name, BandPattern.Text(name, fams));
                Action<List<IList<LayPt>>> draw = ls =>
                {
                    // An empty loop list draws nothing, so no hatch is made.
                    if (ls.Count == 0) return;
                    Hatch band = fresh();
                    using (LayHatch.OcsUcs(db, normal))
                    {
                        // The pattern is built in mm, so a scale of 1/mmPerU fits it to drawing
                        // units: 1 at 1 mm per unit, 0.001 at 1000.
                        band.PatternScale = 1.0 / mmPerU;
                        band.SetHatchPattern(HatchPatternType.CustomDefined, name);
                        band.PatternScale = 1.0 / mmPerU;
                        band.PatternAngle = 0;
                        band.Origin = new Point2d(0, 0);
                        foreach (IList<LayPt> l in ls) loop(band, l);
                        try { band.EvaluateHatch(true); }
                        catch (System.Exception ex) { Fault.Note("BorderDraw — a band did not evaluate", ex); }
                    }
                    // Each band is identified, tagged, recorded and tallied with the pieces inside
                    // its own loops.
                    Identify(tr, db, band, it);
                    Tag(tr, db, band, bid);
                    made.Add(band.ObjectId.Handle.ToString());
                    tally(band, inside(ls));
                };
                // The ring hatch is drawn only when there is a ring or a box. The cut hatch is
                // always attempted, and draw returns at once when there are no cuts.
                if (g.Ring.Count > 0 || g.Boxes.Count > 0) draw(rings);
                draw(cuts.Cast<IList<LayPt>>().ToList());
                return made;
            }

            // Other sizes: ordinary edge pieces are grouped by loop, edge and course, so loop 0,
            // edge 2, course 1 gives key "0:2:1". Tapers, corners and pieces with no edge each get
            // their own key "p0", "p1" and so on.
            Dictionary<string, List<BorderPiece>> legs = new Dictionary<string, List<BorderPiece>>();
            int loose = 0;
            foreach (BorderPiece p in g.Pieces)
            {
                string key = p.Kind != PieceKind.Taper && p.Kind != PieceKind.Corner && p.Edge >= 0
                    ? p.Loop + ":" + p.Edge + ":" + p.Course
                    : "p" + loose++;
                List<BorderPiece> leg;
                if (!legs.TryGetValue(key, out leg)) legs[key] = leg = new List<BorderPiece>();
                leg.Add(p);
            }
            foreach (List<BorderPiece> leg in legs.Values)
            {
                // The angle of the first piece's long side, in degrees, is turned into radians for
                // the pattern.
                double ang = BorderCutList.LongAngle(leg[0].Poly) * Math.PI / 180.0;
                Hatch band = fresh();
                using (LayHatch.OcsUcs(db, normal))
                {
                    // The item's allocation look is tried first. Without an item, or when that
                    // gives null, a predefined pattern is used: the item's hatch name, or ANSI31
                    // when it has none or its pattern cannot be set.
                    if (it == null || HatchPlacer.ApplyAllocationLook(tr, db, band, it.BlockId, it.VariantKey, false) == null)
                    {
                        JobPatternReach.Ensure(it?.Hatch);
                        try
                        {
                            band.SetHatchPattern(HatchPatternType.PreDefined,
                                string.IsNullOrEmpty(it?.Hatch) ? "ANSI31" : it.Hatch);
                        }
                        catch { band.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31"); }
                    }
                    // The angle is folded into [0, π): -π/4 becomes 3π/4 and 5π/4 becomes π/4, so
                    // opposite directions hatch alike.
                    band.PatternAngle = (ang % Math.PI + Math.PI) % Math.PI;
                    // Each usable piece becomes its own loop; a piece that fails to append is
                    // skipped.
                    foreach (BorderPiece p in leg)
                        if (p.Poly != null && p.Poly.Count >= 3)
                            try { loop(band, p.Poly); } catch { }
                    try { band.EvaluateHatch(true); }
                    catch (System.Exception ex) { Fault.Note("BorderDraw — a band leg did not evaluate", ex); }
                }
                Identify(tr, db, band, it);
                Tag(tr, db, band, bid);
                made.Add(band.ObjectId.Handle.ToString());
                tally(band, leg);
            }
            return made;
        }

        // Redraws an area's border on its outline as it is now: the border is
        // removed, the scene read again and the same border laid once more.
        public static bool Redraw(Transaction tr, Database db, Hatch h,
            ISet<string> done, out string line)
        {
            // Every path returns true; the outcome is reported only in line.
            line = null;
            BorderRecord r = Read(tr, h);
            if (r == null || string.IsNullOrEmpty(r.BorderId) || r.Lay == null)
            {
                line = "no border on this area";
                return true;
            }
            // A border shared by several areas is redrawn once per done set; later areas return
            // with no line.
            if (done != null && !done.Add(r.BorderId)) return true;
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            List<ObjectId> areas = new List<ObjectId>();
            // The lay's areas that still resolve are used, or only this hatch if none does.
            foreach (string a in r.Lay.Areas)
            {
                ObjectId id = IdOf(db, a);
                if (!id.IsNull) areas.Add(id);
            }
            if (areas.Count == 0) areas.Add(h.ObjectId);
            List<string> notes = new List<string>();
            // The scene is read and a draft opened on it, then Remove takes every border in that
            // scene off.
            BorderScene.Result before = BorderScene.Read(tr, db, areas, mmPerU, notes);
            List<BorderItem> items = BorderScene.Items();
            BorderDraft gone = new BorderDraft(before.Areas, before.Info, items,
                before.Placed, before.Pairs, before.Steps);
            gone.Open(before.Selected);
            Remove(tr, db, gone, before.Ids, mmPerU);
            // The scene is read again after the removal, so areas are back on their outlines.
            BorderScene.Result scene = BorderScene.Read(tr, db, areas, mmPerU, notes);
            // Pairs and steps come from the record rather than the scene, so the border is laid as
            // it was.
            BorderDraft again = new BorderDraft(scene.Areas, scene.Info, items,
                scene.Placed, r.Pairs, r.Steps);
            again.Open(scene.Selected);
            DraftLay lay = r.Lay.Clone();
            // With From null, Commit treats the lay as a new border with a fresh id; the old bands
            // are already gone.
            lay.From = null;
            // Only areas present in the new scene keep the lay.
            lay.Areas = lay.Areas.Where(a => scene.Areas.Exists(x => x.Id == a)).ToList();
            // If no area is left or the item cannot be found, the border stays removed and the
            // areas keep their outlines.
            if (lay.Areas.Count == 0 || again.ItemOf(lay.Item) == null)
            {
                line = "the border's item is no longer on the project — its areas are back on their outline";
                return true;
            }
            // The one lay is the whole draft and is current.
            again.Lays = new List<DraftLay> { lay };
            again.Cur = 0;
            again.Changed();
            Outcome o = Commit(tr, db, again, scene.Ids, mmPerU);
            // For example "border redrawn on the outline as it is now — 3 fields follow it", or "1
            // field" when one area is reshaped.
            line = "border redrawn on the outline as it is now — " + o.Shrunk
                + (o.Shrunk == 1 ? " field" : " fields") + " follow it";
            return true;
        }

        // Writes the host record, with the border's id, lay, band and totals,
        // on every object of a band drawn round an outline.
        static void StampHost(Transaction tr, Database db, List<string> drawn,
            BorderHostRecord host, string bid, DraftLay keep, double lengthM, int pieces)
        {
            // Nothing is stamped without drawn handles or a host record.
            if (drawn == null || drawn.Count == 0 || host == null) return;
            // The record is parsed from the host's text, or a new one where that gives nothing,
            // then filled with this border's values.
            BorderHostRecord r = BorderHostRecord.Parse(host.ToText()) ?? new BorderHostRecord();
            r.BorderId = bid;
            r.Lay = keep != null ? keep.Clone() : null;
            r.Band = new List<string>(drawn);
            r.LengthM = lengthM;
            r.Pieces = pieces;
            // The kept lay names this border, as the area records do.
            if (r.Lay != null) r.Lay.From = bid;
            // Every band handle that resolves gets the record; a failure on one is logged and the
            // rest still go on.
            foreach (string hd in drawn)
            {
                ObjectId id = IdOf(db, hd);
                if (id.IsNull) continue;
                try { WriteHost(tr, tr.GetObject(id, OpenMode.ForWrite), r); }
                catch (System.Exception ex) { Fault.Note("BorderDraw — a band did not learn its outline (Health will not follow it)", ex); }
            }
        }

        // Reads a band's host record, or nothing.
        public static BorderHostRecord ReadHost(Transaction tr, DBObject o)
        {
            // Same reading as Read, under HostKey, with any failure logged and giving null.
            try
            {
                if (o == null || o.ExtensionDictionary.IsNull) return null;
                DBDictionary d = tr.GetObject(o.ExtensionDictionary,
                    OpenMode.ForRead) as DBDictionary;
                if (d == null || !d.Contains(HostKey)) return null;
                Xrecord xr = tr.GetObject(d.GetAt(HostKey),
                    OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                StringBuilder sb = new StringBuilder();
                foreach (TypedValue v in xr.Data)
                    if (v.TypeCode == (int)DxfCode.Text) sb.Append(v.Value as string);
                return BorderHostRecord.Parse(sb.ToString());
            }
            catch (System.Exception ex) { Fault.Note("BorderDraw.ReadHost — a band's outline record could not be read", ex); return null; }
        }
        // A null record removes the host xrecord.
        public static void WriteHost(Transaction tr, DBObject o, BorderHostRecord r)
        {
            // A null object is ignored; otherwise writing follows Write under HostKey.
            if (o == null) return;
            if (!o.IsWriteEnabled) o.UpgradeOpen();
            if (r == null)
            {
                // Removal takes out only the host xrecord.
                if (o.ExtensionDictionary.IsNull) return;
                DBDictionary d = (DBDictionary)tr.GetObject(o.ExtensionDictionary,
                    OpenMode.ForWrite);
                if (d.Contains(HostKey))
                {
                    DBObject xo = tr.GetObject(d.GetAt(HostKey), OpenMode.ForWrite);
                    d.Remove(HostKey); xo.Erase();
                }
                return;
            }
            // The record is chunked and stored the same way as a border record, so ReadHost joins
            // it back.
            if (o.ExtensionDictionary.IsNull) o.CreateExtensionDictionary();
            DBDictionary dd = (DBDictionary)tr.GetObject(o.ExtensionDictionary,
                OpenMode.ForWrite);
            Xrecord x;
            if (dd.Contains(HostKey))
                x = (Xrecord)tr.GetObject(dd.GetAt(HostKey), OpenMode.ForWrite);
            else
            {
                x = new Xrecord();
                dd.SetAt(HostKey, x);
                tr.AddNewlyCreatedDBObject(x, true);
            }
            x.Data = new ResultBuffer(BorderRecord.Chunks(r.ToText(), 1000)
                .Select(c => new TypedValue((int)DxfCode.Text, c)).ToArray());
        }

        // The loops of an outline as it is now, in mm: a hatch's own loops,
        // or a curve with the hole curves named by handle.
        public static List<IList<LayPt>> HostLoops(Transaction tr, Database db, Entity host,
            IEnumerable<string> holeHandles, double mmPerU, out List<List<int[]>> arcs,
            out double[] normal, out double elevation, out List<ObjectId> holes)
        {
            // Defaults are set first so every out value is defined on every return: no arcs, the Z
            // axis, elevation zero, no holes.
            arcs = new List<List<int[]>>();
            normal = new double[] { 0, 0, 1 };
            elevation = 0;
            holes = new List<ObjectId>();
            if (host == null) return null;
            try
            {
                Hatch hatch = host as Hatch;
                // A hatch gives its own loops, with arcs filled in, and its normal and elevation;
                // no loops means null.
                if (hatch != null)
                {
                    normal = new[] { hatch.Normal.X, hatch.Normal.Y, hatch.Normal.Z };
                    elevation = hatch.Elevation;
                    List<IList<LayPt>> hl = LayHatch.Loops(hatch, mmPerU, arcs);
                    return hl != null && hl.Count > 0 ? hl : null;
                }
                Curve cv = host as Curve;
                // Anything that is neither a hatch nor a curve has no loops.
                if (cv == null) return null;
                List<int[]> outerArcs = new List<int[]>();
                List<LayPt> outer = LayHatch.CurveLoop(cv, mmPerU, outerArcs);
                if (outer == null) return null;
                List<IList<LayPt>> loops = new List<IList<LayPt>> { outer };
                arcs.Add(outerArcs);
                // Hole curves that resolve and give a loop are added after the outer loop; arcs
                // gets one list per loop, and holes lists only the ids used.
                foreach (string hd in holeHandles ?? Enumerable.Empty<string>())
                {
                    ObjectId id = IdOf(db, hd);
                    if (id.IsNull) continue;
                    Curve hc = tr.GetObject(id, OpenMode.ForRead) as Curve;
                    List<int[]> ha = new List<int[]>();
                    List<LayPt> hp = hc != null ? LayHatch.CurveLoop(hc, mmPerU, ha) : null;
                    if (hp != null)
                    {
                        loops.Add(hp);
                        arcs.Add(ha);
                        holes.Add(id);
                    }
                }
                // Normal and elevation come from a polyline directly, or from the plane of any
                // other curve and its start point's Z. A failure here, for example a curve with no
                // plane, keeps the defaults.
                try
                {
                    Polyline pl = cv as Polyline;
                    if (pl != null)
                    {
                        normal = new[] { pl.Normal.X, pl.Normal.Y, pl.Normal.Z };
                        elevation = pl.Elevation;
                    }
                    else
                    {
                        Vector3d n = cv.GetPlane().Normal;
                        normal = new[] { n.X, n.Y, n.Z };
                        elevation = cv.StartPoint.Z;
                    }
                }
                catch { }
                return loops;
            }
            catch (System.Exception ex)
            {
                Fault.Note("BorderDraw.HostLoops — an outline could not be read as it is now", ex);
                return null;
            }
        }

        // Every band in the modelspace drawn round an outline, by border.
        public static List<HostedBand> HostedBands(Transaction tr, Database db)
        {
            Dictionary<string, HostedBand> byId = new Dictionary<string, HostedBand>(StringComparer.Ordinal);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Only hatches are opened; the test uses the id's class, so other objects are
                // skipped without being read.
                if (id.IsErased || id.ObjectClass == null || id.ObjectClass.DxfName != "HATCH") continue;
                DBObject o;
                try { o = tr.GetObject(id, OpenMode.ForRead); }
                catch { continue; }
                // A hatch counts only if it carries the band tag and a host record that names a
                // border.
                if (o.ExtensionDictionary.IsNull || !IsBand(o)) continue;
                BorderHostRecord r = ReadHost(tr, o);
                if (r == null || string.IsNullOrEmpty(r.BorderId)) continue;
                HostedBand hb;
                // Hatches are grouped by border id, and the record kept for a group is the one
                // from its first hatch found.
                if (!byId.TryGetValue(r.BorderId, out hb))
                    byId[r.BorderId] = hb = new HostedBand { BorderId = r.BorderId, Record = r };
                hb.Hatches.Add(id);
            }
            return byId.Values.ToList();
        }

        public sealed class HostedBand
        {
            public string BorderId;
            public BorderHostRecord Record;
            public List<ObjectId> Hatches = new List<ObjectId>();
            public string Handles
            {
                // The group's handles joined with commas in the order they were found.
                get { return string.Join(",", Hatches.Select(x => x.Handle.ToString())); }
            }
        }
    }
}
