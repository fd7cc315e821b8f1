using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing;

/// <summary>Coordinate callouts: an MLEADER whose content is a bubble carrying an easting and a northing attribute.</summary>
public static partial class CalloutPlacer
{
    /// <summary>Make sure the Coordinates bubble block is in the drawing (the seeded source dropped in, once) and pick out
    /// its two attdefs by TAG — the seeded one's tags are the bubble's own, so never by position.</summary>
    private static ObjectId EnsureCoordBubbleDef(Database db, Transaction tr, CalloutBlock cb,
        out ObjectId east, out ObjectId north, out double eastH)
    {
        east = ObjectId.Null; north = ObjectId.Null; eastH = 0;
        string name = CoordDefName(cb.Id);
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        ObjectId bid;
        if (bt.Has(name)) bid = bt[name];
        else
        {
            string src = Path.Combine(Db.LibraryRoot, (cb.SourceRelPath ?? "").Replace('/', '\\'));
            // With no source file there is no def, and east and north stay null. The caller has to
            // handle a null id.
            if (!File.Exists(src)) return ObjectId.Null;
            using (var src0 = new Database(false, true))
            {
                // DXF sources are read through the DXF path. Anything else is read as a DWG opened
                // for shared reading.
                if (src.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(src0, src, "CalloutPlacer.Coord");
                else SafeRead.Read(src0, src, FileOpenMode.OpenForReadAndAllShare, true, null);
                // Insert copies the source's model space in as a block named for this bubble, so
                // the next call finds it through bt.Has and never reads the file again.
                bid = db.Insert(name, src0, false);
            }
        }
        // The def's own two attdefs — by tag, wherever the seed's put them.
        var rec = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
        foreach (ObjectId id in rec)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            // Tags are matched case-insensitively, and the first match per role wins. A later
            // attdef with the same tag is ignored, and a constant attdef never counts.
            if (east.IsNull && string.Equals(ad.Tag, cb.EastAttr, StringComparison.OrdinalIgnoreCase))
            { east = id; eastH = ad.Height; }
            else if (north.IsNull && string.Equals(ad.Tag, cb.NorthAttr, StringComparison.OrdinalIgnoreCase)) north = id;
        }
        return bid;
    }

