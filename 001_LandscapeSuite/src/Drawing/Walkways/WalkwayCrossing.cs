/*
 * Lays crossing pieces on the drawing where a walkway's path crosses an aisle edge, tags them, and
 * erases them again by patch id. Lay finds the first path segment that meets the edge and hands a
 * span across the aisle to the shared planner. It then draws each planned piece as a polyline in
 * model space and stores identity XData on it from WalkwayIdentity, plus a "CR:" patch word.
 * EraseCrossings later finds entities by that patch word and removes them, along with any matching
 * named records; WalkwayIdentity also parses those tags back and registers its application name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;

namespace LandscapeSuite.Drawing.Walkways
{
/// <summary>
/// STAND-IN for the crossing tool. It lays the planner's pieces where a walkway's path crosses an aisle edge and
/// tags them with a minimal identity. The stand-in does not measure the aisle: its width must be given.
/// </summary>
public sealed class WalkwayCrossingStub : ICrossingLayer
{
    /// <summary>
    /// Name of the named-objects dictionary whose entries, keyed by patch id, EraseCrossings
    /// removes.
    /// </summary>
    public const string CrossDict = "LS_CROSSING";
    /// <summary>
    /// Application name that EraseCrossings also searches for "CR:" words, besides
    /// WalkwayIdentity.AppName.
    /// </summary>
    public const string CrossApp = "LS_CROSSING";
    /// <summary>
    /// Kind is the default used when Lay gets no kind; the other three go into every piece's
    /// identity XData.
    /// </summary>
    private readonly string _kind, _wk, _cp, _job;

    public WalkwayCrossingStub(string kind, string walkwayId, string carParkId, string job)
    { _kind = kind; _wk = walkwayId; _cp = carParkId; _job = job; }

    /// <summary>
    /// Returns the new patch id, or "" with the reason in why; nothing is drawn on any early
    /// return.
    /// </summary>
    public string Lay(Database db, Transaction tr, LayPt edgeA, LayPt edgeB, IList<LayPt> pathCentreline,
        double widthMm, out string why, double aisleMm = 0, string kind = null)
    {
        why = "";
        if (db == null || tr == null) { why = "no drawing to lay it in"; return ""; }
        var aisle = edgeB - edgeA;
        double len = aisle.Length;
        if (len < 1 || pathCentreline == null || pathCentreline.Count < 2) { why = "no aisle edge or no path"; return ""; }
        // MEET the aisle where the walkway's line crosses it.
        LayPt? hit = null; var pdir = new LayPt(1, 0);
        // Walks the path segment by segment and stops at the first one that meets the edge, so a
        // path crossing twice uses only its first crossing.
        for (int i = 0; i + 1 < pathCentreline.Count && hit == null; i++)
        {
            var pStart = pathCentreline[i]; var d = pathCentreline[i + 1] - pStart;
            // Skips segments parallel to the edge or of near-zero length, where the intersection
            // solve would divide by almost nothing.
            double denom = d.Cross(aisle); if (Math.Abs(denom) < 1e-9 || d.Length < 1e-6) continue;
            var w = edgeA - pStart; double u = w.Cross(aisle) / denom, tt = w.Cross(d) / denom;
            // u is the position along the path segment and tt along the edge; both must lie in
            // 0..1, with a small tolerance so touching an end still counts.
            if (u < -1e-9 || u > 1 + 1e-9 || tt < -1e-9 || tt > 1 + 1e-9) continue;
            hit = pStart + d * u; pdir = d * (1.0 / d.Length);
        }
        if (hit == null) { why = "the path does not cross that aisle edge"; return ""; }
        // Cross of the two unit directions, the sine of the crossing angle: 1 when the path is
        // square to the edge.
        double along = Math.Abs(pdir.Cross(aisle * (1.0 / len)));
        if (along < Math.Sin(Math.PI / 4)) { why = "the path crosses the aisle more than 45° off square"; return ""; }
        if (!(aisleMm > 0)) { why = "the aisle's width was not given (the stand-in does not measure it)"; return ""; }
        // Length of the span along the path needed to clear the aisle: a 6000 mm aisle crossed at
        // 60° gives along ≈ 0.866 and pos ≈ 6928 mm.
        double pos = aisleMm / along;
        string patchId = "stub-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        // The span runs from the hit point across the aisle along the path's direction; a width of
        // zero or less falls back to 2400 mm.
        var plan = WalkwayCrossings.Planner.Plan(new WalkwayCrossingSpan
        {
            A = hit.Value, B = hit.Value + pdir * pos, WidthMm = widthMm > 0 ? widthMm : 2400.0,
            Kind = string.IsNullOrEmpty(kind) ? _kind : kind, WalkwayId = _wk,
        });
        // Drawing units per millimetre, used to scale the planner's points; a drawing at 1000 mm
        // per unit gives 0.001, so 2400 mm becomes 2.4 units, and a non-positive scale is taken as
        // 1.
        double upm = 1.0 / Math.Max(1e-9, ThumbnailService.MmPerUnitOf(db) > 0 ? ThumbnailService.MmPerUnitOf(db) : 1.0);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        foreach (var pc in plan.Pieces)
        {
            var pl = new Polyline();
            for (int i = 0; i < pc.Pts.Count; i++) pl.AddVertexAt(i, new Point2d(pc.Pts[i].X * upm, pc.Pts[i].Y * upm), 0, 0, 0);
            // Colour index 256 is ByLayer, so the pieces take the crossing layer's colour.
            pl.Closed = pc.Closed; pl.Layer = WalkwayDraw.Cross; pl.ColorIndex = 256;
            ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
            var xd = WalkwayIdentity.XData(_wk, "cross-" + pc.Role, _cp, _job);
            // Adds the patch word EraseCrossings matches on; setting XData relies on the
            // application being registered, which EnsureApp does.
            xd.Add(new TypedValue(1000, "CR:" + patchId)); pl.XData = xd;
        }
        why = plan.Word + " (a painted stand-in until the crossing tool is in)";
        return patchId;
    }

    /// <summary>
    /// A crossing's patch must go with it: erases the entities tagged with a crossing patch id under either the
    /// walkway or the crossing application, and the named records of those ids.
    /// </summary>
    public static int EraseCrossings(Database db, Transaction tr, ICollection<string> ids)
    {
        if (ids == null || ids.Count == 0) return 0;
        // Patch words are compared by exact ordinal match.
        var words = new HashSet<string>(ids.Select(i => "CR:" + i), StringComparer.Ordinal);
        int erased = 0;
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            if (id.IsErased) continue;
            var o = tr.GetObject(id, OpenMode.ForRead);
            // An entity goes if either application's XData carries one of the patch words.
            if (Carries(o, WalkwayIdentity.AppName, words) || Carries(o, CrossApp, words))
            { o.UpgradeOpen(); o.Erase(); erased++; }
        }
        // A failure here is noted and skipped, so entities already erased stay erased.
        try
        {
            var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (named.Contains(CrossDict))
            {
                var cr = (DBDictionary)tr.GetObject(named.GetAt(CrossDict), OpenMode.ForRead);
                foreach (var id in ids) if (cr.Contains(id))
                {
                    // Opens the dictionary for write once, on the first matching id.
                    if (!cr.IsWriteEnabled) cr.UpgradeOpen();
                    var o = cr.GetAt(id);
                    cr.Remove(id);
                    tr.GetObject(o, OpenMode.ForWrite).Erase();
                }
            }
        }
        catch (Exception ex) { Fault.Note("WalkwayCrossingStub — a crossing's record was not taken away", ex); }
        // Counts only erased entities, not dictionary records.
        return erased;
    }

    /// <summary>
    /// True when any ASCII string in the application's XData is one of the words; a read failure
    /// counts as false.
    /// </summary>
    private static bool Carries(DBObject o, string app, HashSet<string> words)
    {
        try
        {
            using (var xd = o.GetXDataForApplication(app))
            {
                if (xd == null) return false;
                foreach (var tv in xd) if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString && words.Contains(tv.Value as string)) return true;
            }
        }
        catch { }
        return false;
    }
}

public static class WalkwayIdentity
{
    /// <summary>The registered application (RegApp).</summary>
    public const string AppName = "LS_WALKWAY";

    public static ResultBuffer XData(string id, string role, string cp, string job)
    {
        // `job` is omitted rather than written blank when there is none.
        var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName));
        rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "WK:" + id));
        rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "R:" + role));
        rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "CP:" + cp));
        if (!string.IsNullOrEmpty(job)) rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, "J:" + job));
        return rb;
    }

    /// <summary>
    /// Splits each word at its first colon, so "R:cross-kerb" gives key R and value cross-kerb;
    /// unknown keys such as CR are ignored, and a repeated key keeps its last value.
    /// </summary>
    public static Tag Parse(IEnumerable<string> words)
    {
        Tag t = null;
        foreach (var w in words)
        {
            if (string.IsNullOrEmpty(w)) continue;
            int c = w.IndexOf(':'); if (c <= 0) continue;
            string k = w.Substring(0, c), val = w.Substring(c + 1);
            if (t == null) t = new Tag();
            if (k == "WK") t.WalkwayId = val;
            else if (k == "R") t.Role = val;
            else if (k == "CP") t.CarParkId = val;
            else if (k == "J") t.JobId = val;
        }
        // Returns a tag only when a non-empty walkway id was found, so a tag without WK reads as
        // none.
        return t != null && t.WalkwayId.Length > 0 ? t : null;
    }

    public static Tag Read(DBObject o)
    {
        if (o == null) return null;
        try
        {
            // Only ASCII strings under AppName are read; no XData or any exception gives null.
            using (var xd = o.GetXDataForApplication(AppName))
            {
                if (xd == null) return null;
                var ws = new List<string>();
                foreach (var tv in xd)
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString) ws.Add(tv.Value as string);
                return Parse(ws);
            }
        }
        catch (Exception ex) { Fault.Note("WalkwayIdentity.Read", ex); return null; }
    }

    /// <summary>RegApp must be registered, real AutoCAD refuses XData against an unlisted app.</summary>
    public static void EnsureApp(Database db, Transaction tr)
    {
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // Returns at once if already registered, so repeat calls add nothing.
        if (rat.Has(AppName)) return;
        rat.UpgradeOpen();
        var rec = new RegAppTableRecord { Name = AppName };
        rat.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
    }

    /// <summary>
    /// Fields start empty, so a parsed tag never holds null for a key it lacked.
    /// </summary>
    public sealed class Tag { public string WalkwayId = "", Role = "", CarParkId = "", JobId = ""; }
}

}
