using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>What gets into a drawing for an Access Ramp or Access Steps, and every read back.
    /// The outline, lines and write-outs go into model space and are wrapped into one block on the
    /// piece's layer; every piece carries <c>LS_ACCESS</c> data, and the story is kept as an Xrecord
    /// in the <c>LS_ACCESS</c> dictionary.
    ///
    /// <para>When the piece is laid with an item, the item's surface is hatched under it, and the
    /// old surface's usage is carried over when <see cref="AccessIdentity.CarryOver"/> is set.</para></summary>
    public static class AccessDraw
    {
        /// <summary>Text height and the gap between the outline and a write-out, in mm on the
        /// sheet.</summary>
        private const double TextMm = 2.5;

        private const double GapMm = 1.5;

        /// <summary>The ramp's layer.</summary>
        public static string LayerRamp { get { return ToolLayers.Of(ToolLayers.Ramps); } }

        /// <summary>The steps' layer.</summary>
        public static string LayerSteps { get { return ToolLayers.Of(ToolLayers.Steps); } }

        /// <summary>The hand rails' layer.</summary>
        public static string LayerRail { get { return ToolLayers.Of(ToolLayers.Handrails); } }

        /// <summary>The LED grooves' layer.</summary>
        public static string LayerGroove { get { return ToolLayers.Of(ToolLayers.LedGrooves); } }

        /// <summary>The marker layer, shared with the kerb cut placer; the write-outs go on it too.</summary>
        public static string LayerMark { get { return KerbCutPlacer.MarkLayer; } }

        /// <summary>The <c>LS_ACCESS</c> data of a piece: the app name, then the words of
        /// <c>{Id, role, job}</c> in order.</summary>
        public static ResultBuffer XData(string id, string role, string job)
        {
            ResultBuffer rb = new ResultBuffer(new TypedValue(1001, "LS_ACCESS"));
            foreach (string w in AccessIdentity.Words(id, role, job))
            {
                rb.Add(new TypedValue(1000, w));
            }
            return rb;
        }

        /// <summary>The <c>LS_ACCESS</c> words of an object — <c>null</c> when it has none.</summary>
        private static List<string> Words(DBObject o)
        {
            if (o == null)
            {
                return null;
            }
            try
            {
                using (ResultBuffer rb = o.GetXDataForApplication("LS_ACCESS"))
                {
                    if (rb == null)
                    {
                        return null;
                    }
                    List<string> words = new List<string>();
                    foreach (TypedValue v in rb)
                    {
                        if (v.TypeCode == 1000)
                        {
                            // Only 1000 string values are gathered, so the 1001 app name is left
                            // out and the words start with the identity.
                            words.Add(v.Value as string);
                        }
                    }
                    return words;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>A piece's count rows: empty for anything that is not a piece's block.</summary>
        public static List<AccessCount.Tally> CountsOf(DBObject o)
        {
            List<string> words = Words(o);
            string role;
            // Only the block of a piece carries count rows. Its outlines, lines, texts and hatch
            // carry identity words alone.
            if (words == null || AccessIdentity.Parse(words, out role) == null || role != "block")
            {
                return new List<AccessCount.Tally>();
            }
            return AccessCount.Parse(words);
        }

        public static string IdOf(DBObject o)
        {
            string role;
            // Anything without identity words gets "", so it never matches a real Id.
            return AccessIdentity.Parse(Words(o), out role) ?? "";
        }

        public static string RoleOf(DBObject o)
        {
            string role;
            AccessIdentity.Parse(Words(o), out role);
            return role ?? "";
        }

        /// <summary>Register <c>LS_ACCESS</c> in this drawing (required before data is written).</summary>
        public static void EnsureApp(Database db, Transaction tr)
        {
            // The app must be registered before any LS_ACCESS data is set, or setting the data
            // fails.
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has("LS_ACCESS"))
            {
                return;
            }
            rat.UpgradeOpen();
            RegAppTableRecord r = new RegAppTableRecord { Name = "LS_ACCESS" };
            rat.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        /// <summary>The ramp, steps, rail and groove layers, and the mark layer; an existing one is
        /// unlocked.</summary>
        public static void EnsureLayers(Database db, Transaction tr)
        {
            EnsureLayer(db, tr, LayerRamp, 30, true);
            EnsureLayer(db, tr, LayerSteps, 30, true);
            EnsureLayer(db, tr, LayerRail, 8, true);
            EnsureLayer(db, tr, LayerGroove, 4, true);
            KerbCutPlacer.EnsureMarkLayer(db, tr);
        }

        private static void EnsureLayer(Database db, Transaction tr, string name, short aci, bool plot)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer keeps its colour and plot setting and is only unlocked, so
            // entities can be written and erased on it. A failure to unlock is noted and not
            // thrown.
            if (lt.Has(name))
            {
                try
                {
                    LayerTableRecord existing = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead);
                    if (existing.IsLocked)
                    {
                        existing.UpgradeOpen();
                        existing.IsLocked = false;
                    }
                }
                catch (System.Exception e) { Fault.Note("AccessDraw.EnsureLayer — " + name + " could not be unlocked", e); }
                return;
            }
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord
            {
                Name = name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, aci),
                IsPlottable = plot
            };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>Store a piece's story (its record as JSON, chunked) in the <c>LS_ACCESS</c>
        /// dictionary, keyed by its Id: a record with this Id already there is removed and
        /// erased.</summary>
        public static void Write(Database db, Transaction tr, AccessRecord r)
        {
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary accessDic;
            if (nod.Contains("LS_ACCESS"))
            {
                accessDic = (DBDictionary)tr.GetObject(nod.GetAt("LS_ACCESS"), OpenMode.ForWrite);
            }
            else
            {
                nod.UpgradeOpen();
                accessDic = new DBDictionary();
                nod.SetAt("LS_ACCESS", accessDic);
                tr.AddNewlyCreatedDBObject(accessDic, true);
            }
            // Any record already stored under this Id is taken out of the dictionary and erased
            // first. SetAt below then adds a fresh record, so only one record per Id remains.
            if (accessDic.Contains(r.Id))
            {
                ObjectId oldId = accessDic.Remove(r.Id);
                try { if (!oldId.IsNull && !oldId.IsErased) { tr.GetObject(oldId, OpenMode.ForWrite).Erase(); } }
                catch (System.Exception e) { Fault.Note("AccessDraw.Write — the old record was not erased", e); }
            }
            ResultBuffer rb = new ResultBuffer();
            // The JSON is split into pieces of 1000 characters, each in its own code 1 value,
            // because one string value has a length limit. ReadAll joins them back in order.
            foreach (string chunk in BorderRecord.Chunks(r.ToJson(), 1000))
            {
                rb.Add(new TypedValue(1, chunk));
            }
            Xrecord xr = new Xrecord { Data = rb };
            // Keyed by the piece's id, so a re-write of the same piece replaces it.
            accessDic.SetAt(r.Id, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>Every <see cref="AccessRecord"/> in the drawing's <c>LS_ACCESS</c> dictionary
        /// that parses (<see cref="AccessRecord.FromJson"/>).</summary>
        public static List<AccessRecord> ReadAll(Database db, Transaction tr)
        {
            List<AccessRecord> ramps = new List<AccessRecord>();
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("LS_ACCESS"))
            {
                return ramps;
            }
            DBDictionary accessDic = (DBDictionary)tr.GetObject(nod.GetAt("LS_ACCESS"), OpenMode.ForRead);
            foreach (DBDictionaryEntry de in accessDic)
            {
                Xrecord xr = tr.GetObject(de.Value, OpenMode.ForRead) as Xrecord;
                // A non-Xrecord entry, or one with no data, is skipped. So is JSON that does not
                // parse.
                if (xr == null || xr.Data == null)
                {
                    continue;
                }
                StringBuilder sb = new StringBuilder();
                foreach (TypedValue tv in xr.Data)
                {
                    if (tv.TypeCode == 1)
                    {
                        sb.Append(tv.Value as string);
                    }
                }
                AccessRecord r = AccessRecord.FromJson(sb.ToString());
                if (r != null)
                {
                    ramps.Add(r);
                }
            }
            return ramps;
        }

        /// <summary>
        /// Returns the first record with this Id, or null. A null or unknown Id gives null.
        /// </summary>
        public static AccessRecord Read(Database db, Transaction tr, string id)
        {
            foreach (AccessRecord r in ReadAll(db, tr))
            {
                if (r.Id == id)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>A fresh proposed name for the next piece of this kind (<see cref="AccessRecord.NextName"/>),
        /// past the names of this drawing's pieces and of the project mirror's pieces of the kind.</summary>
        public static string NextName(Database db, string kind)
        {
            // Names are compared without regard to case, so "Ramp 1" and "ramp 1" count as the
            // same name.
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The drawing's names are gathered for every kind, while the mirror's names
                    // only for this kind. A failure in either source leaves out just that source's
                    // names.
                    foreach (AccessRecord r in ReadAll(db, tr))
                    {
                        taken.Add(r.Name);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception e) { Fault.Note("AccessDraw.NextName — the drawing's records", e); }
            try
            {
                foreach (Db.AccessMirrorRow row in Db.AccessMirrors())
                {
                    if (row.Kind == kind)
                    {
                        taken.Add(row.Name);
                    }
                }
            }
            catch (System.Exception e) { Fault.Note("AccessDraw.NextName — the project's mirror", e); }
            return AccessRecord.NextName(kind, taken);
        }

        /// <summary>Lay a piece in one transaction: when <paramref name="item"/> is given and can be
        /// read, a hatch of its surfacing (carrying the old surface's usage over), then the outlines,
        /// lines and write-outs, the story, the piece's old entities erased (its LED runs stay) and
        /// the rest wrapped into one block carrying the counts. The project's mirror is then written.
        ///
        /// <para>Returns <c>false</c> when nothing could be laid; otherwise what fell short is in
        /// <paramref name="notes"/>.</para></summary>
        public static bool Lay(Document doc, AccessRecord rec, Plan plan,
            AccessPlace.Item item, double mmPerU, double z, string cmd,
            out List<string> notes)
        {
            notes = new List<string>();
            // An outline list that is empty means there was no fit, as with Plan.From on null, so
            // nothing is laid.
            if (doc == null || rec == null || plan == null || plan.Outline.Count == 0)
            {
                return false;
            }
            // The notes are captured under a local name so the transaction lambda can add to them.
            // An out parameter cannot be used inside a lambda.
            List<string> said = notes;
            BorderItem onto = null;
            if (item != null)
            {
                try
                {
                    BlockDef b = Db.BlockJobFirst(item.BlockId);
                    if (b != null)
                    {
                        onto = CarParkDress.Paving(b, item.VariantKey);
                    }
                }
                catch (System.Exception e) { Fault.Note("AccessDraw.Lay — the item was not read", e); }
            }
            if (onto == null)
            {
                notes.Add("no hardscape item: the outline and its lines only, not counted"
                    + " (Item at the first prompt picks one).");
            }
            string layer = plan.Kind == "steps" ? LayerSteps : LayerRamp;
            int erased = 0;
            int kept = 0;
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                EnsureLayers(db, tr);
                EnsureApp(db, tr);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Every old entity of this piece; its LED runs stay where they are, and its old
                // surface is remembered so its usage can be carried over.
                List<ObjectId> old = new List<ObjectId>();
                Entity oldSurface = null;
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased)
                    {
                        continue;
                    }
                    DBObject o = tr.GetObject(id, OpenMode.ForRead);
                    // Only entities whose LS_ACCESS Id matches this piece are touched. Anything
                    // without the data gets the Id "", which never matches a record's Id.
                    if (IdOf(o) != rec.Id)
                    {
                        continue;
                    }
                    string role = RoleOf(o);
                    // LED runs belong to the Lighting item. They are counted and left in place,
                    // never erased or wrapped into the block.
                    if (role == "led")
                    {
                        kept++;
                        continue;
                    }
                    if (role == "surface")
                    {
                        // If there is more than one old surface, the last one found is the one
                        // whose usage is carried over.
                        oldSurface = o as Entity;
                    }
                    old.Add(id);
                }
                // A factor that cannot be read, or that is zero, negative or NaN, falls back to 1
                // so text heights stay positive.
                double factor = 1;
                try { factor = Ink.FactorOf(db); } catch { factor = 1; }
                if (!(factor > 0))
                {
                    factor = 1;
                }

                // The hatch first on the piece's layer, carrying the old surface's usage over
                // when it had one.
                if (onto != null)
                {
                    // The hatch is created before the outlines. Its usage is carried over from the
                    // old surface before that surface is erased below.
                    Hatch h = CarParkDraw.ItemHatch(db, tr, ms, plan.Outline, onto, layer,
                        mmPerU, z, plan.AngleRad, null, 1, 0, null);
                    // If there is no hatch, the lay still goes on, and only the outlines and lines
                    // are drawn.
                    if (h == null)
                    {
                        said.Add("the surface could not be hatched — its outline stands, not counted.");
                    }
                    else
                    {
                        CarParkDraw.Ident(tr, db, h, onto);
                        h.XData = XData(rec.Id, "surface", rec.JobId);
                        if (oldSurface != null)
                        {
                            if (AccessIdentity.CarryOver != null)
                            {
                                try { AccessIdentity.CarryOver(oldSurface, h); }
                                catch (System.Exception e) { Fault.Note("AccessDraw.Lay — the usage was not carried over", e); }
                            }
                            else
                            {
                                said.Add("the old surface's Usage Allocation (if it had one) is not carried by this build"
                                    + " — set it again in Usage Allocation.");
                            }
                        }
                    }
                }
                // The outlines, then the lines on their own layers, then the write-outs.
                foreach (List<LayPt> outline in plan.Outline)
                {
                    Poly(db, tr, ms, outline, true, layer, 0, rec, "edge", mmPerU, z);
                }
                foreach (AccessLine l in plan.Lines)
                {
                    string ln = l.Role == "rail" ? LayerRail : l.Role == "groove" ? LayerGroove
                        : l.Role == "mark" ? LayerMark : layer;
                    Poly(db, tr, ms, l.Pts, l.Closed, ln, l.WidthMm, rec, l.Role, mmPerU, z);
                }
                foreach (AccessText t in plan.Texts)
                {
                    Text(db, tr, ms, t, rec, mmPerU, factor, z);
                }
                // The story, then the old entities go.
                Write(db, tr, rec);
                foreach (ObjectId oldId in old)
                {
                    try
                    {
                        DBObject piece = tr.GetObject(oldId, OpenMode.ForWrite);
                        if (!piece.IsErased)
                        {
                            piece.Erase();
                            erased++;
                        }
                    }
                    catch (System.Exception e) { Fault.Note("AccessDraw.Lay — an old piece was not erased", e); }
                }

                // The block: every entity of this piece except its LED runs, with the counts
                // added to its data.
                List<Entity> parts = new List<Entity>();
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased)
                    {
                        continue;
                    }
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || IdOf(e) != rec.Id || RoleOf(e) == "led")
                    {
                        continue;
                    }
                    parts.Add(e);
                }
                ResultBuffer blockRb = XData(rec.Id, "block", rec.JobId);
                // The count words follow the identity words in the block's data, and CountsOf
                // reads them back from there. The flight key is empty when no item was chosen.
                foreach (string w in AccessCount.Words(AccessCount.WithFlight(plan.Counts,
                    item == null ? "" : item.Key)))
                {
                    blockRb.Add(new TypedValue(1000, w));
                }
                ObjectBlock.Wrap(tr, db, ms, parts, plan.Kind == "steps" ? "Steps" : "Ramp",
                    rec.Name, rec.Id, layer, blockRb);
            });
            // A false result means the in-document transaction did not run through. The mirror and
            // the kept item are then left alone.
            if (!ok)
            {
                return false;
            }
            if (kept > 0)
            {
                notes.Add(kept + " LED run" + (kept == 1 ? "" : "s") + " on its groove stay"
                    + (kept == 1 ? "s" : "") + " where " + (kept == 1 ? "it was" : "they were")
                    + " (the Lighting item's) — move or lay again with LED Along the Groove….");
            }
            // The project's mirror, so the project finds this piece without opening the drawing.
            try
            {
                // The mirror is written only after the drawing has committed. If the mirror write
                // fails, the drawing still holds the record.
                Db.AccessMirrorUpsert(new Db.AccessMirrorRow
                {
                    Id = rec.Id, Kind = rec.Kind, Name = rec.Name, BlockId = rec.BlockId,
                    VariantKey = rec.VariantKey, VariantId = rec.VariantId,
                    Drawing = System.IO.Path.GetFileName(doc.Name), Json = rec.ToJson()
                });
            }
            catch (System.Exception e) { Fault.Note("AccessDraw.Lay — the project's mirror was not written (the drawing has it)", e); }
            if (item != null)
            {
                // The chosen item is kept for this kind only after a successful lay.
                AccessPlace.Keep(rec.Kind, item);
            }
            return true;
        }

        private static Polyline Poly(Database db, Transaction tr, BlockTableRecord ms,
            IList<LayPt> pts, bool closed, string layer, double widthMm,
            AccessRecord rec, string role, double mmPerU, double z)
        {
            // A line with fewer than two points cannot make a polyline, so it is skipped without a
            // note.
            if (pts == null || pts.Count < 2)
            {
                return null;
            }
            Polyline pl = new Polyline();
            pl.SetDatabaseDefaults(db);
            for (int i = 0; i < pts.Count; i++)
            {
                // Straight segments, no per-vertex widths; a width is set below as a constant one
                // in drawing units (mm / mmPerU).
                pl.AddVertexAt(i, new Point2d(pts[i].X / mmPerU, pts[i].Y / mmPerU), 0, 0, 0);
            }
            pl.Closed = closed;
            pl.Elevation = z;
            // If the layer cannot be set, the polyline stays on its default layer instead of
            // failing the whole lay.
            try { pl.Layer = layer; } catch { }
            if (widthMm > 0)
            {
                // This is a constant width in drawing units, e.g. 50 mm at mmPerU 1000 gives 0.05.
                // A width of zero or below leaves the polyline thin.
                pl.ConstantWidth = widthMm / mmPerU;
            }
            ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            // The data is set after the polyline is appended and added, as for every piece entity.
            // The role here is what later decides erasing, keeping and wrapping.
            pl.XData = XData(rec.Id, role, rec.JobId);
            return pl;
        }

        /// <summary>A write-out as single-line text in model space: <see cref="TextMm"/> high,
        /// moved off its point along <see cref="AccessText.Away"/> by the gap, and turned so it never
        /// reads upside down.</summary>
        private static void Text(Database db, Transaction tr, BlockTableRecord ms,
            AccessText t, AccessRecord rec, double mmPerU, double factor, double z)
        {
            if (t == null || string.IsNullOrEmpty(t.Text))
            {
                return;
            }
            // The sheet height in mm times the drawing's ink factor gives the text height in
            // drawing units.
            double height = TextMm * factor;
            // The offset clears the gap plus half the text height, because the text is centred on
            // its point when its font resolves. It is scaled by factor and then by mmPerU into
            // plan mm. For example, with factor 1 and mmPerU 1 it is 1.5 + 1.25 = 2.75.
            double off = (GapMm * factor + height / 2) * mmPerU;
            LayPt p = t.At + t.Away * off;
            // Plan points are in mm, so dividing by mmPerU converts them to drawing units.
            Point3d pos = new Point3d(p.X / mmPerU, p.Y / mmPerU, z);
            double a = t.AngleRad;
            // Flips a write-out whose direction points leftward (negative cosine), or straight
            // down, by half a turn so it reads left to right or bottom to top. For example an
            // angle of 200° becomes 380°, which draws the same as 20°. The 1e-9 band treats a
            // near-vertical line as exactly vertical, so rounding noise does not flip it.
            double deg = Math.Cos(a) < -1e-9 || (Math.Abs(Math.Cos(a)) <= 1e-9 && Math.Sin(a) < 0)
                ? a + Math.PI : a;
            // The text is centred on its point only when the style's font resolves;
            // AdjustAlignment then runs once the text is in the drawing.
            ObjectId ts = db.Textstyle;
            bool resolvable = false;
            try { resolvable = FontGuard.Resolvable(ts); } catch { resolvable = false; }
            DBText dt = new DBText();
            dt.SetDatabaseDefaults(db);
            dt.TextString = t.Text;
            dt.Height = height;
            dt.Rotation = deg;
            dt.TextStyleId = ts;
            try { dt.Layer = LayerMark; } catch { }
            dt.Position = pos;
            if (resolvable)
            {
                dt.HorizontalMode = TextHorizontalMode.TextCenter;
                dt.VerticalMode = TextVerticalMode.TextVerticalMid;
                dt.AlignmentPoint = pos;
            }
            ms.AppendEntity(dt);
            tr.AddNewlyCreatedDBObject(dt, true);
            // AdjustAlignment is called only after the text is appended and added to the
            // transaction, and only for centred text. A failure is noted, and the text stays at
            // its position.
            if (resolvable)
            {
                try { dt.AdjustAlignment(db); }
                catch (System.Exception e) { Fault.Note("AccessDraw — a word's alignment", e); }
            }
            // The data is set last, once the text is in the database, so the registered app name
            // is available.
            dt.XData = XData(rec.Id, t.Role, rec.JobId);
        }

        /// <summary>The shape a builder returns, in mm: the outlines, lines, write-outs, counts and
        /// the angle of the picked line.</summary>
        public sealed class Plan
        {
            /// <summary><c>"steps"</c> or <c>"ramp"</c> — picks the layer and the block's name.</summary>
            public string Kind = "ramp";

            /// <summary>The closed outlines of the piece.</summary>
            public List<List<LayPt>> Outline = new List<List<LayPt>>();

            public List<AccessLine> Lines = new List<AccessLine>();

            public List<AccessText> Texts = new List<AccessText>();

            /// <summary>The count rows written onto the piece's block.</summary>
            public List<AccessCount.Tally> Counts = new List<AccessCount.Tally>();

            public double AngleRad;

            /// <summary>The plan of a ramp fit, angled along the line from <paramref name="a"/> to
            /// <paramref name="b"/>; an empty ramp plan when there is no fit.</summary>
            public static Plan From(RampFit f, LayPt a, LayPt b)
            {
                Plan p = new Plan { Kind = "ramp" };
                if (f == null)
                {
                    return p;
                }
                p.Counts = f.Counts;
                p.Outline = f.Outline;
                p.Lines = f.Lines;
                p.Texts = f.Texts;
                // The angle runs from a to b in radians. For example a = (0,0) and b = (0,5) gives
                // π/2.
                p.AngleRad = Math.Atan2(b.Y - a.Y, b.X - a.X);
                return p;
            }

            /// <summary>The plan of a steps fit, angled along the line from <paramref name="a"/> to
            /// <paramref name="b"/>; an empty steps plan when there is no fit.</summary>
            public static Plan From(StepsFit f, LayPt a, LayPt b)
            {
                Plan p = new Plan { Kind = "steps" };
                if (f == null)
                {
                    return p;
                }
                p.Counts = f.Counts;
                p.Outline = f.Outline;
                p.Lines = f.Lines;
                p.Texts = f.Texts;
                p.AngleRad = Math.Atan2(b.Y - a.Y, b.X - a.X);
                return p;
            }
        }
    }
}