    /// <summary>The plain fallback bubble: a ByLayer board with a divider and two attdefs 0.8 either side of it, built in
    /// the open transaction.</summary>
    private static ObjectId EnsureCoordPlain(Database db, Transaction tr, out ObjectId east, out ObjectId north)
    {
        east = ObjectId.Null; north = ObjectId.Null;
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        ObjectId bid; bool fresh = false;
        if (bt.Has(CoordPlainName)) bid = bt[CoordPlainName];
        else
        {
            bt.UpgradeOpen();
            var btr = new BlockTableRecord();
            btr.Name = CoordPlainName; btr.Origin = Point3d.Origin;
            bid = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            fresh = true;
        }
        var rec = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
        foreach (ObjectId id in rec)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad) continue;
            // Here the tags are compared case-sensitively and the last match wins, unlike the
            // by-role lookups elsewhere.
            if (ad.Tag == EastTag) east = id; else if (ad.Tag == NorthTag) north = id;
        }
        // A def that already existed and has both attdefs is used as is. If either is missing, a
        // new board and divider are added to the existing record, beside whatever geometry it
        // already holds.
        if (!fresh && !east.IsNull && !north.IsNull) return bid;
        rec.UpgradeOpen();
        // A board around the two texts, 12.8 along; ByLayer, so it takes the tag layer's colour in the drawing.
        var brd = new Polyline(4);
        brd.AddVertexAt(0, new Point2d(-6.4, -1.6), 0, 0, 0);
        brd.AddVertexAt(1, new Point2d( 6.4, -1.6), 0, 0, 0);
        brd.AddVertexAt(2, new Point2d( 6.4,  1.6), 0, 0, 0);
        brd.AddVertexAt(3, new Point2d(-6.4,  1.6), 0, 0, 0);
        // ColorIndex 256 is ByLayer.
        brd.Closed = true; brd.ColorIndex = 256;
        rec.AppendEntity(brd);
        tr.AddNewlyCreatedDBObject(brd, true);
        var div = new Line(new Point3d(-6.4, 0, 0), new Point3d(6.4, 0, 0)); div.ColorIndex = 256;
        rec.AppendEntity(div);
        tr.AddNewlyCreatedDBObject(div, true);
        // EnsureAttdef is handed the id found above, so an attdef that already exists can be
        // reused rather than added a second time.
        east = EnsureAttdef(db, tr, rec, east, EastTag, 1.0, new Point3d(0, 0.8, 0));
        north = EnsureAttdef(db, tr, rec, north, NorthTag, 1.0, new Point3d(0, -0.8, 0));
        return bid;
    }

    /// <summary>Enter one MLEADER whose content is the coordinate bubble: the native leader lands at the feed landing,
    /// then the bubble is dressed with its two lines and its stamp, and the leader angle is set.</summary>
    internal static async Task<ObjectId> PlaceCoordTag(Document doc, Database db, ComputedTagSession s, Point3d arrow,
        double angleRad, double len, int side, double landing, string east, string north, List<string> stamp)
    {
        var c = (Ctx)s.C; var k = (Kit)s.K;
        // A landing of zero or less falls back to the session's dogleg.
        double dog = landing > 0 ? landing : s.Dogleg;
        // A side of zero counts as the positive side.
        double sd = side >= 0 ? 1 : -1;
        // Shift the half width by the horizontal centre of the bubble's extents, so an off-centre bubble keeps its
        // connect side on the feed side; without extents the symmetric half width stays.
        double ctr = s.BubExt is { Length: 4 } ? (s.BubExt[0] + s.BubExt[2]) / 2 : 0;
        // Example: half width 6.4 with extents -5 to 7 gives centre 1; on the positive side bhw is
        // 5.4, on the negative side 7.4.
        double bhw = s.BubbleHalfW - sd * ctr;
        Point3d feed = FeedLanding(arrow, angleRad, len, s.X, s.Y, dog, sd);
        ObjectId id = await RunNativeMLeader(doc, db, arrow, c.P, feed, "LS_COORDTAG");
        if (id.IsNull) return id;
        // A failed adopt is a failed tag: erase the native leader and return null — never a content-less bubble
        // left in the drawing.
        if (!CommandBridge.RunInDocument((Document d, Transaction tr) => AdoptCoord(db, tr, id, k, east, north, stamp)))
        {
            // The entity is opened even if already erased, so the cleanup never throws on a leader
            // that is gone.
            CommandBridge.RunInDocument((Document d, Transaction tr) =>
            { if (tr.GetObject(id, OpenMode.ForWrite, false, true) is Entity e && !e.IsErased) e.Erase(); });
            return ObjectId.Null;
        }
        // The angle is set only after the adopt has committed, so a failed tag is never moved.
        SetLeaderAngle(db, id, arrow, angleRad, len, sd, s.X, s.Y, dog, bhw);
        return id;
    }

    /// <summary>Dress the native bubble: its layer, its two attribute texts, its stamp and its origin stamp. Throws when
    /// the bubble will not take its two lines.</summary>
    private static void AdoptCoord(Database db, Transaction tr, ObjectId id, Kit k, string east, string north, List<string> stamp)
    {
        var ml = (MLeader)tr.GetObject(id, OpenMode.ForWrite, false, true);
        if (!k.Layer.IsNull) ml.LayerId = k.Layer;
        // Setting attribute text can disturb the block rotation, so it is read first and put back
        // after; either access may throw, and then the rotation stays 0 and goes unrestored.
        double rot = 0; try { rot = ml.BlockRotation; } catch { }
        // Both lines or none: a bubble that takes only the easting is treated as a failure, so
        // PlaceCoordTag erases the leader.
        if (!SetOneAttr(ml, tr, k.CodeAttDef, east) || !SetOneAttr(ml, tr, k.QtyAttDef, north))
            throw new InvalidOperationException("the coordinate bubble would not take its two lines");
        try { ml.BlockRotation = rot; } catch { }
        StampCoord(db, tr, ml, stamp);
        // The origin stamp is applied after the coordinate stamp, because StampCoord writes a
        // fresh one that this then acts on.
        TagOriginStamp.Act(ml, db, tr);
    }

    /// <summary>Write the coordinate tag's stamp: its registered app followed by the given words, then a fresh origin
    /// stamp — so a coordinate tag is recognised by its app, never by text.</summary>
    internal static void StampCoord(Database db, Transaction tr, Entity ent, List<string> words)
    {
        EnsureApp(db, tr, "LS_COORDTAG");
        var rb = new List<TypedValue> { new((int)DxfCode.ExtendedDataRegAppName, "LS_COORDTAG") };
        // A null word is written as an empty string so that its position in the stamp is kept. A
        // null list writes the app alone.
        if (words != null) foreach (string w in words) rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, w ?? ""));
        XDataGuard.Set(ent, new ResultBuffer(rb.ToArray()), "a coordinate tag's stamp");
        TagOriginStamp.Fresh(ent, db, tr);
    }

    /// <summary>The text words of an entity's XData for the given app, or null when the entity wears no such app.</summary>
    internal static List<string> ReadCoordWords(Entity ent, string app)
    {
        try
        {
            var xd = ent.GetXDataForApplication(app);
            if (xd == null) return null;
            var w = new List<string>();
            foreach (TypedValue tv in xd)
                if ((DxfCode)tv.TypeCode == DxfCode.ExtendedDataAsciiString) w.Add(tv.Value as string ?? "");
            return w;
        }
        catch { return null; }
    }

    /// <summary>True when a committed entity wears the coordinate tag's app — recognition by app.</summary>
    internal static bool IsCoordTag(Entity ent)
    {
        try { return ent != null && ent.GetXDataForApplication("LS_COORDTAG") != null; }
        catch { return false; }
    }

    /// <summary>Register a RegApp once, inside the open transaction.</summary>
    internal static void EnsureApp(Database db, Transaction tr, string app)
    {
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // An app that is already registered leaves the table read-only.
        if (rat.Has(app)) return;
        rat.UpgradeOpen();
        var ra = new RegAppTableRecord { Name = app };
        rat.Add(ra);
        tr.AddNewlyCreatedDBObject(ra, true);
    }

    /// <summary>Re-fill both lines of a committed coordinate tag, each by its own role. False when either line has
    /// no place in the bubble — the caller reports that instead of filling one line.</summary>
    internal static bool RewriteCoordLines(MLeader ml, Transaction tr, string east, string north)
    {
        if (ml == null) return false;
        if (!CoordRoleDefs(ml, tr, out ObjectId e, out ObjectId n)) return false;
        double rot = 0; try { rot = ml.BlockRotation; } catch { }
        bool ok = SetOneAttr(ml, tr, e, east) && SetOneAttr(ml, tr, n, north);
        try { ml.BlockRotation = rot; } catch { }
        return ok;
    }

    /// <summary>The two lines as PRINTED BY THIS TAG'S OWN bubble, each by its own role — what the revisit reads, so
    /// it never cares which bubble the tag is kept against. False when either line has no place in it.</summary>
    internal static bool ReadCoordPrinted(MLeader ml, Transaction tr, out string east, out string north)
    {
        east = north = null;
        if (ml == null || !CoordRoleDefs(ml, tr, out ObjectId e, out ObjectId n)) return false;
        try
        {
            // Each returned reference is disposed after its text is read, and a missing reference
            // leaves that line null.
            using (AttributeReference r = ml.GetBlockAttribute(e)) east = r != null ? r.TextString : null;
            using (AttributeReference r = ml.GetBlockAttribute(n)) north = r != null ? r.TextString : null;
        }
        catch { return false; }
        // A line read as null makes the whole read false, even when the other line was found.
        return east != null && north != null;
    }

    /// <summary>The coordinate bubble's two attdefs by ROLE for whichever def the bubble currently displays: the plain
    /// board uses the default tags, a configured coordinate bubble its own east/north tags. The first match per role
    /// wins, so the two lines never split across extra attdefs.</summary>
    private static bool CoordRoleDefs(MLeader ml, Transaction tr, out ObjectId e, out ObjectId n)
    {
        e = n = ObjectId.Null;
        try
        {
            var blk = tr.GetObject(ml.BlockContentId, OpenMode.ForRead) as BlockTableRecord;
            if (blk == null) return false;
            string et = EastTag, nt = NorthTag;
            string defName = blk.Name ?? "";
            // Only a def other than the plain board looks up its configured tags. An unknown def
            // name keeps the default tags.
            if (!string.Equals(defName, CoordPlainName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    foreach (CalloutBlock cb in Db.TagBubbles())
                        if (cb != null && cb.IsCoordBubble && string.Equals(CoordDefName(cb.Id), defName, StringComparison.OrdinalIgnoreCase))
                        { et = cb.EastAttr; nt = cb.NorthAttr; break; }
                }
                catch { /* a bubble list that never loads keeps the default tags */ }
            }
            foreach (ObjectId aid in blk)
            {
                if (tr.GetObject(aid, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
                if (e.IsNull && string.Equals(ad.Tag, et, StringComparison.OrdinalIgnoreCase)) e = aid;
                else if (n.IsNull && string.Equals(ad.Tag, nt, StringComparison.OrdinalIgnoreCase)) n = aid;
            }
        }
        catch { return false; }
        return !e.IsNull && !n.IsNull;
    }

    /// <summary>A bubble block's own easting-attdef text height, or 0 when it has none.</summary>
    private static double CoordEastHeight(Transaction tr, ObjectId bubble)
    {
        try
        {
            var blk = tr.GetObject(bubble, OpenMode.ForRead) as BlockTableRecord;
            if (blk == null) return 0;
            // The east role's tag for the def it is.
            string et = EastTag;
            if (!string.Equals(blk.Name ?? "", CoordPlainName, StringComparison.OrdinalIgnoreCase))
                try
                {
                    foreach (CalloutBlock cb in Db.TagBubbles())
                        if (cb != null && cb.IsCoordBubble && string.Equals(CoordDefName(cb.Id), blk.Name, StringComparison.OrdinalIgnoreCase))
                        { et = cb.EastAttr; break; }
                }
                catch { }
            // Only the east role's height is looked for. A def without that tag returns 0, which
            // callers should treat as "no height".
            foreach (ObjectId id in blk)
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition ad && !ad.Constant &&
                    string.Equals(ad.Tag, et, StringComparison.OrdinalIgnoreCase)) return ad.Height;
        }
        catch { }
        return 0;
    }
}
