/*
 * Builds and applies the per-drawing callout kit: the bubble block, its code and quantity
 * attribute definitions, the tag layer, the multileader style and the sizes derived from the job's
 * text height. BuildKit computes the text height first, picks the default bubble choice, makes the
 * bubble through MakeBubble, then creates the style from that bubble, because the style needs the
 * block id and block scale. A library bubble is imported by EnsureCalloutBlockDef, and
 * ResolveCobAttdefs then finds its attributes and measures it. SetAttrs writes code and quantity
 * into a placed leader. SetLeaderAngle moves a leader's bend and checks the result against the
 * drawn geometry from DrawnLeader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing;

public static partial class CalloutPlacer
{
    // Finds the arrowhead block for the style. A closed filled arrow needs no block; in the active
    // drawing the arrow is resolved (and created if needed), elsewhere only an existing block is used.
    private static bool ArrowFor(Database db, Transaction tr, string arrowName, out ObjectId id)
    {
        id = ObjectId.Null;
        // Returns true with a null id, so EnsureStyle assigns ObjectId.Null as the arrow symbol.
        if (IsClosedFilledArrow(arrowName))
            return true;
        // Any failure reaching the document manager leaves active null, so db is handled as a
        // drawing that is not the active one.
        Database active = null;
        try
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
                active = doc.Database;
        }
        catch
        {
        }
        // Only the active drawing goes through ResolveArrow, which may create the block; any other
        // database gets a lookup by name in its block table.
        if (SameDrawing.Is(active, db))
        {
            id = ResolveArrow(db, arrowName);
            return true;
        }
        // A failed lookup falls through to false, and EnsureStyle then leaves the style's current
        // arrow alone.
        try
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(arrowName))
            {
                id = bt[arrowName];
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Gets or creates the style named styleName, or LS_CALLOUT when none is given, and rewrites
    /// its settings on every call, so an existing style is brought back in line with the prefs.
    /// Each setter is wrapped so that one rejected property does not stop the rest; ArrowSize is
    /// not wrapped, so a failure there reaches the caller. Example with th = 2.5 and an arrow ink
    /// size of 0.3: the arrow is Max(0.5, 0.3) = 0.5, and the landing gap is 1.0.
    /// </summary>
    private static ObjectId EnsureStyle(Database db, Transaction tr, Prefs p, double th, ObjectId bubbleId, double blockScale, string styleName = null)
    {
        string name = styleName ?? "LS_CALLOUT";
        // Opened for write because SetAt may add the new style to this dictionary.
        var dict = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForWrite, false, true);
        MLeaderStyle style;
        ObjectId styleId;
        if (dict.Contains(name))
        {
            styleId = dict.GetAt(name);
            style = (MLeaderStyle)tr.GetObject(styleId, OpenMode.ForWrite, false, true);
        }
        else
        {
            style = new MLeaderStyle();
            // SetAt returns the new id, and AddNewlyCreatedDBObject must follow it so that the
            // transaction takes ownership of the style.
            styleId = dict.SetAt(name, style);
            tr.AddNewlyCreatedDBObject(style, true);
        }
        try { style.ContentType = ContentType.BlockContent; } catch { }
        try { style.BlockId = bubbleId; } catch { }
        try { style.BlockScale = new Scale3d(blockScale); } catch { }
        try { style.Annotative = AnnotativeStates.True; } catch { }
        try { style.Scale = 1.0; } catch { }
        try { style.LeaderLineType = LeaderType.StraightLeader; } catch { }
        try
        {
            // The arrow is assigned only when ArrowFor succeeds; otherwise the style keeps the
            // arrow it already had.
            if (ArrowFor(db, tr, p.Arrow, out ObjectId arrowId))
                style.ArrowSymbolId = arrowId;
        }
        catch
        {
        }
        style.ArrowSize = Math.Max(th * 0.2, InkMm(db, p.ArrowMm));
        try { style.EnableLanding = true; } catch { }
        try { style.EnableDogleg = true; } catch { }
        double landing = InkMm(db, p.LandingMm);
        // Uses the same floor and ink size as LandingDwg in BuildKit and as RealDogleg, so the
        // style's dogleg and the kit's landing length agree.
        try { style.DoglegLength = Math.Max(th * 0.02, landing); } catch { }
        try { style.LandingGap = th * 0.4; } catch { }
        return styleId;
    }

    // Layer for a tag of the given item; falls back to the kit's layer when the item has none or it fails.
    private static ObjectId TagLayerId(Database db, Transaction tr, Kit kit, string pid)
    {
        if (kit == null)
            return ObjectId.Null;
        try
        {
            string layerName = TagLayers.LayerForItem(pid);
            // An empty name means the item has no layer of its own.
            if (layerName.Length == 0)
                return kit.Layer;
            // Ids are cached only when the kit has no owner or belongs to this same database, so
            // ids from another drawing's kit are never reused here.
            bool cacheable = kit.Owner == null || SameDrawing.SameWrapper(kit.Owner, db);
            if (cacheable && kit.LayerIds.TryGetValue(layerName, out ObjectId cached))
                return cached.IsNull ? kit.Layer : cached;
            ObjectId layerId = LayerState.Ensure(db, tr, layerName, 0);
            // The id is cached even when it is null, which is why the lookup above handles null
            // ids.
            if (cacheable)
                kit.LayerIds[layerName] = layerId;
            return layerId.IsNull ? kit.Layer : layerId;
        }
        catch
        {
            return kit.Layer;
        }
    }

    /// <summary>
    /// Order matters: th is computed first because the bubble scale and the style sizes depend on
    /// it. The bubble is made before the style because the style takes its id and block scale.
    /// </summary>
    internal static Kit BuildKit(Database db, Transaction tr, Prefs p)
    {
        double th = TextHeightDwg(db, p);
        try
        {
            // A failed copy is only noted; the run goes on and reads the library's bubbles instead
            // of the project's.
            Db.CopyWornBubblesIntoJob();
        }
        catch (Exception ex)
        {
            Fault.Note("CalloutPlacer.BuildKit — the bubbles the project wears were not copied into it; this run reads the library's", ex);
        }
        Dictionary<string, BubbleKinds.Choice> chosen = Db.ChosenBubblesByKind();
        // The empty key holds the default choice; when it is missing, a plain choice is used, and
        // its Block drives MakeBubble below.
        if (!chosen.TryGetValue("", out BubbleKinds.Choice choice))
            choice = new BubbleKinds.Choice { Plain = true };
        CalloutBlock cb = choice.Block;
        MakeBubble(db, tr, p, th, cb, out ObjectId bubble, out ObjectId codeAtt, out ObjectId qtyAtt, out double blockScale);
        var kit = new Kit
        {
            Bubble = bubble,
            CodeAttDef = codeAtt,
            QtyAttDef = qtyAtt,
            Owner = db,
            Layer = LayerState.Ensure(db, tr, p.Layer, 0),
            Style = EnsureStyle(db, tr, p, th, bubble, blockScale, null),
            Th = th,
            LandingDwg = Math.Max(th * 0.02, InkMm(db, p.LandingMm)),
            MoveDwg = Math.Max(0.0, MmToDwg(db, p.MoveMmEff)),
            BlockScale = blockScale,
            P = p,
            BubbleId = choice.Id
        };
        BuildKindKits(db, tr, p, th, kit, chosen);
        return kit;
    }

    // A library callout block when one is chosen and found, scaled so its code text reads at the
    // job's text height; otherwise the built-in bubble shape.
    private static void MakeBubble(Database db, Transaction tr, Prefs p, double th, CalloutBlock cb, out ObjectId bubble, out ObjectId codeAtt, out ObjectId qtyAtt, out double blockScale)
    {
        codeAtt = ObjectId.Null;
        qtyAtt = ObjectId.Null;
        bubble = ObjectId.Null;
        blockScale = 1.0;
        if (cb != null && !string.IsNullOrEmpty(cb.SourceRelPath))
        {
            bubble = EnsureCalloutBlockDef(db, tr, cb, th, out codeAtt, out qtyAtt, out double nativeHeight, out double codeHeight);
            // Scales the block so its code attribute reads at th. Example: th = 2.5 and a code
            // height of 0.5 give a scale of 5. Without a code height, the measured size is used: a
            // native height of 3 gives 2.5 * 2.4 / 3 = 2.
            if (!bubble.IsNull && codeHeight > 1e-9)
                blockScale = th / codeHeight;
            else if (!bubble.IsNull && nativeHeight > 1e-6)
                blockScale = th * 2.4 / nativeHeight;
        }
        // Handles both cases: no library block was chosen, or the import returned a null id.
        if (bubble.IsNull)
            bubble = EnsureBubble(db, tr, p.Shape, th, out codeAtt, out qtyAtt);
    }

    /// <summary>
    /// Builds the block name from CobPrefix plus the first eight characters of the id, with hyphens
    /// removed and upper-cased; for example, an id starting "a1b2c3d4-" gives CobPrefix +
    /// "A1B2C3D4". An id with fewer than eight characters left after removing hyphens throws.
    /// </summary>
    internal static string CobDefName(string cbId)
    {
        return CobPrefix + cbId.Replace("-", "").Substring(0, 8).ToUpperInvariant();
    }

    /// <summary>
    /// Returns the upper-cased name of the leader's content block when it starts with CobPrefix in
    /// any case, matching the form CobDefName produces. Returns null for leaders with other
    /// content, other blocks or any error.
    /// </summary>
    public static string WornCobDefName(MLeader ml, Transaction tr)
    {
        try
        {
            if (ml == null || ml.ContentType != ContentType.BlockContent)
                return null;
            var btr = tr.GetObject(ml.BlockContentId, OpenMode.ForRead) as BlockTableRecord;
            if (btr == null)
                return null;
            string name = btr.Name ?? "";
            return name.StartsWith(CobPrefix, StringComparison.OrdinalIgnoreCase) ? name.ToUpperInvariant() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reuses a definition that already has the derived name; otherwise it imports the library file
    /// as a new block under that name. Returns a null id when the file does not exist. The
    /// attributes are resolved on both paths, so the outputs always describe the block as it is
    /// now.
    /// </summary>
    private static ObjectId EnsureCalloutBlockDef(Database db, Transaction tr, CalloutBlock cb, double th, out ObjectId codeAttId, out ObjectId qtyAttId, out double nativeHeight, out double codeHeight)
    {
        codeAttId = ObjectId.Null;
        qtyAttId = ObjectId.Null;
        nativeHeight = 1.0;
        codeHeight = 0.0;
        string defName = CobDefName(cb.Id);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        ObjectId defId;
        if (bt.Has(defName))
        {
            defId = bt[defName];
        }
        else
        {
            // Library paths use forward slashes, which are turned into backslashes before being
            // joined to the library root.
            string path = Path.Combine(Db.LibraryRoot, (cb.SourceRelPath ?? "").Replace('/', '\\'));
            if (!File.Exists(path))
                return ObjectId.Null;
            // The side database is built without a default drawing and without a document, and it
            // is disposed once the block has been inserted.
            using (var source = new Database(false, true))
            {
                if (path.ToLowerInvariant().EndsWith(".dxf"))
                    WorkingKeep.DxfIn(source, path, "CalloutPlacer");
                else
                    SafeRead.Read(source, path, FileOpenMode.OpenForReadAndAllShare, true, null);
                defId = db.Insert(defName, source, false);
            }
        }
        // Opened for write because ResolveCobAttdefs may add a code attribute definition to the
        // block.
        var btr = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForWrite, false, true);
        ResolveCobAttdefs(db, tr, btr, cb, out codeAttId, out qtyAttId, out nativeHeight, out codeHeight);
        return defId;
    }

    /// <summary>
    /// Takes two passes over the block. The first collects non-constant tags so that
    /// ResolveTagRoles can pick the code and quantity tags using the block's preferred names. The
    /// second pass finds the first definition with each of those tags and unions the extents of all
    /// entities. The native height is the larger of the height and 40% of the width: a block 10
    /// wide and 3 tall gives Max(3, 4) = 4.
    /// </summary>
    private static void ResolveCobAttdefs(Database db, Transaction tr, BlockTableRecord btr, CalloutBlock cb, out ObjectId codeAttId, out ObjectId qtyAttId, out double nativeHeight, out double codeHeight)
    {
        codeAttId = ObjectId.Null;
        qtyAttId = ObjectId.Null;
        var ext = new Extents3d();
        bool haveExt = false;
        var tags = new List<string>();
        foreach (ObjectId entId in btr)
        {
            var ad = tr.GetObject(entId, OpenMode.ForRead) as AttributeDefinition;
            if (ad != null && !ad.Constant)
                tags.Add(ad.Tag);
        }
        AuditRules.ResolveTagRoles(tags, cb.CodeAttr, cb.QtyAttr, out string codeTag, out string qtyTag);
        foreach (ObjectId entId in btr)
        {
            var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
            if (ent == null)
                continue;
            var ad = ent as AttributeDefinition;
            if (ad != null && !ad.Constant)
            {
                // The first match wins, and because of else-if one definition is never taken as
                // both code and quantity.
                if (codeAttId.IsNull && codeTag != null && string.Equals(ad.Tag, codeTag, StringComparison.Ordinal))
                    codeAttId = entId;
                else if (qtyAttId.IsNull && qtyTag != null && string.Equals(ad.Tag, qtyTag, StringComparison.Ordinal))
                    qtyAttId = entId;
            }
            // Entities whose extents cannot be read or added are left out of the measurement.
            if (SafeExtents.TryGet(ent, out Extents3d entExt))
            {
                try
                {
                    ext.AddExtents(entExt);
                    haveExt = true;
                }
                catch
                {
                }
            }
        }
        nativeHeight = haveExt
            ? Math.Max(ext.MaxPoint.Y - ext.MinPoint.Y, (ext.MaxPoint.X - ext.MinPoint.X) * 0.4)
            : 1.0;
        // A block with no measurable size falls back to 1.0, so the division in MakeBubble stays
        // finite.
        if (nativeHeight < 1e-6)
            nativeHeight = 1.0;
        codeHeight = 0.0;
        if (!codeAttId.IsNull)
        {
            try
            {
                var codeDef = tr.GetObject(codeAttId, OpenMode.ForRead) as AttributeDefinition;
                if (codeDef != null && codeDef.Height > 1e-9)
                    codeHeight = codeDef.Height;
            }
            catch
            {
            }
        }
        // codeHeight stays 0 on this path, so MakeBubble scales by the native height.
        if (codeAttId.IsNull)
        {
            // No code attribute in the block: add one centred on it.
            double height = haveExt ? Math.Max(Tol, (ext.MaxPoint.Y - ext.MinPoint.Y) * 0.4) : 1.0;
            double cx = haveExt ? (ext.MinPoint.X + ext.MaxPoint.X) / 2.0 : 0.0;
            double cy = haveExt ? (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0 : 0.0;
            codeAttId = EnsureAttdef(db, tr, btr, ObjectId.Null, CodeTag, height, new Point3d(cx, cy, 0.0));
        }
    }

    /// <summary>
    /// True when the tag equals any non-empty wanted name, ignoring case; null or empty entries are
    /// skipped.
    /// </summary>
    private static bool Match(string tag, string[] wanted)
    {
        foreach (string w in wanted)
        {
            if (!string.IsNullOrEmpty(w) && string.Equals(tag, w, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes the code first, then the quantity only when the kit has a quantity definition.
    /// WornPrime runs only after both writes succeed. It works with the kit that ForTag returns for
    /// this leader, not the one passed in.
    /// </summary>
    internal static bool SetAttrs(MLeader ml, Transaction tr, Kit kit, string code, string qty)
    {
        if (kit == null)
            return false;
        kit = kit.ForTag(ml);
        if (!SetOneAttr(ml, tr, kit.CodeAttDef, code))
            return false;
        if (!kit.QtyAttDef.IsNull && !SetOneAttr(ml, tr, kit.QtyAttDef, qty))
            return false;
        WornPrime(ml.ObjectId, code, qty);
        return true;
    }

    private static bool SetOneAttr(MLeader ml, Transaction tr, ObjectId attDefId, string content)
    {
        // A null definition id counts as success, because there is nothing to write.
        if (attDefId.IsNull)
            return true;
        // Refuses definitions that are not in the block this leader currently shows.
        if (!OwnsAttdef(ml, attDefId))
            return false;
        // The temporary reference is seeded from the definition so it carries the definition's
        // properties; if seeding fails, only the text is set. It is disposed after
        // SetBlockAttribute has used it.
        using (var ar = new AttributeReference())
        {
            try
            {
                var ad = (AttributeDefinition)tr.GetObject(attDefId, OpenMode.ForRead);
                ar.SetAttributeFromBlock(ad, Matrix3d.Identity);
            }
            catch
            {
            }
            ar.TextString = content ?? "";
            try
            {
                ml.SetBlockAttribute(attDefId, ar);
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.SetOneAttr - refused by AutoCAD", ex);
                return false;
            }
        }
        return true;
    }

    // True when the attribute definition belongs to the block the leader currently shows.
    private static bool OwnsAttdef(MLeader ml, ObjectId attDefId)
    {
        try
        {
            if (ml.ContentType != ContentType.BlockContent)
                return false;
            ObjectId blockId = ml.BlockContentId;
            if (blockId.IsNull)
                return false;
            // Uses its own transaction on the block's database, so callers need none open, and
            // commits on every path.
            using (Transaction tr = blockId.Database.TransactionManager.StartTransaction())
            {
                var btr = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null)
                {
                    tr.Commit();
                    return false;
                }
                foreach (ObjectId entId in btr)
                {
                    if (entId == attDefId)
                    {
                        tr.Commit();
                        return true;
                    }
                }
                tr.Commit();
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Recomputes the kit's landing length from its prefs, with the same formula as LandingDwg.
    /// </summary>
    private static double RealDogleg(Database db, Kit kit)
    {
        double landing = InkMm(db, kit.P.LandingMm);
        return Math.Max(kit.Th * 0.02, landing);
    }

    /// <summary>
    /// Returns the landing end: the bend lies at distance r and angle ang from the arrow in the X/Y
    /// plane, and the landing runs dogleg further along X. A nonzero sideOverride picks the side by
    /// its sign; otherwise bends on the right half point +X. Example: arrow at the origin, ang = π,
    /// r = 10 and dogleg = 2 give a bend at (-10, 0) and a result of (-12, 0).
    /// </summary>
    private static Point3d FeedLanding(Point3d arrow, double ang, double r, Vector3d X, Vector3d Y, double dogleg, double sideOverride = 0.0)
    {
        Point3d bend = arrow + X * (Math.Cos(ang) * r) + Y * (Math.Sin(ang) * r);
        double side = sideOverride > 0.0 ? 1.0 : sideOverride < 0.0 ? -1.0 : Math.Cos(ang) >= 0.0 ? 1.0 : -1.0;
        return bend + X * (dogleg * side);
    }

    // Puts the leader's bend at the given angle and distance from the arrow, then measures where
    // the bend is actually drawn and corrects the asked vertex, up to three times.
    private static void SetLeaderAngle(Database db, ObjectId id, Point3d arrow, double ang, double r, double side, Vector3d X, Vector3d Y, double dogleg, double bhw)
    {
        try
        {
            Vector3d dir = X * Math.Cos(ang) + Y * Math.Sin(ang);
            LastDrawNote = null;
            Point3d target = arrow + dir * r;
            Point3d ask = target;
            // Each pass commits its own transaction, so that DrawnLeader and ReadBend, which open
            // their own transactions, read the geometry just written.
            for (int iter = 0; iter < 3; iter++)
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ml = tr.GetObject(id, OpenMode.ForWrite, false, true) as MLeader;
                    if (ml == null)
                    {
                        tr.Commit();
                        return;
                    }
                    foreach (int leader in ml.GetLeaderIndexes())
                    {
                        foreach (int line in ml.GetLeaderLineIndexes(leader))
                        {
                            int count = ml.VerticesCount(line);
                            if (count > 0)
                            {
                                // The first vertex is pinned to the arrow, and the last vertex is
                                // the bend being asked for.
                                try { ml.SetVertex(line, 0, arrow); } catch { }
                                try { ml.SetVertex(line, count - 1, ask); } catch { }
                            }
                        }
                        try { ml.SetDogleg(leader, X * (side * dogleg)); } catch { }
                    }
                    SetOwnLanding(ml, dogleg);
                    // The block sits beyond the landing on the chosen side, offset by the dogleg
                    // plus bhw.
                    try { ml.BlockPosition = ask + X * (side * (dogleg + bhw)); } catch { }
                    tr.Commit();
                }
                bool drawn = DrawnLeader(db, id, arrow, out Point3d drawnBend, out Point3d landEnd);
                bool stored = ReadBend(db, id, bhw, bhw, out Point3d storedBend);
                // If the drawn bend cannot be read, the stored vertex is used in its place; if
                // neither can be read, the loop stops.
                if (!drawn)
                {
                    if (!stored)
                        break;
                    drawnBend = storedBend;
                }
                if (L2Trace != null)
                {
                    L2Trace("iter=" + iter.ToString()
                        + " err=" + (drawnBend - target).Length.ToString("0.#####", CultureInfo.InvariantCulture)
                        + " errv=" + (drawnBend - target).X.ToString("0.####", CultureInfo.InvariantCulture)
                        + "," + (drawnBend - target).Y.ToString("0.####", CultureInfo.InvariantCulture));
                }
                Vector3d err = drawnBend - target;
                if (drawn && stored)
                {
                    // Records one note per call when the drawn and stored bends disagree;
                    // LastDrawNote is cleared at the start.
                    if ((storedBend - drawnBend).Length > Math.Max(r * 0.003, 1e-9) && LastDrawNote == null)
                    {
                        LastDrawNote = "drawn bend " + (drawnBend - target).Length.ToString("0.###", CultureInfo.InvariantCulture)
                            + " off the asked one while the stored vertex is " + (storedBend - target).Length.ToString("0.###", CultureInfo.InvariantCulture)
                            + " off (iteration " + iter.ToString() + ") · " + TagRaw(db, id);
                    }
                }
                // The tolerance is 0.3% of r, for example 0.03 when r = 10.
                if (err.Length <= Math.Max(r * 0.003, 1e-9))
                    break;
                // Shifts the asked vertex by the opposite of the error: a drawn bend 0.2 right of
                // the target moves the next ask 0.2 left.
                ask -= err;
            }
        }
        catch
        {
        }
    }

    // Explodes the leader to find the bend actually drawn (far end of the segment touching the
    // arrow) and the end of the landing that continues from it.
    internal static bool DrawnLeader(Database db, ObjectId id, Point3d arrow, out Point3d bend, out Point3d landEnd)
    {
        bend = landEnd = Point3d.Origin;
        var segments = new List<Point3d[]>();
        try
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                if (ml == null)
                {
                    tr.Commit();
                    return false;
                }
                var parts = new DBObjectCollection();
                // Leaders whose text style font cannot be resolved are not exploded, and the
                // result is false.
                if (!FontGuard.Resolvable(ml.TextStyleId))
                {
                    tr.Commit();
                    return false;
                }
                ml.Explode(parts);
                foreach (DBObject part in parts)
                {
                    var line = part as Line;
                    if (line != null)
                        segments.Add(new[] { line.StartPoint, line.EndPoint });
                    var pl = part as Polyline;
                    if (pl != null)
                    {
                        for (int v = 0; v + 1 < pl.NumberOfVertices; v++)
                            segments.Add(new[] { pl.GetPoint3dAt(v), pl.GetPoint3dAt(v + 1) });
                    }
                    // The exploded parts are never added to the database, so each one is disposed
                    // here.
                    part.Dispose();
                }
                tr.Commit();
            }
        }
        catch
        {
            return false;
        }

        // The stem is the segment with an end nearest the arrow, and the bend is its other end.
        // Because comparisons are strict, the earliest segment wins a tie.
        int stem = -1;
        double stemDist = double.MaxValue;
        bool stemEndAtArrow = false;
        for (int s = 0; s < segments.Count; s++)
        {
            double d0 = segments[s][0].DistanceTo(arrow);
            double d1 = segments[s][1].DistanceTo(arrow);
            if (d0 < stemDist)
            {
                stemDist = d0;
                stem = s;
                stemEndAtArrow = false;
            }
            if (d1 < stemDist)
            {
                stemDist = d1;
                stem = s;
                stemEndAtArrow = true;
            }
        }
        if (stem < 0)
            return false;
        bend = stemEndAtArrow ? segments[stem][0] : segments[stem][1];

        // The landing is another segment with an end nearest the bend, and landEnd is its other
        // end; when no other segment exists, landEnd equals the bend.
        int landing = -1;
        double landDist = double.MaxValue;
        bool landStartsAtEnd = false;
        for (int s = 0; s < segments.Count; s++)
        {
            if (s == stem)
                continue;
            double d0 = segments[s][0].DistanceTo(bend);
            double d1 = segments[s][1].DistanceTo(bend);
            if (d0 < landDist)
            {
                landDist = d0;
                landing = s;
                landStartsAtEnd = false;
            }
            if (d1 < landDist)
            {
                landDist = d1;
                landing = s;
                landStartsAtEnd = true;
            }
        }
        landEnd = landing < 0 ? bend : landStartsAtEnd ? segments[landing][0] : segments[landing][1];
        return true;
    }
}
