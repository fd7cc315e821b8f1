using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// Reads the model space's callouts for the spacing verdict without changing anything.
        /// Only leaders that the spacing rules judge are taken. Everything read is also folded
        /// into a signature, so an unchanged drawing can be recognised.
        /// </summary>
        internal static SpacingRead ReadSpacing(Document doc, bool measure)
        {
            var r = new SpacingRead();
            if (doc == null) return r;
            var db = doc.Database;
            double K = 1;
            // A unit factor that cannot be read, or is zero, negative or NaN, falls back to 1, so
            // every millimetre setting still turns into drawing units.
            try { K = TidyBridge.UnitsOf(db).K; } catch { K = 1; }
            if (!(K > 0)) K = 1;
            double gap = 0, cor = 0, gapA = 0, corA = 0;
            try
            {
                gap = AnnoSettings.GapMm(false) * K;
                cor = AnnoSettings.CorridorMmOf(false) * K;
            }
            catch { }
            try
            {
                gapA = AnnoSettings.GapMm(true) * K;
                corA = AnnoSettings.CorridorMmOf(true) * K;
            }
            catch { gapA = gap; corA = cor; }
            r.Rules = new TagSpacing.Rules { K = K, Gap = gap, Corridor = cor };
            double cutDwg = 0, maxDwg = 0, landDwg = 0;
            if (measure)
            {
                // the leader length maxima, in drawing units, for plain tags and for area tags
                try
                {
                    var u = TidyBridge.UnitsOf(db);
                    var p = LoadPrefs();
                    double txt = Math.Max(TextHeightDwg(db, p), InkMm(db, p.LandingMm));
                    cutDwg = TidyBridge.LeaderToDu(false, K, txt);
                    maxDwg = TidyBridge.LeaderToDu(true, K, txt);
                    // the allowance for a ray's end
                    landDwg = 0.005 * (u.M > 0 ? u.M : 1);
                }
                catch (Exception ex)
                {
                    Fault.Note("CheckSpacing — the Leader Length maximum; leaders not measured", ex);
                    // Both maxima go back to zero, which switches the leader-length check off for
                    // this pass instead of judging against a partial value.
                    cutDwg = maxDwg = 0;
                }
            }
            // one set of long-leader signatures for the whole pass
            string sigL = "", sigA = "";
            // Long-leader signatures are read once and reused for every tag, so one pass is judged
            // by one rule set.
            try { sigL = TagLr1.SignatureNow(false); sigA = TagLr1.SignatureNow(true); }
            catch { }
            var sig = new System.Text.StringBuilder();
            // Settings go first in the signature, so a changed gap, corridor, unit factor or
            // long-leader rule set alters the hash even when no tag moved.
            sig.Append(Math.Round(K, 9)).Append('|').Append(Math.Round(gap, 9)).Append('|')
               .Append(Math.Round(cor, 9)).Append('|').Append(Math.Round(gapA, 9)).Append('|')
               .Append(Math.Round(corA, 9)).Append('|').Append(sigL).Append(sigA).Append('|');
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var id in ModelSpaceRead(db, tr))
                    {
                        if (!IsLeaderId(id)) continue;
                        MLeader ml;
                        try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                        catch { continue; }
                        if (ml == null || ml.IsErased) continue;
                        string name, code;
                        bool ok = ReadCallout(ml, out name, out code);
                        bool isAreaTag = false;
                        try { isAreaTag = IsAreaTag(ml); } catch { isAreaTag = false; }
                        // a leader that is neither a callout nor an area tag may be a coordinate tag
                        Core.SetOut.CoordStampData coord = null;
                        // Only leaders that are neither callouts nor area tags are tried as
                        // coordinate tags, so a callout is never renamed by coordinates.
                        if (!ok && !isAreaTag)
                        {
                            try { coord = Core.SetOut.CoordStamp.Decode(ReadCoordWords(ml, "LS_COORDTAG")); }
                            catch { coord = null; }
                        }
                        if (!TagSpacing.Judged(ok, isAreaTag, coord != null)) continue;
                        var t = new TagSpacing.Tag
                        {
                            Key = id,
                            Gap = isAreaTag ? gapA : gap,
                            Corridor = isAreaTag ? corA : cor,
                            FromArrow = new List<bool>(),
                            Area = isAreaTag
                        };
                        try { t.Layer = ml.Layer ?? ""; } catch { t.Layer = ""; }
                        try { t.Handle = ml.Handle.ToString(); } catch { t.Handle = null; }
                        t.Quad = SpacingQuad(doc, ml, measure);
                        // a coordinate tag is named by the coordinates it reads
                        string nm = null;
                        if (coord != null) nm = TagSpacing.CoordName(coord.East, coord.North);
                        else
                        {
                            // measuring reads the code attribute; otherwise only the remembered code
                            try { nm = measure ? ReadCodeAttr(ml, tr) : WornOnly(id, "code"); }
                            catch { nm = null; }
                        }
                        // An empty or unread code falls back to the name read from the callout.
                        t.Name = !string.IsNullOrEmpty(nm) ? nm : name;
                        ReadLeader(ml, t);
                        try { t.NoRoom = TagRoom.Speaks(ml); } catch { t.NoRoom = false; }
                        // what the long-leader rule says of this tag
                        try { t.LongLeader = TagLr1.Counts(ml, sigL, sigA) != null; }
                        catch { t.LongLeader = false; }
                        if (measure)
                        {
                            // the leader measured from the bubble's edge against the maximum
                            double cutL = t.Area ? maxDwg : cutDwg;
                            // A maximum of zero means no length was loaded, so the leader is left
                            // unmeasured rather than judged too long.
                            if (cutL > 0)
                            {
                                try
                                {
                                    var why = TagSpacing.LongBy(StubFromEdge(db, tr, ml, t.Area),
                                        cutL, landDwg, K, t.Area);
                                    // The measured check only raises the long-leader flag; it
                                    // never clears one set by the long-leader rule above.
                                    if (why != null) { t.LongLeader = true; t.LongWords = why; }
                                }
                                catch { }
                            }
                        }
                        r.Tags.Add(t);
                        // Tags and Ids are added together, so index i in one matches index i in
                        // the other; ShowSpacing relies on this pairing.
                        r.Ids.Add(id);
                        // Each tag adds its handle, corners, segments, flags and name; the order
                        // follows model space, so the same tags read in another order give another
                        // hash.
                        sig.Append(t.Handle).Append(':');
                        if (t.Quad != null)
                            foreach (var v in t.Quad) sig.Append(Math.Round(v, 6)).Append(',');
                        foreach (var sgc in t.Segs)
                            sig.Append(Math.Round(sgc[0], 6)).Append(',')
                               .Append(Math.Round(sgc[1], 6)).Append(',')
                               .Append(Math.Round(sgc[2], 6)).Append(',')
                               .Append(Math.Round(sgc[3], 6)).Append(';');
                        sig.Append(t.NoRoom ? 'n' : '-').Append(t.LongLeader ? 'l' : '-')
                           .Append(t.Name).Append('|');
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("CalloutPlacer.ReadSpacing", ex); }
            // The hash is taken even after a failed read, over whatever was appended before the
            // failure.
            r.Sig = TagRuns.SignatureHash(sig.ToString());
            return r;
        }

        /// <summary>
        /// Reads the leader's lines into segments, each last segment running to the bubble
        /// position, and notes the first arrow point. When the bubble's corners are known,
        /// each last segment is trimmed to the bubble.
        /// </summary>
        private static void ReadLeader(MLeader ml, TagSpacing.Tag t)
        {
            var arrowIdx = new List<int>();
            try
            {
                Point3d bub = ml.BlockPosition;
                foreach (int li in ml.GetLeaderIndexes())
                    foreach (int ln in ml.GetLeaderLineIndexes(li))
                    {
                        int n = ml.VerticesCount(ln);
                        if (n < 1) continue;
                        Point3d prev = ml.GetVertex(ln, 0);
                        if (!t.HasArrow) { t.Ax = prev.X; t.Ay = prev.Y; t.HasArrow = true; }
                        for (int i = 1; i < n; i++)
                        {
                            Point3d cur = ml.GetVertex(ln, i);
                            t.Segs.Add(new[] { prev.X, prev.Y, cur.X, cur.Y });
                            // A segment counts as leaving the arrow only when it starts at the
                            // line's first vertex.
                            t.FromArrow.Add(i == 1);
                            prev = cur;
                        }
                        t.Segs.Add(new[] { prev.X, prev.Y, bub.X, bub.Y });
                        // A line with one vertex gives a single segment from the arrow point
                        // straight to the bubble, so that segment is the one leaving the arrow.
                        t.FromArrow.Add(n == 1);
                        arrowIdx.Add(t.Segs.Count - 1);
                    }
            }
            catch (Exception ex) { Fault.Note("CheckSpacing — a leader could not be read", ex); }
            if (t.Quad == null) return;
            // Only each line's last segment, the one ending at the bubble position, is trimmed, so
            // it stops at the bubble's edge instead of its centre.
            foreach (int k in arrowIdx) t.Segs[k] = TagSpacing.TrimToBubble(t.Segs[k], t.Quad);
        }

        /// <summary>
        /// The length of the first leader line with vertices; for a tag with a bubble, less
        /// the half-size of the nearest bubble member, so it is measured from the bubble's edge.
        /// </summary>
        private static double StubFromEdge(Database db, Transaction tr, MLeader ml, bool area)
        {
            double road = 0;
            Point3d end = Point3d.Origin;
            bool got = false;
            foreach (int li in ml.GetLeaderIndexes())
            {
                foreach (int ln in ml.GetLeaderLineIndexes(li))
                {
                    int n = ml.VerticesCount(ln);
                    if (n < 1) continue;
                    end = ml.GetVertex(ln, 0);
                    for (int i = 1; i < n; i++)
                        road += ml.GetVertex(ln, i - 1).DistanceTo(ml.GetVertex(ln, i));
                    got = true;
                    // Only the first leader line with vertices is measured; other lines and
                    // leaders are left out.
                    break;
                }
                if (got) break;
            }
            // Area tags and leaders with no vertices return the raw length with nothing taken off.
            if (!got || area) return road;
            // the bubble: this tag's owner, else its tag members; the nearest one's half-size
            // is taken off
            var hrefs = new List<string>();
            try
            {
                string own = BlockTagPlacer.OwnerHandle(ml);
                if (!string.IsNullOrEmpty(own)) hrefs.Add(own);
            }
            catch { }
            if (hrefs.Count == 0)
                try { hrefs.AddRange(ReadTagMembers(ml)); } catch { }
            double best = double.MaxValue, half = 0;
            foreach (var h in hrefs)
            {
                try
                {
                    ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0);
                    if (id.IsNull || id.IsErased) continue;
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || !SafeExtents.TryGet(e, out var ex)) continue;
                    double mx = (ex.MinPoint.X + ex.MaxPoint.X) / 2.0;
                    double my = (ex.MinPoint.Y + ex.MaxPoint.Y) / 2.0;
                    double d = Math.Sqrt((mx - end.X) * (mx - end.X) + (my - end.Y) * (my - end.Y));
                    // Half of the average of width and height: a 4 by 2 extent takes 1.5 off.
                    if (d < best) { best = d; half = (ex.MaxPoint.X - ex.MinPoint.X + ex.MaxPoint.Y - ex.MinPoint.Y) / 4.0; }
                }
                catch { }
            }
            // Never negative, even when the bubble's half-size is larger than the path.
            return Math.Max(0, road - half);
        }

        /// <summary>
        /// Forgets the remembered bubble corners and turns.
        /// </summary>
        internal static void ForgetSpacingQuads()
        {
            lock (_quadMemo) { _quadMemo.Clear(); _turnOf.Clear(); }
        }

        /// <summary>
        /// Measures the bubble corners of the given leaders, so later reads can use them.
        /// </summary>
        internal static void MeasureForSpacing(Document doc, IEnumerable<ObjectId> ids)
        {
            if (doc == null || ids == null) return;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var id in ids)
                    {
                        if (id.IsNull || id.IsErased) continue;
                        var ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                        if (ml != null) SpacingQuad(doc, ml, true);
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("CalloutPlacer.MeasureForSpacing", ex); }
        }

        /// <summary>
        /// The bubble's four corners as x,y pairs. Measuring reads the real corners and
        /// remembers them with the turn they showed; otherwise remembered corners are moved
        /// with the bubble while its content, scale and rotation are unchanged, else the
        /// corners are worked out from the content's extents, its scale and rotation and the
        /// remembered turn or the UCS's. Null when nothing can be measured.
        /// </summary>
        private static double[] SpacingQuad(Document doc, MLeader ml, bool measure)
        {
            Point3d at;
            double sc = 1.0, rot = 0;
            ObjectId content;
            try { at = ml.BlockPosition; content = ml.BlockContentId; }
            catch { return null; }
            try { var s = ml.BlockScale; sc = Math.Abs(s.X); } catch { sc = 1; }
            if (sc <= 1e-9) sc = 1;
            try { rot = ml.BlockRotation; } catch { rot = 0; }
            if (measure)
            {
                double[] q = RealTagCorners(ml);
                // Anything but eight numbers is handed back unremembered, so a failed measure
                // never replaces good memo corners or a known turn.
                if (q == null || q.Length != 8) return q;
                lock (_quadMemo)
                {
                    _quadMemo[ml.ObjectId] = new QuadMemo { X = at.X, Y = at.Y, Sc = sc, Rot = rot, Content = content, Quad = q };
                    // The turn kept per content is the drawn corner edge's angle less the block
                    // rotation, so a later estimate of the same content at another rotation adds
                    // its own rotation back. Corners (0,0) and (10,10) at rotation 0 give a turn
                    // of π/4.
                    if (!content.IsNull) _turnOf[content] = Math.Atan2(q[3] - q[1], q[2] - q[0]) - rot;
                }
                return q;
            }
            double turn = 0;
            QuadMemo memo; bool have;
            lock (_quadMemo)
            {
                _quadMemo.TryGetValue(ml.ObjectId, out memo);
                have = !content.IsNull && _turnOf.TryGetValue(content, out turn);
            }
            // Memo corners are reused only when content, scale (relative tolerance 1e-9, at least
            // absolute 1e-9) and rotation (absolute 1e-9) all match; otherwise the bubble's shape
            // may differ, so the corners are worked out again.
            if (memo != null && memo.Content == content
                && Math.Abs(memo.Sc - sc) <= 1e-9 * Math.Max(1.0, sc)
                && Math.Abs(memo.Rot - rot) <= 1e-9)
            {
                double dx = at.X - memo.X, dy = at.Y - memo.Y;
                // An unmoved bubble returns the memo's own array, so callers must not write into
                // the corners they get back.
                if (dx == 0.0 && dy == 0.0) return memo.Quad;
                var q = new double[8];
                // A pure move shifts every corner by the same offset. Memo at (10,10) and bubble
                // now at (12,9) add (2,-1) to each x,y pair.
                for (int i = 0; i < 4; i++) { q[2 * i] = memo.Quad[2 * i] + dx; q[2 * i + 1] = memo.Quad[2 * i + 1] + dy; }
                return q;
            }
            // the content's extent; a leader without a bubble content has none
            var c = RealBubDefExt(ml);
            if (c == null) return null;
            // Without a turn measured for this content, the UCS's x-axis angle stands in, so an
            // estimate follows the view the tags were likely drawn in.
            if (!have) turn = UcsTurn(doc);
            double total = rot + turn;
            double cosT = Math.Cos(total), sinT = Math.Sin(total);
            var pts = new double[8];
            for (int i = 0; i < 4; i++)
            {
                // Corners run counter-clockwise from min-min: (minX,minY), (maxX,minY),
                // (maxX,maxY), (minX,maxY), each scaled and then turned about the bubble position.
                double lx = c[(i == 0 || i == 3) ? 0 : 2] * sc;
                double ly = (i == 0 || i == 1 ? c[1] : c[3]) * sc;
                pts[i * 2] = at.X + lx * cosT - ly * sinT;
                pts[i * 2 + 1] = at.Y + lx * sinT + ly * cosT;
            }
            return pts;
        }

        /// <summary>The angle of the current UCS's x axis; 0 when it cannot be read.</summary>
        private static double UcsTurn(Document doc)
        {
            try
            {
                Vector3d x = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis;
                return Math.Atan2(x.Y, x.X);
            }
            catch { return 0; }
        }

        /// <summary>
        /// What the store remembers of a leader for the given role, never the drawing; null
        /// when nothing is remembered.
        /// </summary>
        private static string WornOnly(ObjectId id, string role)
        {
            try
            {
                lock (_wornGate)
                    if (_worn.TryGetValue(id, out var m) && m.TryGetValue(role, out var v))
                        return v;
            }
            catch { }
            return null;
        }

        internal static string SpacingWhy(ObjectId id)
        {
            lock (_spacingWhy) return _spacingWhy.TryGetValue(id, out var s) ? s : null;
        }

        internal static void ForgetSpacingWhy()
        {
            lock (_spacingWhy) _spacingWhy.Clear();
        }

        /// <summary>Tints the tags of a spacing verdict: red and amber.</summary>
        internal static void ShowSpacing(Document doc, SpacingRead r)
        { ShowSpacing(doc, r, null); }

        /// <summary>Tints the tags of a spacing verdict; <paramref name="moreAmber"/> adds
        /// tags to the amber ones unless they are already red or amber.</summary>
        internal static void ShowSpacing(Document doc, SpacingRead r, IList<ObjectId> moreAmber)
        {
            if (doc == null || r == null || r.Verdict == null) return;
            // the reason for each tag, kept for later lookups
            lock (_spacingWhy)
            {
                _spacingWhy.Clear();
                var why = r.Verdict.Why;
                // Stops at the shorter of ids and reasons, so a verdict of another length never
                // reads past either.
                for (int i = 0; i < r.Ids.Count && i < why.Length; i++)
                    if (!r.Ids[i].IsNull && !string.IsNullOrEmpty(why[i])) _spacingWhy[r.Ids[i]] = why[i];
            }
            var reds = r.IdsOf(r.Verdict.Red());
            var ambers = r.IdsOf(r.Verdict.Amber());
            if (moreAmber != null)
                foreach (var id in moreAmber)
                    if (!ambers.Contains(id) && !reds.Contains(id)) ambers.Add(id);
            reds.RemoveAll(id => id.IsNull);
            ambers.RemoveAll(id => id.IsNull);
            // each tint on its own, so a failing one does not skip the other
            try { MarkNoRoom(doc, reds); } catch { }
            try { MarkAmber(doc, ambers); } catch { }
        }

        /// <summary>
        /// Lights the given tags at their places, as touching tags or as tags too close.
        /// </summary>
        internal static void ShowSpacingPlaces(Document doc, IList<ObjectId> ids, IList<Point3d> places,
            bool touching, bool zoom)
        {
            if (doc == null) return;
            int n = ids == null ? 0 : ids.Count;
            Lights.Show(doc, ids, touching ? LightCase.Touching : LightCase.CloseTags,
                LightLook.ShowChip(touching ? "Touching Tags" : "Tags Too Close", n), places);
        }

        /// <summary>The coordinate bubble's defined-block name.</summary>
        internal static string CoordDefName(string cbId)
        {
            // Needs a cbId with at least eight characters left once dashes are removed; a shorter
            // one throws.
            return CoordPrefix + cbId.Replace("-", "").Substring(0, 8).ToUpperInvariant();
        }

        /// <summary>
        /// Starts a coordinate sweep: builds the kit, picks the bubble to use and finds its
        /// span and its label style for the leader math.
        /// </summary>
        internal static ComputedTagSession BeginCoordTags(Document doc, Database db, CoordLook look, out string bubbleName)
        {
            bubbleName = Core.SetOut.CoordFormat.Resolve(Db.CurrentProjectId()).ChosenBubbleName;

            var p = LoadPrefs();
            p.SizeMm = look != null ? look.InkMm : 2;
            var c = new Ctx { P = p };
            TextMetrics.Clear();

            Kit kit = null;
            string bn = bubbleName;
            // The kit is built inside the document's own command context; the name it settles on
            // is copied back after the call.
            CommandBridge.RunInDocument((d, tr) => { kit = BuildCoordKit(db, tr, p, out bn); });
            bubbleName = bn;
            if (kit == null) return null;

            var ucs = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
            double lenPref = Math.Max(kit.Th, InkMm(db, c.P.LandingMm));
            double lenMin = Math.Max(kit.Th * 0.5, InkMm(db, c.P.LandingMinPlain));
            // The maximum is never below the preferred length, and LenMin is clamped to it below,
            // so LenMin ≤ LenPref ≤ LenMax.
            double lenMax = Math.Max(lenPref, InkMm(db, c.P.LandingMaxPlain));
            double halfW = kit.Th * 2.4, halfH = kit.Th * 1.4;
            double[] bubExt = null;
            ObjectId attStyle = ObjectId.Null;
            double attTextH = kit.Th;
            try
            {
                using (var t = db.TransactionManager.StartTransaction())
                {
                    var bd = (BlockTableRecord)t.GetObject(kit.Bubble, OpenMode.ForRead);
                    var ext = new Extents3d();
                    bool has = false;
                    foreach (ObjectId id in bd)
                    {
                        var e = t.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || !SafeExtents.TryGet(e, out var x)) continue;
                        try { ext.AddExtents(x); has = true; } catch { }
                    }
                    if (has)
                    {
                        // The bubble's half sizes come from its definition's joined extents,
                        // scaled as placed; a definition with no readable extents keeps the 2.4
                        // and 1.4 text-height estimates.
                        halfW = (ext.MaxPoint.X - ext.MinPoint.X) / 2.0 * kit.BlockScale;
                        halfH = (ext.MaxPoint.Y - ext.MinPoint.Y) / 2.0 * kit.BlockScale;
                        // the content's own block coordinates, scaled as the tags are
                        bubExt = new[] { ext.MinPoint.X * kit.BlockScale, ext.MinPoint.Y * kit.BlockScale,
                                         ext.MaxPoint.X * kit.BlockScale, ext.MaxPoint.Y * kit.BlockScale };
                    }
                    // the code attribute's own style and height, for measuring the labels
                    try
                    {
                        var ad = kit.CodeAttDef.IsNull ? null : t.GetObject(kit.CodeAttDef, OpenMode.ForRead) as AttributeDefinition;
                        if (ad != null)
                        {
                            attStyle = ad.TextStyleId;
                            if (ad.Height > 1e-9) attTextH = ad.Height * kit.BlockScale;
                        }
                    }
                    catch { }
                    t.Commit();
                }
            }
            catch { }

            return new ComputedTagSession
            {
                C = c, K = kit,
                X = ucs.Xaxis, Y = ucs.Yaxis,
                Dogleg = RealDogleg(db, kit),
                BubbleHalfW = halfW, BubbleHalfH = halfH,
                LenPref = lenPref, LenMin = Math.Min(lenMin, lenPref), LenMax = lenMax,
                TextH = kit.Th, AttStyle = attStyle, AttTextH = attTextH, BubExt = bubExt
            };
        }

        /// <summary>
        /// Widens <paramref name="s"/>'s bubble to fit the sweep's widest label line, about
        /// the bubble's centre. The width is measured in the label's own style, else estimated
        /// from the character count. Only ever widens: a sweep whose labels all fit changes nothing.
        /// </summary>
        internal static void FitCoordBubble(ComputedTagSession s, IEnumerable<string> lines)
        {
            if (s == null || lines == null) return;
            var list = new List<string>(lines);
            if (list.Count == 0) return;
            double ink;
            try
            {
                ink = TextMetrics.WidestOf(s.AttStyle,
                    s.AttTextH > 1e-9 ? s.AttTextH : s.TextH, list.ToArray());
            }
            catch { ink = 0; }
            if (!(ink > 0))
            {
                int longest = 0;   // the character-count estimate, when no width was measured
                foreach (var l in list)
                    longest = Math.Max(longest, (l ?? "").Length);
                // Estimate: each character is 0.8 of the text height, so a 10-character line at
                // height 2 is 16 wide.
                ink = longest * 0.8 * s.TextH;
            }
            // A margin of 0.4 text heights on each side: 16 wide at height 2 needs a half width of
            // 8.8.
            double needHalfW = ink / 2.0 + s.TextH * 0.4;
            if (needHalfW <= s.BubbleHalfW) return;
            s.BubbleHalfW = needHalfW;
            if (s.BubExt != null && s.BubExt.Length == 4)
            {
                double cx = (s.BubExt[0] + s.BubExt[2]) / 2.0;
                // Widening keeps the x centre and leaves the y extents as they are.
                s.BubExt = new[] { cx - needHalfW, s.BubExt[1], cx + needHalfW, s.BubExt[3] };
            }
        }

        /// <summary>Builds the coordinate tag kit: the chosen bubble when it loads, else the plain box.</summary>
        private static Kit BuildCoordKit(Database db, Transaction tr, Prefs p,
            out string bubbleName)
        {
            double sizeMm = InkMm(db, p.SizeMm);
            if (!(sizeMm > 1e-12)) sizeMm = 1;
            var bubble = ObjectId.Null;
            ObjectId codeAttDef = ObjectId.Null, qtyAttDef = ObjectId.Null;
            double blockScale = 1;
            bubbleName = "Plain Box";
            CalloutBlock chosen = null;
            // the project's own bubbles are copied into it first, so the chosen one is read from there
            try { Db.CopyWornBubblesIntoJob(); }
            catch (Exception ex)
            { Fault.Note("CalloutPlacer.BuildCoordKit — the project's bubbles were not copied into it; this run reads the library's", ex); }
            try { chosen = Db.ChosenCoordBubble(); } catch { chosen = null; }
            if (chosen != null && !string.IsNullOrEmpty(chosen.SourceRelPath))
            {
                double spanFrom;
                bubble = EnsureCoordBubbleDef(db, tr, chosen, out codeAttDef, out qtyAttDef, out spanFrom);
                // The chosen bubble is used only when both attributes exist and its span is
                // positive; otherwise the plain box takes over.
                if (!bubble.IsNull && !codeAttDef.IsNull && !qtyAttDef.IsNull && spanFrom > 1e-9)
                {
                    // The chosen bubble is scaled so its span equals the tag size: a span of 5 at
                    // size 2.5 gives scale 0.5.
                    blockScale = sizeMm / spanFrom;
                    bubbleName = chosen.Name;
                }
                else bubble = ObjectId.Null;
            }
            if (bubble.IsNull)
            {
                bubble = EnsureCoordPlain(db, tr, out codeAttDef, out qtyAttDef);
                // The plain box is scaled by the tag size directly.
                blockScale = sizeMm;
            }
            return new Kit
            {
                Bubble = bubble, CodeAttDef = codeAttDef, QtyAttDef = qtyAttDef, Owner = db
                ,
                Layer = LayerState.Ensure(db, tr, Core.SetOut.CoordFormat.Layer),
                Style = EnsureStyle(db, tr, p, sizeMm, bubble, blockScale, "LS_COORDTAG"),
                Th = sizeMm,
                LandingDwg = Math.Max(sizeMm * 0.02, InkMm(db, p.LandingMm)),
                MoveDwg = 0,
                BlockScale = blockScale, P = p
            };
        }
    }
}
