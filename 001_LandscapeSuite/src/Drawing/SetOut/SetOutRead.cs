/*
 * Reads the active AutoCAD drawing's model space into setting-out data: numbered blocks and
 * points, the marker blocks that carry their own mark, the site's hard lines and soft areas, and
 * the laid hatch fields. Read fills a SetOutReading inside the caller's transaction, while Now and
 * Schedule open their own transaction under a read lock on the active document and call Read. Rows
 * turns a reading into schedule rows and picks each row's "From" text from a FROM stamp, a datum
 * figure, a laid field's grid or a default. Schedule passes those rows to SetOutTable.Fill. An
 * entity whose reading throws is skipped, usually with a Fault.Note, so one bad entity does not
 * stop the whole read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using static LandscapeSuite.Core.ScheduleBuilder;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;
using ADB=Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing.SetOut
{
    public static class SetOutRead
    {
        /// <summary>
        /// Opens model space entities for read only, within the caller's transaction; committing is
        /// left to the caller, as Now and Schedule do.
        /// </summary>
        public static SetOutReading Read(Database db, Transaction tr)
        {
            var r=new SetOutReading();
            // A failed unit lookup falls back to 1000 mm per drawing unit, so the drawing is read
            // as metres, matching the "m" fallback below.
            try{r.MmPerU=ThumbnailService.MmPerUnitOf(db);}catch{r.MmPerU=1000;}
            // Written as !(x>0) so that zero, negatives and NaN all fall back, since NaN>0 is
            // false.
            if(!(r.MmPerU>0))r.MmPerU=1000;
            try{r.Unit=ThumbnailService.UnitShortOf(db)??"m";}catch{r.Unit="m";}
            r.HighWater=SetOutStore.HighWater(db,tr);
            r.Shows=SetOutStore.ShowsOf(db,tr);
            // A drawing with no stored coordinate system is read in World coordinates.
            r.Sys=CoordTags.ReadSystem(db,tr)??CoordSystem.World();

            var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
            var ms=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForRead);
            // If the marker block is not defined, markerId stays Null, the marker branch never
            // matches, and every insert is tried as a numbered thing.
            ADB.ObjectId markerId=bt.Has("LS_SETOUT_POINT")?bt["LS_SETOUT_POINT"]:ADB.ObjectId.Null;

            foreach(ADB.ObjectId id in ms)
            {
                string cls;
                // The DXF class is read from the id, so entities that are not inserts or points
                // are passed over before any object is opened.
                try{cls=id.ObjectClass.DxfName;}catch{continue;}
                if(cls!="INSERT"&&cls!="POINT")continue;
                ADB.Entity e;
                try{e=tr.GetObject(id,OpenMode.ForRead) as ADB.Entity;}catch{continue;}
                if(e==null||e.IsErased)continue;
                try
                {
                    var br=e as ADB.BlockReference;
                    // ours — the marker block, which carries the NO.
                    if(br!=null&&!markerId.IsNull&&br.BlockTableRecord==markerId)
                    {
                        // A marker whose LS_SETOUT words do not parse is dropped entirely; it is
                        // neither a marker nor a thing.
                        var mark=SetOutMark.Parse(SetOutStore.Words(br,"LS_SETOUT"));
                        if(mark==null)continue;
                        var mk=new SetOutMarker(){Id=id,Handle=br.Handle.ToString(),X=br.Position.X,Y=br.Position.Y,Mark=mark};
                        foreach(ADB.ObjectId aid in br.AttributeCollection)
                        {
                            var a=tr.GetObject(aid,OpenMode.ForRead) as ADB.AttributeReference;
                            if(a==null)continue;
                            // Only the NO attribute is read, for its shown text and its
                            // visibility; if several carry that tag, the last one wins.
                            if(a.Tag=="NO"){mk.Shown=a.TextString??"";mk.Hidden=a.Invisible;}
                        }
                        r.Markers.Add(mk);
                        // The continue keeps a marker block from also being counted as a numbered
                        // thing below.
                        continue;
                    }
                    // a numbered block or point
                    int n=SetOutStore.NumberOf(e);
                    // A number of zero or less means the entity was never numbered, so it is
                    // ignored.
                    if(n<=0)continue;
                    var t=new SetOutThing{Id=id,Handle=e.Handle.ToString(),Number=n,From=SetOutStore.FromOf(e)};
                    if(br!=null){t.X=br.Position.X;t.Y=br.Position.Y;t.Z=br.Position.Z;}
                    else{var dp=(ADB.DBPoint)e;t.X=dp.Position.X;t.Y=dp.Position.Y;t.Z=dp.Position.Z;}
                    string code,voice;
                    // A plant identity makes it a 'T' thing with its code and name; a variant key
                    // that fails to build becomes empty rather than losing the thing.
                    if(CountEngine.PlantIdentity(e,out code,out voice))
                    {
                        t.ItemId=code??"";t.Name=voice??"";t.Kind='T';
                        try{t.VariantKey=CountEngine.VariantKey(CountEngine.PlacementTags(e))??"";}
                        catch{t.VariantKey="";}
                    }
                    else
                    {
                        // Otherwise it is an 'A' thing: a site-use marker record marks it as
                        // theirs with its xref, and any other thing is named by its block, or "A
                        // Point".
                        t.Kind='A';
                        var rec=br==null?null:SiteUse.MarkerCommand.RecordOf(br);
                        if(rec!=null){t.Theirs=true;t.Xref=rec.Xref??"";t.Name=string.IsNullOrEmpty(rec.Name)?"A Marker":rec.Name;}
                        else t.Name=br!=null?BlockName(br,tr):"A Point";
                    }
                    r.Things.Add(t);
                }
                catch(System.Exception ex){Fault.Note("SetOutRead — "+cls+" "+e.Handle+" was left out",ex);}
            }
            return r;
        }

        /// <summary>
        /// For a dynamic block the dynamic definition is read, so the name is the user's block
        /// rather than the anonymous copy the reference points at; any failure gives "A Block".
        /// </summary>
        internal static string BlockName(ADB.BlockReference br,Transaction tr)
        {
            try{return ((BlockTableRecord)tr.GetObject(br.IsDynamicBlock?br.DynamicBlockTableRecord:br.BlockTableRecord,OpenMode.ForRead)).Name;}
            catch{return "A Block";}
        }

        /// <summary>
        /// Returns null when there is no active document or the read fails. db is set before
        /// reading, so on a failed read db can be non-null while the result is null.
        /// </summary>
        public static SetOutReading Now(out Database db)
        {
            db=null;
            try
            {
                var doc=Application.DocumentManager.MdiActiveDocument;if(doc==null)return null;db=doc.Database;
                // The read lock wraps the whole transaction, so the drawing is held for the full
                // read.
                using(UndoGroup.ReadLock(doc))
                    using(var tr=doc.Database.TransactionManager.StartTransaction())
                    {
                        var r=Read(doc.Database,tr);
                        tr.Commit();return r;
                    }
            }
            catch(System.Exception ex){Fault.Note("SetOutRead.Now — the drawing was not read",ex);return null;}
        }

        // The site's own ground — its hard lines and its soft areas.
        public sealed class Ground
        {
            public readonly List<SoftArea> Soft=new List<SoftArea>();
            public readonly List<HardLine> Hard=new List<HardLine>();
        }

        /// <summary>
        /// Hatches and lightweight polylines with a plant code are sorted by the domain of their
        /// code's block job: soft hatches become areas, and hard hatch loops and hard polylines
        /// become lines. The 0.25/mmPerU tolerance is a quarter millimetre in drawing units; at
        /// 1000 mm per unit that is 0.00025.
        /// </summary>
        public static Ground ReadGround(Database db,Transaction tr,double mmPerU)
        {
            var g=new Ground();
            if(!(mmPerU>0))mmPerU=1000;
            double sag=0.25/mmPerU;
            List<Category> cats=null;
            // If the categories cannot be loaded, cats stays null and is still passed to
            // Domain.Of.
            try{cats=Db.GetCategoriesFlat();}catch(System.Exception ex){Fault.Note("SetOutRead — the categories",ex);}
            var defs=new Dictionary<string,BlockDef>(StringComparer.Ordinal);
            // Caches each code's block job, null results included, so each code is fetched from Db
            // at most once per read.
            Func<string,string> soft=delegate(string id)
            {
                if(string.IsNullOrEmpty(id))return null;
                BlockDef d;
                if(!defs.TryGetValue(id,out d))
                {
                    try{d=Db.BlockJobFirst(id);}catch{d=null;}
                    defs[id]=d;
                }
                return d==null?null:Domain.Of(d,cats);
            };
            var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
            var ms=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForRead);
            foreach(ADB.ObjectId id in ms)
            {
                string cls;
                try{cls=id.ObjectClass.DxfName;}catch{continue;}
                if(cls!="HATCH"&&cls!="LWPOLYLINE")continue;
                ADB.Entity e;
                try{e=tr.GetObject(id,OpenMode.ForRead) as ADB.Entity;}catch{continue;}
                if(e==null||e.IsErased)continue;
                try
                {
                    string code,voice;
                    // Entities without a plant code have no domain and are skipped.
                    if(!CountEngine.PlantIdentity(e,out code,out voice)||string.IsNullOrEmpty(code))continue;
                    var dom=soft(code);
                    var h=e as ADB.Hatch;
                    if(h!=null)
                    {
                        bool mine;int slot=CountEngine.OverlaySlot(h,out mine);
                        // Only hatches OverlaySlot reports as mine are kept, and slots 1 and 2 are
                        // excluded.
                        if(!mine||slot==1||slot==2)continue;
                        var loops=SiteLoops.OfHatch(h,0.25/mmPerU);
                        if(loops.Count==0)continue;
                        if(dom=="soft")
                        {
                            var s=new SoftArea{Key=h.Handle.ToString(),Name=voice??""};s.Loops.AddRange(loops);g.Soft.Add(s);
                        }
                        else if(dom=="hard")
                        {
                            // Each loop of a hard hatch becomes its own closed line, and all of
                            // them share the hatch's handle as key.
                            foreach(var lp in loops)g.Hard.Add(new HardLine{Key=h.Handle.ToString(),Name=voice??"",Pts=lp,Closed=true});
                        }
                        // A hatch whose domain is neither soft nor hard adds nothing.
                        continue;
                    }
                    var pl=e as ADB.Polyline;
                    // Soft polylines add nothing, because only hatches form soft areas.
                    if(pl!=null&&dom=="hard")
                    {
                        var pts=OpenPath(pl,sag);
                        // A path that tessellates to fewer than two points gives no line.
                        if(pts.Count>=2)g.Hard.Add(new HardLine{Key=pl.Handle.ToString(),Name=voice??"",Pts=pts,Closed=pl.Closed});
                    }
                }
                catch(System.Exception ex){Fault.Note("SetOutRead.Ground — "+cls+" "+e.Handle+" was left out",ex);}
            }
            return g;
        }

        // An open line's own chain — its ends, its corners, its bulges.
        internal static List<LayPt> OpenPath(ADB.Polyline pl,double sag)
        {
            // Vertex coordinates and bulges are gathered as three parallel lists, the form
            // SiteGeom.Tessellate takes.
            var px=new List<double>();var py=new List<double>();var bg=new List<double>();
            for(int i=0;i<pl.NumberOfVertices;i++)
            {
                var p=pl.GetPoint2dAt(i);px.Add(p.X);py.Add(p.Y);bg.Add(pl.GetBulgeAt(i));
            }
            if(px.Count==0)return new List<LayPt>();
            // On an open polyline the last vertex's bulge belongs to the closing segment, which is
            // not drawn; zeroing it keeps that unwanted segment straight so the trim below removes
            // it cleanly.
            if(!pl.Closed)bg[bg.Count-1]=0;
            var pts=SiteGeom.Tessellate(px,py,bg,sag);
            // tessellation runs closed; an open line ends at its last vertex,
            // not back at its first — trim a returning tail that only closure owes
            if(!pl.Closed&&pts.Count>0&&px.Count>1)
            {
                var last=new LayPt(px[px.Count-1],py[py.Count-1]);
                // For open vertices A, B, C the closed tessellation runs A…C and back toward A;
                // cutting after the last point within 1e-9 of C leaves A…C. A single-vertex line
                // is not trimmed.
                int cut=pts.FindLastIndex(p=>Math.Abs(p.X-last.X)<1e-9&&Math.Abs(p.Y-last.Y)<1e-9);
                if(cut>=0&&cut<pts.Count-1)pts.RemoveRange(cut+1,pts.Count-cut-1);
            }
            return pts;
        }

        internal static string SlugOf(SetOutThing t)
        {
            // Returns null when the thing has no variant key.
            if(t==null||string.IsNullOrEmpty(t.VariantKey))return null;
            return CountEngine.VariantSlug(t.VariantKey);
        }

        /// <summary>
        /// Builds a row for every thing, then a row for each marker with a positive number, in
        /// reading order and unsorted.
        /// </summary>
        public static List<SetOutRow> Rows(SetOutReading r,Database db,Transaction tr)
        {
            var rows=new List<SetOutRow>();
            if(r==null)return rows;
            // The same crosswalk the schedule asks — the code a thing will be
            // ordered by, set next to the code it carries now.
            object raw=null;
            // If the code context fails to load, raw stays null and every row's Code is left
            // empty.
            try{raw=CalloutPlacer.LoadCodeCtx();}catch{raw=null;}
            var names=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Resolves a hex handle string to its plant name, with case-insensitive caching,
            // failures included. For example, "2A3F" parses to 10815 and is then looked up as a
            // handle; an unknown, erased or unnamed handle gives "".
            Func<string,string> nameOf=delegate(string h)
            {
                if(string.IsNullOrEmpty(h))return "";
                string got;
                if(names.TryGetValue(h,out got))return got;got="";
                try
                {
                    long v;
                    ADB.ObjectId oid;
                    string c,n;
                    if(long.TryParse(h,System.Globalization.NumberStyles.HexNumber,CultureInfo.InvariantCulture,out v)
                        &&db.TryGetObjectId(new Handle(v),out oid)&&!oid.IsErased
                        &&CountEngine.PlantIdentity(tr.GetObject(oid,OpenMode.ForRead),out c,out n))got=n??"";
                }
                catch{got="";}
                names[h]=got;return got;
            };
            // the datum figures, and the laid areas' own fields for the things
            // that carry no FROM stamp
            Dictionary<string,string> datums=null;
            try{datums=SetOutDatumDraw.FromWords(db,tr,r);}
            catch(System.Exception ex){Fault.Note("SetOutRead.Rows — the datum figures",ex);}
            List<System.Tuple<List<List<LayPt>>,FieldGrid,string>> fields=null;
            // Fields are only gathered when some thing lacks a parsable FROM stamp, because only
            // those rows can fall back to a grid reading.
            if(r.Things.Any(t=>FromStamp.Parse(t.From)==null))
            {
                try{fields=Fields(db,tr,r.MmPerU);}
                catch(System.Exception ex){Fault.Note("SetOutRead.Rows — the laid fields",ex);}
            }
            foreach(var t in r.Things)
            {
                string code=null;
                if(t.Kind=='T'&&raw!=null)
                {
                    try{code=CalloutPlacer.ResolveJobCode(raw,t.ItemId,SlugOf(t));}
                    catch{code=null;}
                }
                var f=FromStamp.Parse(t.From);
                // From follows this precedence: theirs gives the xref name or "their drawing";
                // with no stamp, the datum figure for the handle, then the field grid, then the
                // default words; with a stamp, its words with the named line. The grid tolerance
                // 1/mmPerU is one millimetre, 0.001 at 1000 mm per unit.
                rows.Add(new SetOutRow{Number=t.Number,X=t.X,Y=t.Y,Kind=t.Kind,Handle=t.Handle,Theirs=t.Theirs,
                    What=SetOutTable.WhatWords(t.Kind,t.Name,null),Code=code??"",
                    From=t.Theirs?(string.IsNullOrEmpty(t.Xref)?"their drawing":t.Xref+" (xref)")
                        :(f==null
                            ?((datums!=null&&datums.ContainsKey(t.Handle)?datums[t.Handle]:null)
                                ??GridWords(fields,t.X,t.Y,1d/r.MmPerU)??SetOutTable.FromWords(t.Kind,null))
                            :SetOutFrom.Words(t.From,nameOf(f.Line),r.MmPerU))});
            }
            foreach(var m in r.Markers)
            {
                // Markers numbered zero or less are skipped, and kinds other than J, S, R and C
                // produce no row.
                if(m.Mark.Number<=0)continue;
                if(m.Mark.Kind=='J')
                    rows.Add(new SetOutRow{Number=m.Mark.Number,X=m.X,Y=m.Y,Kind='J',Handle=m.Handle,
                        What=SetOutTable.WhatWords('J',null,nameOf(m.Mark.Soft)),
                        From=SetOutTable.FromWords('J',nameOf(m.Mark.Hard))});
                else if(m.Mark.Kind=='S')
                    rows.Add(new SetOutRow{Number=m.Mark.Number,X=m.X,Y=m.Y,Kind='S',Handle=m.Handle,
                        What=SetOutTable.WhatWords('S',null,null),
                        From="Point"});
                else if(m.Mark.Kind=='R') // a point along a run
                    rows.Add(new SetOutRow{Number=m.Mark.Number,X=m.X,Y=m.Y,Kind='R',Handle=m.Handle,
                        What=RunPoints.What(nameOf(m.Mark.Of),m.Mark.Point),
                        From="Its Run"});
                else if(m.Mark.Kind=='C') // a curve's centre, with its radius
                {
                    double radius=double.NaN;
                    // A radius that cannot be measured stays NaN, and the label then omits the " ·
                    // R" part, giving e.g. "A Curve · Centre".
                    try{radius=SetOutCurvesDraw.RadiusNow(db,tr,m.Mark);}catch{radius=double.NaN;}
                    string who=nameOf(m.Mark.Of);
                    rows.Add(new SetOutRow{Number=m.Mark.Number,X=m.X,Y=m.Y,Kind='C',Handle=m.Handle,
                        What=(string.IsNullOrEmpty(who)?"A Curve":who)+" · Centre"+(double.IsNaN(radius)?"":" · R "+SetOutFrom.Len(radius,r.MmPerU)),
                        From="Radius and Centre"});
                }
            }
            return rows;
        }

        // The fields laid on the site — every laid area's grid, the bond, and
        // the plant it is of.
        internal static List<System.Tuple<List<List<LayPt>>,FieldGrid,string>> Fields(Database db,Transaction tr,double mmPerU)
        {
            // Each laid hatch with a spec, whose direction is not "follow", gives its loops, its
            // grid and its plant name.
            var list=new List<System.Tuple<List<List<LayPt>>,FieldGrid,string>>();
            if(!(mmPerU>0))mmPerU=1000;
            var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
            foreach(ADB.ObjectId oid in ms)
            {
                string cls;
                try{cls=oid.ObjectClass.DxfName;}catch{continue;}
                if(cls!="HATCH")continue;
                try
                {
                    var h=tr.GetObject(oid,OpenMode.ForRead) as ADB.Hatch;
                    LayRecord rec;
                    if(h==null||!LayHatch.IsLaid(h,out rec)||rec.Spec==null||rec.Dir=="follow")continue;
                    string code,voice;
                    // The result is not checked, so a hatch without identity still counts, with an
                    // empty name.
                    CountEngine.PlantIdentity(h,out code,out voice);
                    // Pitch is piece size plus gap in drawing units: L 200 mm with a 10 mm gap at
                    // 1000 mm per unit gives 0.21 along.
                    var f=new FieldGrid{Ox=h.Origin.X,Oy=h.Origin.Y,AngleRad=h.PatternAngle,
                        PitchAlong=(rec.Spec.L+rec.Spec.EffGap)/mmPerU,
                        PitchAcross=(rec.Spec.W+rec.Spec.EffGap)/mmPerU,
                        Stack=rec.Spec.Bond==LayBond.Stack};
                    list.Add(System.Tuple.Create(SiteLoops.OfHatch(h,0.25/mmPerU),f,voice??""));
                }
                catch(System.Exception ex){Fault.Note("SetOutRead.Fields — a laid area was left out",ex);}
            }
            return list;
        }

        /// <summary>
        /// The first field that contains the point gives the reading; null when no field does or
        /// fields is null.
        /// </summary>
        internal static string GridWords(List<System.Tuple<List<List<LayPt>>,FieldGrid,string>> fields,double x,double y,double tol)
        {
            if(fields==null)return null;
            var at=new LayPt(x,y);
            foreach(var f in fields)
            {
                int count=0;
                // Loops with fewer than three points are ignored. A point inside the outer loop
                // and inside one hole counts 2, which is even, so it is outside that field and the
                // search moves on.
                foreach(var lp in f.Item1)if(lp.Count>=3&&LayMath.Inside(lp,at))count++;
                if(count%2==1) // one of nesting loops — inside an odd number
                    return SetOutGrid.Reading(f.Item2,x,y,tol,f.Item3);
            }
            return null;
        }

        /// <summary>
        /// If there is no document or the read fails, the table is still filled, with no rows,
        /// World coordinates, "m", no grid line and the decimals read from settings.
        /// </summary>
        public static Schedule Schedule(List<string> selected)
        {
            var s=new Schedule{Type=ScheduleType.SettingOut};
            var rows=new List<SetOutRow>();
            List<SetOutRow> legs=null;
            CoordSystem sys=CoordSystem.World();string unit="m";string key=null;
            int dp=4;
            // A missing or unreadable decimals setting falls back to 4 places.
            try{string raw=LandscapeSuite.Data.Db.GetSetting("pj_coord_decimals");dp=LandscapeSuite.Core.SetOut.CoordFormat.DecimalsOf(raw);}
            catch{dp=4;}
            try
            {
                var doc=Application.DocumentManager.MdiActiveDocument;
                if(doc!=null)
                    using(UndoGroup.ReadLock(doc))
                        using(var tr=doc.Database.TransactionManager.StartTransaction())
                        {
                            var r=Read(doc.Database,tr);
                            rows=Rows(r,doc.Database,tr);
                            // The massed check rows are passed to Fill separately from the point
                            // rows, as legs.
                            legs=SetOutChecksDraw.MassedRows(doc.Database,tr,r.MmPerU);
                            sys=r.Sys;unit=r.Unit;
                            key=LandscapeSuite.Core.SetOut.CoordFormat.GridLine(sys,CoordTags.SystemName(),r.MmPerU,dp);
                            tr.Commit();
                        }
            }
            catch(System.Exception ex){Fault.Note("SetOutRead.Schedule — the drawing was not read",ex);}
            return SetOutTable.Fill(s,rows,sys,dp,unit,key,selected,legs);
        }

        /// <summary>
        /// Takes its unit from the active drawing, with "m" when there is none or the lookup
        /// throws, and passes false as the second argument to SetOutTable.Columns.
        /// </summary>
        public static System.Collections.Generic.List<LandscapeSuite.Core.ScheduleBuilder.Column> Columns()
        {
            string unit="m";
            try{var doc=Application.DocumentManager.MdiActiveDocument;if(doc!=null)unit=ThumbnailService.UnitShortOf(doc.Database)??"m";}catch{unit="m";}
            return SetOutTable.Columns(unit,false);
        }
    }
}
