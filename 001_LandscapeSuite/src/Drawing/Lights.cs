/*
 * Draws and manages highlight transients on the AutoCAD screen for twelve kinds of light set, each
 * kept in one slot of the static _sets array indexed by the Set enum. Most entry points work the
 * same way: they open entities in a read-only transaction, turn each one into a Mark (ring, rim,
 * casing or brackets) through MarkOf, may group plants into whole beds, store the set in its slot,
 * then call Render and Watch. Render projects model geometry into screen pixels through a Frame
 * built from the current view and adds polylines, solid hatches and MText as transients, recording
 * each in the set's Drawn list. Clearing a set disposes cloned paths and passes the drawn flags to
 * Retire, which sweeps them through CalloutPlacer or holds them per document until that drawing is
 * active. Watch hooks ViewChanged and a 200 ms timer, so a set drawn for a view key other than the
 * current one is redrawn on the next idle pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using WinTimer = System.Windows.Forms.Timer;
using LightCase = LandscapeSuite.Core.LightCase;

namespace LandscapeSuite.Drawing
{
    // One set of look-and-lights: the chip and the screen glue (transients,
    // cases at origin, frame, screen size), kept here and only here.
    internal static class Lights
    {
        /// <summary>
        /// Length in screen pixels of one scallop on a comment cloud's edge; RenderPrints also
        /// passes it to LayoutMarks.Discs.
        /// </summary>
        private const double ScallopPx = 12;
        /// <summary>
        /// Side length in pixels of the equilateral triangle tab drawn beside a comment cloud.
        /// </summary>
        private const double TrianglePx = 18;
        /// <summary>
        /// Width in pixels of the pin a folded comment cloud becomes; PrintsAt also scales it by
        /// paper units per pixel as a hit size.
        /// </summary>
        private const double PinPx = 11;
        /// <summary>
        /// A cloud folds into a pin only when both its screen width and its screen height are under
        /// this many pixels.
        /// </summary>
        private const double FoldPx = 16;
        /// <summary>
        /// Must equal the number of Set members and the length of _sets, because ClearEsc loops
        /// over slots 0 to SetCount-1 by index.
        /// </summary>
        private const int SetCount = 12;

        /// <summary>
        /// Returns the ids of the Show set's marks when that set belongs to this exact document,
        /// skipping null, invalid or erased ids; otherwise returns an empty list, never null.
        /// </summary>
        internal static List<ObjectId> ShownIn(Document doc)
        {
            var ids = new List<ObjectId>();
            var s = _sets[(int)Set.Show];
            // Documents are compared by reference because each set holds the one Document object
            // it was built for.
            if (s == null || doc == null || !ReferenceEquals(s.Doc, doc)) return ids;
            foreach (var m in s.Marks)
            {
                if (m != null && !m.Id.IsNull && m.Id.IsValid && !m.Id.IsErased) ids.Add(m.Id);
            }

            return ids;
        }

        // The view-comment strip marks.
        internal static void Comments(Document doc, IList<CommentMark> marks)
        {
            // The old strip is cleared before anything is checked, so a call with null or empty
            // marks also removes whatever strip was on screen.
            Clear(Set.Comments);
            if (doc == null || marks == null || marks.Count == 0) return;
            // NewSet only builds the set; it takes its slot at the assignment further down, and
            // only after filtering leaves at least one mark.
            var set = NewSet(Set.Comments, LightCase.Comment, doc, false);
            // DrawComment walks every corner and wraps from the last back to the first, so a mark
            // needs at least four corners to be kept.
            set.Comments = marks.Where(m => m != null && m.Corners != null && m.Corners.Length >= 4).ToList();
            // The hit list starts empty and is filled by DrawComment during each render, so
            // CommentAt only answers for marks that were actually drawn.
            set.CommentHits = new List<KeyValuePair<int, double[]>>();
            // With nothing left after filtering, the new set is dropped without taking a slot, and
            // the strip stays cleared.
            if (set.Comments.Count == 0) return;
            _sets[(int)Set.Comments] = set;
            Render(set, true);
            Watch();
        }

        internal static void ClearComments() => Clear(Set.Comments);

        // The model-space number of the strip mark under a point, or 0.
        internal static int CommentAt(Document doc, Point3d p)
        {
            // Returns the Number of the nearest strip mark whose hit circle holds p, or 0.
            // Example: hits 5 at (0,0) r 10 and 7 at (3,0) r 10, point (2,0): squared distances 4
            // and 1, both within 100, so 7 wins.
            var s = _sets[(int)Set.Comments];
            if (s == null || s.CommentHits == null || !ReferenceEquals(s.Doc, doc)) return 0;
            var best = 0; var bestD = double.MaxValue;
            foreach (var h in s.CommentHits)
            {
                // Each hit is stored as [x, y, radius] in model units, so p must be in the same
                // space as the drawing the marks were rendered in.
                var dx = p.X - h.Value[0]; var dy = p.Y - h.Value[1]; var r = h.Value[2];
                var d = dx * dx + dy * dy;
                // Squared distances are compared directly, which avoids a square root and still
                // picks the same nearest circle.
                if (d <= r * r && d < bestD) { bestD = d; best = h.Key; }
            }
            return best;
        }

        /// <summary>
        /// Redraws the comment strip: it stamps the view key, retires the previous transients and
        /// hit circles, works out which space is in front of the user, and draws only the marks
        /// belonging to that space.
        /// </summary>
        private static void RenderComments(LightSet s, bool repaint)
        {
            // The view key is stamped before any early return, so Owed does not keep asking for a
            // redraw of a set that has nothing to draw in this view.
            s.At = ViewKey(s.Doc);
            var toGo = new List<CalloutPlacer.Flag>(s.Drawn);
            s.Drawn.Clear();
            Retire(toGo);
            if (s.CommentHits != null) s.CommentHits.Clear();
            if (s.Comments == null || s.Comments.Count == 0 || !IsActive(s.Doc))
            {
                if (repaint) Repaint();
                return;
            }
            // The marks are dressing of a drawing standing in front of its user: on the model
            // as a plan, and on a layout only while paper space is current.
            var space = "Model"; var paperOpen = false;
            try
            {
                // TileMode false means a layout tab is current; CVPORT 1 means the paper viewport
                // itself is active rather than a model viewport on that layout.
                if (!s.Doc.Database.TileMode)
                {
                    paperOpen = Convert.ToInt32(Application.GetSystemVariable("CVPORT")) == 1;
                    if (paperOpen) space = "Layout " + Convert.ToString(Application.GetSystemVariable("CTAB"));
                }
            }
            catch { space = "Model"; paperOpen = false; }
            // In paper space FrameNow returns null by design, so the paper frame is read straight
            // from FrameOfView.
            var fr = paperOpen ? FrameOfView(s.Doc) : FrameNow(s.Doc);
            if (fr == null)
            {
                if (repaint) Repaint();
                return;
            }
            TransientManager tm;
            // Without a transient manager nothing can be drawn, and the method leaves without a
            // repaint.
            try { tm = TransientManager.CurrentTransientManager; }
            catch { return; }
            var ints = new IntegerCollection();
            // On paper the transients are confined to viewport number 1, the paper space viewport;
            // in model space the collection stays empty.
            if (paperOpen) ints.Add(1);
            try
            {
                foreach (var cm in s.Comments)
                {
                    // A mark with no Space counts as "Model"; others must match "Layout " plus the
                    // current tab name, ignoring case.
                    if (!string.Equals(cm.Space ?? "Model", space, StringComparison.OrdinalIgnoreCase)) continue;
                    DrawComment(s, tm, ints, fr, cm);
                }
            }
            catch (Exception ex) { Core.Fault.Note("Lights.RenderComments", ex); }
            if (repaint) Repaint();
        }

        /// <summary>
        /// Projects the mark's corners into screen pixels to find its on-screen box, skips it when
        /// well off screen, folds it into a numbered pin when tiny, otherwise draws a scalloped
        /// cloud, a triangle tab, its letter, its number label, bound rings and a hit circle.
        /// </summary>
        private static void DrawComment(LightSet s, TransientManager tm, IntegerCollection ints, Frame f, CommentMark m)
        {
            // A hot mark is drawn in white, every other one in violet.
            var rgb = m.Hot ? Core.LightLook.White : Core.LightLook.Violet;
            // px is model units per screen pixel; every pixel size below is multiplied by it to
            // get model units.
            var px = f.Px;
            var c = m.Corners;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var pt in c)
            {
                double sx, sy; f.Of(new Point3d(pt.X, pt.Y, 0), out sx, out sy);
                minX = Math.Min(minX, sx); maxX = Math.Max(maxX, sx);
                minY = Math.Min(minY, sy); maxY = Math.Max(maxY, sy);
            }
            // Frame.Of measures pixels from the view centre, so the visible screen runs to ±Wpx/2
            // and ±Hpx/2; testing against ±Wpx and ±Hpx keeps marks up to half a screen beyond
            // each edge.
            if (maxX < -f.Wpx || minX > f.Wpx || maxY < -f.Hpx || minY > f.Hpx) return;
            // Too small on screen, the cloud folds into one pin at its centre.
            if (maxX - minX < FoldPx && maxY - minY < FoldPx)
            {
                // The pin sits at the screen centre of the cloud's box, turned back into model
                // coordinates by Frame.At.
                var pin = f.At((minX + maxX) / 2, (minY + maxY) / 2, 0);
                // half is half the pin width in model units: with PinPx 11 it is 5.5 pixels'
                // worth.
                var half = PinPx * px / 2;
                // A closed two-vertex polyline with bulge 1 on both vertices is a full circle; for
                // state 'F' a radius of half/2 drawn with width half fills it into a solid dot,
                // otherwise a ring of radius half with a 1.6 px stroke is drawn.
                if (m.State == 'F')
                    Line(s, tm, ints, new[] { new Point2d(pin.X - half / 2, pin.Y), new Point2d(pin.X + half / 2, pin.Y) }, new[] { 1.0, 1.0 }, true, half, rgb, 1, 0, null);
                else
                    Line(s, tm, ints, new[] { new Point2d(pin.X - half, pin.Y), new Point2d(pin.X + half, pin.Y) }, new[] { 1.0, 1.0 }, true, 1.6 * px, rgb, 1, 0, null);
                // The label is placed in screen pixels, 8.8 px to the right of the pin centre.
                Label(s, tm, ints, f, m.No, (minX + maxX) / 2 + 8.8, (minY + maxY) / 2, rgb);
                // The pin's hit circle has a radius of 17 px in model units, centred on the pin.
                s.CommentHits.Add(new KeyValuePair<int, double[]>(m.Number, new[] { pin.X, pin.Y, 17 * px }));
                return;
            }
            // Scalloped edges along every side.
            for (var i = 0; i < c.Length; i++)
            {
                // The modulo closes the outline: the last corner pairs with the first.
                var a = c[i]; var b2 = c[(i + 1) % c.Length];
                // Despite its name, edgeMm is the edge length in screen pixels. Example: a 60-unit
                // edge at 0.5 units per pixel is 120 px, which gives 10 scallops of about 12 px.
                var edgeMm = a.GetDistanceTo(b2) / px;
                // An edge shorter than half a scallop still gets one arc.
                var n = Math.Max(1, (int)Math.Round(edgeMm / ScallopPx));
                for (var k = 0; k < n; k++)
                {
                    // Small gaps at each join read as bubbled corners, not a ring of arcs.
                    var t0 = (k + 0.12) / n; var t1 = (k + 0.88) / n;
                    // Each scallop spans 12% to 88% of its slot along the edge, leaving a small
                    // gap at every join.
                    var p0 = new Point2d(a.X + (b2.X - a.X) * t0, a.Y + (b2.Y - a.Y) * t0);
                    var p1 = new Point2d(a.X + (b2.X - a.X) * t1, a.Y + (b2.Y - a.Y) * t1);
                    // Bulge 0.55 on the first vertex turns each two-point piece into an arc of
                    // about 115 degrees, and that arc is the scallop.
                    Line(s, tm, ints, new[] { p0, p1 }, new[] { 0.55, 0.0 }, false, 1.4 * px, rgb, 1, 0, null);
                }
            }
            // The triangle tab, by the top right corner.
            double left = maxX - 3.6, bottom = maxY + 6.3, size = TrianglePx;
            // The tab is built in screen pixels (left sits 3.6 px inside the cloud's right edge,
            // bottom 6.3 px above its top) and converted to model points; 0.866 is √3/2, the
            // height of an equilateral triangle.
            var tri = new[]
            {
                f.At(left - size / 2, bottom, 0),
                f.At(left + size / 2, bottom, 0),
                f.At(left, bottom + size * 0.866, 0)
            }.Select(p => new Point2d(p.X, p.Y)).ToArray();
            // State 'F' fills the tab with a solid at 45% opacity under its dashed outline.
            if (m.State == 'F')
            {
                var fill = Solid(tri, rgb, 0.45, 0);
                if (fill != null) Keep(s, tm, ints, fill, null, false);
            }
            // Each side of the triangle is drawn as three dashes, each running from 10% to 75% of
            // its third of the side.
            for (var i = 0; i < 3; i++)
            {
                var a = tri[i]; var b = tri[(i + 1) % 3];
                for (var k = 0; k < 3; k++)
                {
                    var t0 = (k + 0.10) / 3; var t1 = (k + 0.75) / 3;
                    var q0 = new Point2d(a.X + (b.X - a.X) * t0, a.Y + (b.Y - a.Y) * t0);
                    var q1 = new Point2d(a.X + (b.X - a.X) * t1, a.Y + (b.Y - a.Y) * t1);
                    Line(s, tm, ints, new[] { q0, q1 }, null, false, 1.2 * px, rgb, 1, 0, null);
                }
            }
            // The letter is centred inside the tab in ink-coloured text 8 px high.
            if (!string.IsNullOrEmpty(m.Letter))
                Text(s, tm, ints, f, m.Letter, left, bottom + size * 0.32, 8, Core.LightLook.ChipInk, true);
            // The number label starts 70% of a tab width to the right of the tab's centre.
            Label(s, tm, ints, f, m.No, left + size * 0.7, bottom + size * 0.35, rgb);
            // Two small rings mark a bound note.
            if (m.Bound)
            {
                // The two rings sit 34 px to the right of the label start, 5 px apart, each drawn
                // as a closed bulged polyline of radius 3.2 px.
                double bx = left + size * 0.7 + 34, by = bottom + size * 0.35;
                foreach (var off in new[] { -2.5, 2.5 })
                {
                    var q = f.At(bx + off, by, 0);
                    var a = 3.2 * px;
                    Line(s, tm, ints, new[] { new Point2d(q.X - a, q.Y), new Point2d(q.X + a, q.Y) }, new[] { 1.0, 1.0 }, true, 1.1 * px, rgb, 1, 0, null);
                }
            }
            // The clickable place is 10 px to the right of the tab with a 26 px radius, wider than
            // a folded pin's 17 px.
            var hit = f.At(left + 10, bottom + size * 0.4, 0);
            s.CommentHits.Add(new KeyValuePair<int, double[]>(m.Number, new[] { hit.X, hit.Y, 26 * px }));
        }

        /// <summary>
        /// Draws a chip-filled box with a coloured outline and text, left edge at sx and vertically
        /// centred on sy, all in screen pixels. Width is 7 px per character plus 8: "12" gives a 22
        /// px by 15 px box.
        /// </summary>
        private static void Label(LightSet s, TransientManager tm, IntegerCollection ints, Frame f, string text, double sx, double sy, byte[] rgb)
        {
            if (string.IsNullOrEmpty(text)) return;
            var w = 7 * text.Length + 8; var h = 15.0;
            var loop = new[] { f.At(sx, sy - h / 2, 0), f.At(sx + w, sy - h / 2, 0), f.At(sx + w, sy + h / 2, 0), f.At(sx, sy + h / 2, 0) }
                .Select(p => new Point2d(p.X, p.Y)).ToArray();
            // The fill goes in first at 90% opacity so the outline and text land above it; a null
            // fill is skipped and the rest is still drawn.
            var fill = Solid(loop, Core.LightLook.ChipFill, 0.9, 0);
            if (fill != null) Keep(s, tm, ints, fill, null, false);
            Line(s, tm, ints, loop, null, true, 0, rgb, 1, 0, null);
            Text(s, tm, ints, f, text, sx + 4, sy, 10, Core.LightLook.ChipInk, false);
        }

        /// <summary>
        /// Places MText at a screen point; the pixel height becomes model units through f.Px and
        /// the direction follows the screen's right vector, so text stays level on screen under a
        /// view twist.
        /// </summary>
        private static void Text(LightSet s, TransientManager tm, IntegerCollection ints, Frame f,
            string text, double sx, double sy, double heightPx, byte[] rgb, bool centre)
        {
            MText m = null;
            try
            {
                m = new MText
                {
                    Contents = Core.LightLook.MTextSafe(text),
                    Location = f.At(sx, sy, 0),
                    TextHeight = heightPx * f.Px,
                    Attachment = centre ? AttachmentPoint.MiddleCenter : AttachmentPoint.MiddleLeft,
                    Direction = f.R
                };
                m.Color = Rgb(rgb);
                // Ownership passes to Keep here: m is nulled first so the catch does not dispose
                // an entity that is already a transient or already disposed by Keep.
                var toKeep = m; m = null;
                Keep(s, tm, ints, toKeep, null, false);
            }
            catch
            {
                if (m != null)
                {
                    try { m.Dispose(); }
                    catch {}
                }
            }
        }

        // The hover: the picked object, the others like it, and its bed.
        internal static int Hover(Document doc, IList<ObjectId> others, ObjectId self, Bed bed, string tagCode, string notOursChip = null)
        {
            // Any previous hover is cleared and its reason reset before the new hover is judged,
            // so every call starts from nothing.
            ClearHover();
            HoverYield = null;
            if (doc == null) return 0;
            // A Changed set or a Show set on the same drawing wins over hovering; the caller can
            // read the reason from HoverYield and nothing new is drawn.
            if (ChangedUpIn(doc)) { HoverYield = "changed"; return 0; }
            if (ShowUpIn(doc)) { HoverYield = "show"; return 0; }
            // When the cursor reader does not report the drawing as free, the hover is skipped.
            if (!Core.CursorRead.Free(doc)) return 0;
            // A chip handed in switches to the single-object path, ignoring others and bed.
            if (notOursChip != null) return HoverNotOurs(doc, self, notOursChip);
            // Returns 0 only when there are no others, no self and no bed; with a self or a bed
            // present the method goes on.
            if (others == null || others.Count == 0) { if (self.IsNull && bed == null) return 0; }
            var set = NewSet(Set.Hover, LightCase.HoverOthers, doc, false);
            var lit = 0;
            try
            {
                // The transaction is never committed, as it is only used to read objects; ReadLock
                // wraps the reading.
                using (Core.UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Bed members go into covered so they are not lit a second time as similar
                    // objects.
                    var covered = new HashSet<ObjectId>();
                    if (bed != null)
                    {
                        foreach (var id in bed.Members) covered.Add(id);
                        var bm = new BedMark
                        {
                            Rgb = Core.LightLook.Blue,
                            Chip = bed.Chip,
                            ChipAt = bed.ChipAt,
                            HasChipAt = bed.HasChipAt
                        };
                        // Outer loops and islands with fewer than three points are dropped; the
                        // rest are kept together as rim loops.
                        foreach (var l in bed.Outers)
                            if (l != null && l.Length >= 3) bm.Loops.Add(l);
                        foreach (var l in bed.Islands)
                            if (l != null && l.Length >= 3) bm.Loops.Add(l);
                        // Edge-run beds bracket their edge paths, not their boundaries.
                        foreach (var pid in bed.Paths)
                        {
                            // A bed's edge paths become casing marks; they hold cloned curves,
                            // which Release(LightSet) disposes through each bed's Paths.
                            var c = Open(tr, pid) as Curve;
                            var pm = c == null ? null : CurveMark(c, Core.LightLook.Blue);
                            if (pm != null) bm.Paths.Add(pm);
                        }
                        // Measure gives the bed its size and centre; those drive the too-small
                        // test and chip placement in Render.
                        Measure(bm);
                        // A bed counts when it has loops, paths or a chip anchor, and it adds one
                        // to the lit count whatever its member count.
                        if (bm.Loops.Count > 0 || bm.Paths.Count > 0 || bm.HasChipAt) { set.Beds.Add(bm); lit++; }
                    }
                    // An erased or null self opens as null, and then no self mark is drawn.
                    var self0 = self.IsNull ? null : Open(tr, self);
                    // A hovered MLeader changes two things: others are lit with the HoverTag case,
                    // and the chip is worded as a tag chip.
                    var isNote = self0 is MLeader;
                    if (self0 != null)
                    {
                        // Self is drawn with the HoverSelf case and flagged as self, which makes
                        // Draw use white; an MLeader self gets only its bubble, not its leaders.
                        set.Self = MarkOf(tr, self0, LightCase.HoverSelf, true);
                        if (set.Self != null) lit++;
                    }
                    if (others != null)
                        foreach (var id in others)
                        {
                            // Skips the self, bed members and ids already lit, so a duplicate in
                            // others adds nothing.
                            if (id == self || covered.Contains(id) || set.ById.ContainsKey(id)) continue;
                            var e = Open(tr, id);
                            if (e == null) continue;
                            var m = MarkOf(tr, e, isNote ? LightCase.HoverTag : LightCase.HoverOthers, false);
                            if (m == null) continue;
                            set.Marks.Add(m);
                            set.ById[id] = m;
                            lit++;
                        }
                    WholeBeds(set, tr, Core.LightLook.Green);   // beds go before the chip is worded
                    if (isNote && set.Self != null && set.Marks.Count > 0)
                    {
                        // all is true only when there is at least one bed and every lit mark was
                        // swallowed by a whole bed.
                        var all = set.Beds.Count > 0 && set.Marks.All(m => m.Covered);
                        set.Chip = Core.LightLook.TagChip(tagCode, set.Marks.Count, all);
                    }
                    else if (set.Marks.Count > 0)
                    {
                        // The many-chip count includes the self. Example: three others and a self
                        // give LikeThisChip(4).
                        var n = set.Marks.Count + (set.Self != null ? 1 : 0);
                        set.ManyChip = Core.LightLook.LikeThisChip(n);
                    }
                }
            }
            catch (Exception ex) { Core.Fault.Note("Lights.Hover", ex); }
            // Put stores and renders the set, or releases it without a slot when nothing was lit;
            // a failure part way still puts what was built.
            Put(set);
            return lit;
        }

        // Hovering a drawing that is not the tagged one: the picked object alone,
        // with the chip handed in.
        private static int HoverNotOurs(Document doc, ObjectId self, string chip)
        {
            // With no picked object there is nothing to hover, and no set is made.
            if (self.IsNull) return 0;
            var set = NewSet(Set.Hover, LightCase.HoverNotOurs, doc, false);
            var lit = 0;
            try
            {
                using (Core.UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var e = Open(tr, self);
                    var m = e == null ? null : MarkOf(tr, e, LightCase.HoverNotOurs, false);
                    // The handed-in chip is set only when the object produced a mark, so a failed
                    // mark leaves no chip behind.
                    if (m != null) { set.Marks.Add(m); set.ById[self] = m; set.Chip = chip; lit++; }
                }
            }
            catch (Exception ex) { Core.Fault.Note("Lights.HoverNotOurs", ex); }
            Put(set);
            return lit;
        }

        /// <summary>
        /// Clears the hover slot, releasing its cloned paths and retiring its transients.
        /// </summary>
        internal static void ClearHover() => Clear(Set.Hover);

        // Tag One's untagged lights: the Add-Tags ink.
        internal static int TagOne(Document doc, IEnumerable<ObjectId> ids)
        {
            // Marks accumulate across calls for the same drawing; a call for a different drawing
            // clears the old set and starts a new one.
            if (doc == null || ids == null) return 0;
            var old = _sets[(int)Set.TagOne];
            if (old == null || !ReferenceEquals(old.Doc, doc))
            {
                Clear(Set.TagOne);
                old = NewSet(Set.TagOne, LightCase.TagOneUntagged, doc, false);
                // The chip is worded from the current count each render, so it follows marks as
                // they are added and dropped.
                old.ManyChipOf = Core.LightLook.UntaggedChip;
                _sets[(int)Set.TagOne] = old;
            }
            // Add skips ids already in ById, so an id passed twice lights once and the returned
            // count is the number of new marks only.
            var lit = Add(old, ids, LightCase.TagOneUntagged);
            Render(old, true);
            Watch();
            return lit;
        }

        /// <summary>
        /// One object is taken off once it has been tagged; the set clears itself when its last
        /// mark goes.
        /// </summary>
        internal static void TagOneDone(ObjectId id) => Drop(Set.TagOne, new[] { id });
        internal static void TagOneOff(IEnumerable<ObjectId> ids) => Drop(Set.TagOne, ids);
        internal static void ClearTagOne() => Clear(Set.TagOne);

        // The last Changed pass's lights, gone with the next command that is not a view command.
        internal static int Changed(Document doc, ICollection<ObjectId> ids, LightCase c, string chip)
        {
            // ClearChanged also unhooks CommandWillStart, so the handler is never attached twice.
            ClearChanged();
            if (doc == null || ids == null || ids.Count == 0) return 0;
            // Hover is cleared before the new changed set is built, so the two never share the
            // screen.
            ClearHover();   // the hover and the changed-list are the same marks twice over
            var set = NewSet(Set.Changed, c, doc, false);
            var lit = Add(set, ids, c);
            set.Chip = chip;
            // When none of the ids could be opened or marked, the set is released and nothing is
            // stored or hooked.
            if (set.Marks.Count == 0) { Release(set); return 0; }
            _sets[(int)Set.Changed] = set;
            _changedDoc = doc;
            // The next command start clears these lights unless NextCommand judges it a view
            // command.
            try { doc.CommandWillStart += NextCommand; } catch { }
            Render(set, true);
            Watch();
            return lit;
        }

        /// <summary>
        /// True whenever a Changed set exists, whichever drawing it belongs to.
        /// </summary>
        internal static bool ChangedUp => _sets[(int)Set.Changed] != null;
        /// <summary>
        /// True only when the Changed set belongs to this exact document; Hover reads it to step
        /// aside.
        /// </summary>
        internal static bool ChangedUpIn(Document doc)
        {
            var s = _sets[(int)Set.Changed];
            return s != null && doc != null && ReferenceEquals(s.Doc, doc);
        }

        /// <summary>
        /// True only when the Show set belongs to this exact document.
        /// </summary>
        internal static bool ShowUpIn(Document doc)
        {
            var s = _sets[(int)Set.Show];
            return s != null && doc != null && ReferenceEquals(s.Doc, doc);
        }

        /// <summary>
        /// The unhook is tried before the slot is cleared, and _changedDoc is reset so a later
        /// Changed call does not unhook a stale document.
        /// </summary>
        internal static void ClearChanged()
        {
            try { if (_changedDoc != null) _changedDoc.CommandWillStart -= NextCommand; } catch { }
            _changedDoc = null;
            Clear(Set.Changed);
        }
        /// <summary>
        /// Runs at the start of every command in the hooked drawing; a command other than a view
        /// command clears the Changed set.
        /// </summary>
        private static void NextCommand(object sender, CommandEventArgs e)
        {
            // A pan or zoom between the two answers is looking around, not starting over.
            try { if (Core.RedoGuard.IsViewCommand(e.GlobalCommandName)) return; }
            catch { }
            // An exception from the view-command test falls through to here, so the lights clear.
            ClearChanged();
        }

        /// <summary>
        /// Shorthand for a show with no rims.
        /// </summary>
        internal static int Show(Document doc, IList<ObjectId> ids, LightCase c, string chip, IList<Point3d> places = null)
            => Show(doc, ids, c, chip, places, null);

        /// <summary>
        /// Replaces what esc clears and the hover with a new show, then brings the lit things into
        /// view if needed.
        /// </summary>
        internal static int Show(Document doc, IList<ObjectId> ids, LightCase c, string chip, IList<Point3d> places, IList<Point2d[]> rims)
        {
            ClearForNewShow();   // a view is one thing at a time; the tab's own hovering follows
            var lit = Light(doc, ids, c, chip, places, rims);
            // Fitting only happens when lit is positive, and lit counts marks and rims but not
            // places, so a show of places alone never moves the view.
            if (lit > 0) FitIfNeeded(_sets[(int)Set.Show]);
            return lit;
        }

        // A new show clears what esc clears and the hover.
        internal static void ClearForNewShow() { ClearEsc(); ClearHover(); }
        /// <summary>
        /// Builds the Show set: marks from ids, plain spots from places, and rims grouped into one
        /// bed in the case's colour.
        /// </summary>
        private static int Light(Document doc, IList<ObjectId> ids, LightCase c, string chip, IList<Point3d> places, IList<Point2d[]> rims)
        {
            Clear(Set.Show);
            if (doc == null) return 0;
            // The last argument true makes every show set veiled, whatever the case says.
            var set = NewSet(Set.Show, c, doc, true);
            var lit = ids == null ? 0 : Add(set, ids, c);
            if (places != null)
                foreach (var p in places) set.Places.Add(new Spot { At = p });
            if (rims != null)
            {
                var bm = new BedMark { Rgb = Core.LightLook.ColourOf(c) };
                foreach (var l in rims)
                    if (l != null && l.Length >= 3) bm.Loops.Add(l);
                if (bm.Loops.Count > 0)
                {
                    // The rim bed counts as one lit item, however many loops it holds.
                    Measure(bm);   // so a rim show out-asks the whole-tab question, as beds do
                    set.Beds.Add(bm); lit++;
                }
            }
            set.Chip = chip;
            // With no marks, places or beds the set is released and the Show slot stays empty.
            if (set.Marks.Count == 0 && set.Places.Count == 0 && set.Beds.Count == 0) { Release(set); return 0; }
            _sets[(int)Set.Show] = set;
            Render(set, true);
            Watch();
            return lit;
        }

        // The checks' judged tags: one set per colour, one case and one chip.
        internal static int Judged(Document doc, IList<ObjectId> tagIds, LightCase c)
        {
            // Touching uses the Red slot and every other case the Amber slot, so a new call
            // replaces only the set of its own colour.
            var set = c == LightCase.Touching ? Set.Red : Set.Amber;
            Clear(set);
            // Clear has already repainted when a set existed; the extra Repaint covers an empty
            // call.
            if (doc == null || tagIds == null || tagIds.Count == 0) { Repaint(); return 0; }
            var s = NewSet(set, c, doc, false);
            // The chip is worded from the render-time count, with c captured so the wording
            // matches this set's case.
            s.ManyChipOf = n => Core.LightLook.JudgedChip(c, n);
            var lit = Add(s, tagIds, c);
            if (s.Marks.Count == 0) { Release(s); return 0; }
            _sets[(int)set] = s;
            Render(s, true);
            Watch();
            return lit;
        }

        // esc clears the sets whose case says so.
        internal static bool EscUp
        {
            // True when any live set's case is one that esc clears; Watch uses this to ask
            // CalloutPlacer to watch for esc.
            get
            {
                foreach (var s in _sets)
                    if (s != null && Core.LightLook.EscClears(s.Case)) return true;
                return false;
            }
        }

        /// <summary>
        /// Walks every slot by index; clearing a slot while looping is safe because each index is
        /// read once.
        /// </summary>
        internal static void ClearEsc()
        {
            for (var i = 0; i < SetCount; i++)
            {
                var s = _sets[i];
                if (s == null || !Core.LightLook.EscClears(s.Case)) continue;
                // A Changed set goes through ClearChanged so its CommandWillStart handler is
                // unhooked as well.
                if (s.Kind == Set.Changed) ClearChanged(); else Clear(s.Kind);
            }
        }

        /// <summary>
        /// Replaces the Flagged set with marks for ids in the given case and chip; empty or
        /// unmarkable input leaves the slot empty.
        /// </summary>
        internal static int Flag(Document doc, IList<ObjectId> ids, LightCase c, string chip)
        {
            Clear(Set.Flagged);
            if (doc == null || ids == null || ids.Count == 0) return 0;
            var set = NewSet(Set.Flagged, c, doc, false);
            var lit = Add(set, ids, c);
            set.Chip = chip;
            if (set.Marks.Count == 0) { Release(set); return 0; }
            _sets[(int)Set.Flagged] = set;
            Render(set, true);
            Watch();
            return lit;
        }

        // Since You Looked: what came, what went and what moved, in one set.
        internal static int SinceYouLooked(Document doc, IList<ObjectId> came, IList<Spot> went,
            IList<KeyValuePair<ObjectId, Point3d>> moved)
        {
            // Builds one set from three lists: objects that came are lit and worded "Came", places
            // of removed objects become dashed spots, and moved objects are lit with a dashed ring
            // at the old place and a dashed line to where they stand now.
            Clear(Set.Since);
            if (doc == null) return 0;
            var set = NewSet(Set.Since, LightCase.SinceYouLooked, doc, false);
            // a, b and mv count came, went and moved items; their sum is returned.
            int a = 0, b = 0, mv = 0;
            try
            {
                if (came != null)
                {
                    a = Add(set, came, LightCase.SinceYouLooked);
                    // At this point the set holds only the came marks, so every one of them gets
                    // the "Came" word.
                    foreach (var m in set.Marks) m.Word = Core.LightLook.SinceWord("Came", null);
                }
                if (went != null)
                    foreach (var s in went) if (s != null) { s.Dashed = true; set.Places.Add(s); b++; }
                if (moved != null)
                {
                    var ids = moved.Select(kv => kv.Key).ToList();
                    // Add skips ids already lit, so an object that both came and moved keeps
                    // "Came" and is not counted in mv; the Word == null test below then skips it.
                    mv = Add(set, ids, LightCase.SinceYouLooked);
                    foreach (var kv in moved)
                        if (set.ById.TryGetValue(kv.Key, out var mk) && mk.Word == null)
                        {
                            mk.Word = Core.LightLook.SinceWord("Moved", null);
                            // The old place gets a dashed ring of 17.5% of the mark's size plus a
                            // dashed line to the mark's centre. Example: Size 20 gives R 3.5.
                            set.Places.Add(new Spot { At = kv.Value, R = Math.Max(mk.Size * 0.175, 0), Dashed = true, HasTo = true, To = mk.Centre });
                        }
                }
            }
            catch (Exception ex) { Core.Fault.Note("Lights.SinceYouLooked", ex); }
            // The chip is worded from all three counts even when the set is about to be released
            // as empty.
            set.ManyChip = Core.LightLook.SinceChip(a, b, mv);
            if (set.Marks.Count == 0 && set.Places.Count == 0) { Release(set); return 0; }
            _sets[(int)Set.Since] = set;
            Render(set, true);
            Watch();
            return a + b + mv;
        }

        /// <summary>
        /// Creates an unstored set with its case colour index and veil rule; AlwaysVeil is true
        /// when the caller asks or when the case is always veiled.
        /// </summary>
        private static LightSet NewSet(Set kind, LightCase c, Document doc, bool veil)
        {
            var s = new LightSet
            {
                Kind = kind,
                Case = c,
                Doc = doc,
                AlwaysVeil = veil || Core.LightLook.AlwaysVeiled(c),
                Aci = Core.LightLook.AciOf(c)
            };
            // With no seam wired the provenance is left empty.
            var origin = Core.TestSeam.LightOrigin;
            // A throwing origin delegate leaves Origin null instead of failing the set.
            if (origin != null)
                try { s.Origin = origin(); }
                catch { s.Origin = null; }
            return s;
        }

        /// <summary>
        /// Stores and draws a set that has marks, a self or beds; otherwise releases it, and the
        /// slot keeps whatever Clear left there.
        /// </summary>
        private static void Put(LightSet s)
        {
            if (s.Marks.Count == 0 && s.Self == null && s.Beds.Count == 0) { Release(s); return; }
            _sets[(int)s.Kind] = s;
            Render(s, true);
            Watch();
        }

        /// <summary>
        /// Returns null for a null or erased id, for an object that is not an Entity, or when
        /// opening throws, so callers need only a null check.
        /// </summary>
        private static Entity Open(Transaction tr, ObjectId id)
        {
            try { return id.IsNull || id.IsErased ? null : tr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch { return null; }
        }

        /// <summary>
        /// Opens and marks each new id in one read transaction, then groups whole beds; returns how
        /// many marks this call added.
        /// </summary>
        private static int Add(LightSet s, IEnumerable<ObjectId> ids, LightCase c)
        {
            var lit = 0;
            try
            {
                using (Core.UndoGroup.ReadLock(s.Doc))
                using (var tr = s.Doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var id in ids)
                    {
                        // ids already present are skipped before opening, which keeps ById and
                        // Marks one-to-one.
                        if (id.IsNull || s.ById.ContainsKey(id)) continue;
                        var e = Open(tr, id);
                        if (e == null) continue;
                        var m = MarkOf(tr, e, c, false);
                        if (m == null) continue;
                        s.Marks.Add(m);
                        s.ById[id] = m;
                        lit++;
                    }
                    // Bed grouping runs after every Add call over the set's marks so far, in the
                    // case's colour.
                    WholeBeds(s, tr, Core.LightLook.ColourOf(c));
                }
            }
            catch (Exception ex) { Core.Fault.Note("Lights.Add", ex); }
            return lit;
        }

        /// <summary>
        /// Chooses the mark shape by entity type, in this order: hatch as rim, MLeader as ring with
        /// optional leaders, block reference as ring, any other curve as casing, and anything else
        /// as brackets around its extents.
        /// </summary>
        private static Mark MarkOf(Transaction tr, Entity e, LightCase c, bool self)
        {
            var rgb = Core.LightLook.ColourOf(c);
            Mark m = null;
            try
            {
                var h = e as Hatch;
                var br = e as BlockReference;
                var ml = e as MLeader;
                var curve = e as Curve;
                if (h != null) m = RimMark(h, rgb);
                else if (ml != null) m = TagMark(ml, rgb, !self && Core.ShowLaw.TagWhole(c));
                else if (br != null) m = RingMark(br, tr, rgb);
                else if (curve != null) m = CurveMark(curve, rgb);
                else
                {
                    Extents3d ext;
                    // An entity with no readable extents gives no mark.
                    if (!Core.SafeExtents.TryGet(e, out ext)) return null;
                    m = BoxMark(Corners(ext), rgb, ext.MinPoint.Z);
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Lights.MarkOf", ex);
                return null;
            }
            if (m == null) return null;
            // Id, self flag and handle are stamped here for every shape, so each builder only
            // works out geometry.
            m.Id = e.ObjectId;
            m.Self = self;
            // A handle that cannot be read leaves null, which Casing reports as "?".
            try { m.Handle = e.ObjectId.Handle.ToString(); } catch { m.Handle = null; }
            return m;
        }

        // A tree or plant rings its whole body: the footprint circumscribes the block's geometry.
        private static Mark RingMark(BlockReference br, Transaction tr, byte[] rgb)
        {
            // Rings a block: centre at the middle of its outline's bounding box, radius to the
            // farthest outline point. Example: a 4 by 4 square from (0,0) gives centre (2,2) and
            // radius √8 ≈ 2.83.
            var pts = BlockBox(br, tr);
            if (pts == null || pts.Count == 0) return null;
            var x0 = pts.Min(p => p.X); var x1 = pts.Max(p => p.X);
            var y0 = pts.Min(p => p.Y); var y1 = pts.Max(p => p.Y);
            var cx = (x0 + x1) / 2; var cy = (y0 + y1) / 2;
            double r = 0;
            foreach (var p in pts) r = Math.Max(r, Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)));
            // A zero radius, as for a single-point outline, gives no mark.
            if (r <= 0) return null;
            var z = br.Position.Z;
            return new Mark
            {
                Form = Form.Ring,
                Rgb = rgb,
                Cx = cx, Cy = cy, R = r, Z = z,
                Size = 2 * r,
                Centre = new Point3d(cx, cy, z),
                Box = pts
            };
        }

        // A block's own outline when it has one, else its extents.
        private static List<Point3d> BlockBox(BlockReference br, Transaction tr)
        {
            // Prefers the block's world hull from BlockOutline; any failure or a hull under three
            // points falls back to the four extents corners.
            Point2d[] hull = null;
            try { hull = Annotation.BlockOutline.WorldHull(br, tr); }
            catch { hull = null; }
            // Hull points take the insertion point's Z so rings sit at the block's elevation.
            var z = br.Position.Z;
            if (hull != null && hull.Length >= 3)
                return hull.Select(p => new Point3d(p.X, p.Y, z)).ToList();
            Extents3d x;
            if (!Core.SafeExtents.TryGet(br, out x)) return null;
            return Corners(x);
        }

        /// <summary>
        /// The four corners of an extents box, anticlockwise from the minimum, all at the minimum
        /// Z.
        /// </summary>
        private static List<Point3d> Corners(Extents3d x)
        {
            var z = x.MinPoint.Z;
            return new List<Point3d>
            {
                new Point3d(x.MinPoint.X, x.MinPoint.Y, z),
                new Point3d(x.MaxPoint.X, x.MinPoint.Y, z),
                new Point3d(x.MaxPoint.X, x.MaxPoint.Y, z),
                new Point3d(x.MinPoint.X, x.MaxPoint.Y, z)
            };
        }

        /// <summary>
        /// Brackets hug the given points; Size is the larger side of their bounding box.
        /// </summary>
        private static Mark BoxMark(List<Point3d> pts, byte[] rgb, double z)
        {
            if (pts == null || pts.Count == 0) return null;
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X);
            double y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            return new Mark
            {
                Form = Form.Brackets,
                Rgb = rgb,
                Box = pts,
                Z = z,
                Size = Math.Max(x1 - x0, y1 - y0),
                Centre = new Point3d((x0 + x1) / 2, (y0 + y1) / 2, z)
            };
        }

        // A hatch lights exactly its rim, boundary by boundary, holes as holes.
        private static Mark RimMark(Hatch h, byte[] rgb)
        {
            // Loops come from LooseHatchSource.Build; when it throws or yields no loop of three or
            // more points there is no mark.
            HatchRegion r = null;
            try { r = LooseHatchSource.Build(h); }
            catch { r = null; }
            if (r == null || r.Loops.Count == 0) return null;
            var loops = r.Loops.Where(l => l != null && l.Length >= 3).ToList();
            if (loops.Count == 0) return null;
            double z = 0;
            // An unreadable elevation falls back to 0.
            try { z = h.Elevation; } catch { z = 0; }
            var m = new Mark { Form = Form.Rim, Rgb = rgb, Loops = loops, Z = z };
            double x0, y0, x1, y1;
            Bounds(loops, out x0, out y0, out x1, out y1);
            m.Size = Math.Max(x1 - x0, y1 - y0);
            m.Centre = new Point3d((x0 + x1) / 2, (y0 + y1) / 2, z);
            // A rim's Box holds only two diagonal corners, which is enough for bounds, fitting and
            // chip placement.
            m.Box = new List<Point3d>
            {
                new Point3d(x0, y0, z),
                new Point3d(x1, y1, z)
            };
            return m;
        }

        /// <summary>
        /// Axis-aligned bounds over every point of every loop; with no points the outputs stay at
        /// MaxValue and MinValue.
        /// </summary>
        private static void Bounds(IEnumerable<Point2d[]> loops, out double x0, out double y0,
            out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (var l in loops)
                foreach (var p in l)
                {
                    if (p.X < x0) x0 = p.X; if (p.X > x1) x1 = p.X;
                    if (p.Y < y0) y0 = p.Y; if (p.Y > y1) y1 = p.Y;
                }
        }

        // A lone edge lights itself as a casing.
        private static Mark CurveMark(Curve c, byte[] rgb)
        {
            // Builds a casing mark from the curve's outline points, keeping a clone of the curve
            // for true offsets at render time.
            double[] bulges;
            bool closed;
            var pts = CurvePoints(c, out bulges, out closed);
            // Fewer than two points, as for a zero-length curve, gives no mark.
            if (pts == null || pts.Length < 2) return null;
            double z = 0; try { z = c.StartPoint.Z; } catch { z = 0; }
            var m = new Mark { Form = Form.Casing, Rgb = rgb, Pts = pts, Bulges = bulges, Closed = closed, Z = z };
            // The clone belongs to the mark and is disposed by Release(Mark) when the set or mark
            // goes.
            try { m.Path = c.Clone() as Curve; } catch { m.Path = null; }
            double x0, y0, x1, y1;
            Bounds(new[] { pts }, out x0, out y0, out x1, out y1);
            m.Size = Math.Max(x1 - x0, y1 - y0);
            // The centre is the point halfway along the curve's length; any failure falls back to
            // the middle of its bounding box.
            try { var mid = Math.Abs(c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam)) / 2; m.Centre = c.GetPointAtDist(mid); }
            catch { m.Centre = new Point3d((x0 + x1) / 2, (y0 + y1) / 2, z); }
            m.Box = new List<Point3d> { new Point3d(x0, y0, z), new Point3d(x1, y1, z) };
            return m;
        }

        // A polyline as it stands, a line by its ends, any other curve sampled along its length.
        private static Point2d[] CurvePoints(Curve c, out double[] bulges, out bool closed)
        {
            // Returns polyline vertices with their bulges, a line's two ends, or 65 evenly spaced
            // samples along any other curve, and reports whether it is closed.
            bulges = null;
            closed = false;
            var pl = c as Polyline;
            if (pl != null)
            {
                var pts = new Point2d[pl.NumberOfVertices];
                bulges = new double[pl.NumberOfVertices];
                for (var i = 0; i < pts.Length; i++)
                {
                    pts[i] = pl.GetPoint2dAt(i);
                    bulges[i] = pl.GetBulgeAt(i);
                }
                closed = pl.Closed;
                return pts;
            }
            var ln = c as Line;
            if (ln != null)
                return new[] { new Point2d(ln.StartPoint.X, ln.StartPoint.Y), new Point2d(ln.EndPoint.X, ln.EndPoint.Y) };
            double len = 0;
            try { len = Math.Abs(c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam)); }
            catch { len = 0; }
            // The negated test also rejects NaN, so an unmeasurable curve gives null.
            if (!(len > 0)) return null;
            const int steps = 64;
            var samples = new Point2d[steps + 1];
            for (var i = 0; i <= steps; i++)
            {
                // Math.Min stops rounding from asking for a distance past the curve's end at the
                // last step.
                var p = c.GetPointAtDist(Math.Min(len, len * i / steps));
                samples[i] = new Point2d(p.X, p.Y);
            }
            // Bulges stay null for sampled curves, so Line draws them as straight segments.
            try { closed = c.Closed; } catch { closed = false; }
            return samples;
        }

        // A note lights its bubble and, when whole, its leader lines up to the bubble's ring.
        private static Mark TagMark(MLeader ml, byte[] rgb, bool whole)
        {
            // Builds the bubble ring, then, when whole, adds each leader line as a leg that ends
            // on the ring's edge.
            var m = TagMark(ml, rgb);
            if (m == null || !whole) return m;
            try
            {
                var legs = new List<Point2d[]>();
                // Each leader line on its own.
                foreach (var li in ml.GetLeaderIndexes())
                    foreach (var ln in ml.GetLeaderLineIndexes(li))
                    {
                        // A leader line with no vertices is skipped.
                        var count = ml.VerticesCount(ln);
                        if (count < 1) continue;
                        var end = new List<Point2d>();
                        for (var i = 0; i < count; i++) { var p = ml.GetVertex(ln, i); end.Add(new Point2d(p.X, p.Y)); }
                        // The leg runs on to the ring's edge.
                        var anchor = end[end.Count - 1];
                        var centre = new Point2d(m.Cx, m.Cy);
                        var dist = anchor.GetDistanceTo(centre);
                        // A leg that stops outside the ring is lengthened along the line to the
                        // centre until it meets the ring. Example: anchor (10,0), centre (0,0), R
                        // 3 adds the point (3,0).
                        if (dist > m.R)
                            end.Add(anchor + ((centre - anchor) * 1.0).GetNormal() * (dist - m.R));
                        // A leg is kept only with at least two points.
                        if (end.Count >= 2) legs.Add(end.ToArray());
                    }
                if (legs.Count > 0)
                {
                    m.Legs = legs;
                    foreach (var l in legs)
                        foreach (var p in l)
                            m.Box.Add(new Point3d(p.X, p.Y, m.Z));
                }
            }
            catch { }
            return m;
        }

        private static Mark TagMark(MLeader ml, byte[] rgb)
        {
            // The bubble reads as a ring: the block's reach from its insertion, scaled.
            var o = Point3d.Origin;
            double r = 0;
            try
            {
                // Only block content with a block id gives a measured bubble; other notes fall
                // back to their extents.
                if (ml.ContentType == ContentType.BlockContent && !ml.BlockContentId.IsNull)
                {
                    o = ml.BlockPosition;
                    double sx = 1.0;
                    try { sx = Math.Abs(ml.BlockScale.X); }
                    catch { sx = 1.0; }
                    // A zero or near-zero scale is treated as 1 so the radius is not lost.
                    if (sx <= 1e-9) sx = 1.0;
                    // The reach is measured in block units from the block's origin, then scaled by
                    // the absolute X scale.
                    r = BubbleReach(ml.BlockContentId, ml.Database) * sx;
                }
            }
            catch { r = 0; }
            if (!(r > 0))
            {
                // No measurable bubble: a ring the size of the note itself.
                Extents3d x;
                if (!Core.SafeExtents.TryGet(ml, out x)) return null;
                // Fallback ring: centred on the extents with radius half their XY diagonal.
                // Example: a 6 by 8 box gives radius 5.
                o = new Point3d((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2, x.MinPoint.Z);
                r = Math.Sqrt((x.MaxPoint.X - x.MinPoint.X) * (x.MaxPoint.X - x.MinPoint.X)
                            + (x.MaxPoint.Y - x.MinPoint.Y) * (x.MaxPoint.Y - x.MinPoint.Y)) / 2;
                if (!(r > 0)) return null;
            }
            return new Mark
            {
                Form = Form.Ring,
                Rgb = rgb,
                Cx = o.X, Cy = o.Y, R = r, Z = o.Z,
                Size = 2 * r,
                Centre = o,
                Box = new List<Point3d>
                {
                    new Point3d(o.X - r, o.Y - r, o.Z),
                    new Point3d(o.X + r, o.Y + r, o.Z)
                }
            };
        }

        /// <summary>
        /// Bubble reach per block table record id, shared across drawings and guarded by locking
        /// the dictionary itself.
        /// </summary>
        private static readonly Dictionary<ObjectId, double> _bubbleReach = new Dictionary<ObjectId, double>();

        private static double BubbleReach(ObjectId btrId, Database db)
        {
            double cached;
            // The lock is held only for the lookup; measuring happens outside it, so two threads
            // may measure the same block and the last write stands.
            lock (_bubbleReach) { if (_bubbleReach.TryGetValue(btrId, out cached)) return cached; }
            double outer = 0;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr != null)
                        foreach (ObjectId id in btr)
                        {
                            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // Attribute definitions and text are left out, so the reach follows
                            // the block's drawn shape only.
                            if (e == null || e is AttributeDefinition || e is DBText || e is MText) continue;
                            outer = Math.Max(outer, ReachOf(e));
                        }
                }
            }
            catch { outer = 0; }
            lock (_bubbleReach) { _bubbleReach[btrId] = outer; }
            return outer;
        }

        /// <summary>
        /// Distance from the block origin to the farthest reach of one entity. Example: a circle at
        /// (3,4) with radius 1 reaches 5 + 1 = 6. Polylines use vertices only; other entities use
        /// the farthest extents corner.
        /// </summary>
        private static double ReachOf(Entity e)
        {
            Func<double, double, double> len = (x, y) => Math.Sqrt(x * x + y * y);
            var c = e as Circle;
            if (c != null) return len(c.Center.X, c.Center.Y) + c.Radius;
            var pl = e as Polyline;
            if (pl != null)
            {
                double m = 0;
                for (var i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint2dAt(i);
                    m = Math.Max(m, len(p.X, p.Y));
                }
                return m;
            }
            var ln = e as Line;
            if (ln != null) return Math.Max(len(ln.StartPoint.X, ln.StartPoint.Y), len(ln.EndPoint.X, ln.EndPoint.Y));
            Extents3d x;
            if (!Core.SafeExtents.TryGet(e, out x)) return 0;
            return Math.Max(Math.Max(len(x.MinPoint.X, x.MinPoint.Y), len(x.MaxPoint.X, x.MaxPoint.Y)),
                            Math.Max(len(x.MinPoint.X, x.MaxPoint.Y), len(x.MaxPoint.X, x.MinPoint.Y)));
        }

        // Beds whose plants are all in the set light as one bed.
        // _fills caches the drawing's fills for ten seconds.
        private static List<FillRecord> _fills;
        /// <summary>
        /// When the fill cache was last filled.
        /// </summary>
        private static DateTime _fillsAt = DateTime.MinValue;
        /// <summary>
        /// The drawing the cached fills came from, compared through SameDrawing.SameWrapper.
        /// </summary>
        private static Database _fillsDb;
        /// <summary>
        /// For every fill, counts its live plants and the ones lit here as uncovered rings; when
        /// WholeBed accepts the counts, the fill's outline becomes a bed mark and those plant marks
        /// are marked covered.
        /// </summary>
        private static void WholeBeds(LightSet s, Transaction tr, byte[] rgb)
        {
            // Fewer than four marks never form a bed.
            if (s.Marks.Count < 4) return;
            List<FillRecord> fills;
            try
            {
                // The fill cache follows the drawing, not the last drawing asked.
                var db = s.Doc.Database;
                // The cache is refilled when empty, when the drawing differs, or when older than
                // ten seconds.
                if (_fills == null || !Core.SameDrawing.SameWrapper(_fillsDb, db) || (DateTime.Now - _fillsAt).TotalSeconds > 10)
                {
                    _fills = FillRecord.All(db, tr);
                    _fillsDb = db;
                    _fillsAt = DateTime.Now;
                }
                fills = _fills;
            }
            catch { return; }
            foreach (var f in fills)
            {
                if (f == null || f.Outers.Count == 0) continue;
                var members = new List<Mark>();
                var total = 0;
                foreach (var pid in f.Plants)
                {
                    bool u;
                    try { u = !pid.IsNull && !pid.IsErased; }
                    catch { u = false; }   // a plant erased between saving and here counts as one not there
                    if (!u) continue;
                    // total counts live plants in the fill; members holds those lit here as rings
                    // not yet covered.
                    total++;
                    Mark m;
                    // A plant already covered by an earlier fill is not counted a second time.
                    if (s.ById.TryGetValue(pid, out m) && m.Form == Form.Ring && !m.Covered) members.Add(m);
                }
                if (!Core.LightLook.WholeBed(total, members.Count)) continue;
                var b = new BedMark { Rgb = rgb };
                foreach (var l in f.Outers)
                {
                    var arr = l.Select(p => new Point2d(p.X, p.Y)).ToArray();
                    if (arr.Length >= 3) b.Loops.Add(arr);
                }
                foreach (var l in f.Islands)
                {
                    var arr = l.Select(p => new Point2d(p.X, p.Y)).ToArray();
                    if (arr.Length >= 3) b.Loops.Add(arr);
                }
                // A fill whose outlines all have fewer than three points does not become a bed,
                // and its plants stay uncovered.
                if (b.Loops.Count == 0) continue;
                Measure(b);
                // Covered marks are skipped in Render's mark pass and drawn as the bed instead, or
                // as pins when the bed is too small.
                foreach (var m in members) m.Covered = true;
                b.Members.AddRange(members);
                s.Beds.Add(b);
            }
        }

        /// <summary>
        /// Sets a bed's size and centre from its loops and path outlines; with neither, the centre
        /// is ChipAt and Size stays 0.
        /// </summary>
        private static void Measure(BedMark b)
        {
            var all = new List<Point2d[]>(b.Loops);
            foreach (var m in b.Paths)
                if (m.Pts != null) all.Add(m.Pts);
            if (all.Count == 0) { b.Centre = b.ChipAt; return; }
            double x0, y0, x1, y1;
            Bounds(all, out x0, out y0, out x1, out y1);
            b.Size = Math.Max(x1 - x0, y1 - y0);
            // The centre is put at Z 0 whatever the loops' elevation.
            b.Centre = new Point3d((x0 + x1) / 2, (y0 + y1) / 2, 0);
        }

        /// <summary>
        /// Removes the given ids' marks from a set, rebuilds its beds without them, and clears the
        /// set when nothing is left.
        /// </summary>
        private static void Drop(Set kind, IEnumerable<ObjectId> ids)
        {
            var s = _sets[(int)kind];
            if (s == null || ids == null) return;
            var toGo = new List<CalloutPlacer.Flag>();
            var any = false;
            foreach (var id in ids)
            {
                // Ids not in the set are ignored; when none match, nothing is redrawn.
                if (!s.ById.TryGetValue(id, out var m)) continue;
                s.ById.Remove(id);
                s.Marks.Remove(m);
                Release(m, s.Doc, toGo);
                any = true;
            }
            if (!any) return;
            if (s.Beds.Count > 0)   // beds are worked out again without the dropped marks
            {
                // Beds are dropped and every mark uncovered so WholeBeds can decide again from the
                // remaining marks.
                s.Beds.Clear();
                foreach (var m in s.Marks) m.Covered = false;
                try
                {
                    using (Core.UndoGroup.ReadLock(s.Doc))
                    using (var tr = s.Doc.Database.TransactionManager.StartOpenCloseTransaction())
                        WholeBeds(s, tr, Core.LightLook.ColourOf(s.Case));
                }
                catch { }
            }
            // The flags passed to Release(Mark) are retired here.
            Retire(toGo);
            // An emptied set is cleared through Clear, which also repaints and lets Watch stop.
            if (s.Marks.Count == 0 && s.Self == null && s.Beds.Count == 0) Clear(kind);
            else Render(s, true);
        }

        private static void Clear(Set kind)
        {
            // The slot is emptied before Release, so anything reading _sets during the release no
            // longer sees this set.
            var s = _sets[(int)kind];
            if (s == null) return;
            _sets[(int)kind] = null;
            Release(s);
            Repaint();
            // Watch stops the timer and unhooks views when this was the last set and nothing is
            // owed.
            Watch();
        }

        // The drawn lights go through exactly one path, whether the set passes or the drawing does.
        private static void Release(LightSet s)
        {
            // Gathers every drawn flag, disposes the cloned paths of marks, the self and bed
            // paths, empties the set's lists and retires the flags in one step.
            var toGo = new List<CalloutPlacer.Flag>(s.Drawn);
            s.Drawn.Clear();
            foreach (var m in s.Marks) Release(m, s.Doc, toGo);
            if (s.Self != null) Release(s.Self, s.Doc, toGo);
            foreach (var b in s.Beds) foreach (var m in b.Paths) Release(m, s.Doc, toGo);
            s.Marks.Clear();
            s.ById.Clear();
            s.Beds.Clear();
            s.Self = null;
            Retire(toGo);
        }

        // A mark gives back its cloned path.
        private static void Release(Mark m, Document doc, List<CalloutPlacer.Flag> gone)
        {
            // Disposes the mark's cloned curve once and nulls it, so a second release does
            // nothing.
            if (m == null) return;
            if (m.Path != null) { try { m.Path.Dispose(); } catch { } m.Path = null; }
        }

        /// <summary>
        /// Drawn flags still to be handed over, kept per document until that drawing is active.
        /// </summary>
        private static readonly LandscapeSuite.Core.OwedMarks<Document, CalloutPlacer.Flag> _owed
            = new LandscapeSuite.Core.OwedMarks<Document, CalloutPlacer.Flag>();
        /// <summary>
        /// Cached model background colour, refreshed at most every thirty seconds by Background.
        /// </summary>
        private static byte[] _bg;
        private static DateTime _bgAt = DateTime.MinValue;

        /// <summary>
        /// Sweeps retired flags through CalloutPlacer; what remains is adopted at once when it has
        /// no document, or held per document in _owed.
        /// </summary>
        private static void Retire(List<CalloutPlacer.Flag> gone)
        {
            if (gone == null || gone.Count == 0) return;
            CalloutPlacer.SweepList(gone);
            // When the sweep handles every flag the list is empty and nothing is owed.
            if (gone.Count == 0) return;
            // Flags with no drawing are handed over at once; the rest wait for their drawing.
            var answered = new List<CalloutPlacer.Flag>();
            foreach (var f in gone)
                if (f.Doc == null) answered.Add(f);
                else _owed.Add(f.Doc, f);
            // The caller's list is emptied, so the same flags cannot be retired twice.
            gone.Clear();
            if (answered.Count > 0) CalloutPlacer.Adopt(answered);
            // Watch keeps the timer running while anything is owed.
            Watch();
        }

        private static bool OwedHere()
        {
            if (_owed.Count == 0) return false;
            try
            {
                var open = new HashSet<Document>();
                // The open documents are gathered once so each owed document is checked against
                // the same set.
                foreach (Document open0 in Application.DocumentManager) open.Add(open0);
                foreach (var d in _owed.Docs())
                    if (!open.Contains(d)) _owed.Forget(d);   // a closed drawing took its objects with it
                return _owed.AnyFor(Application.DocumentManager.MdiActiveDocument);
            }
            catch { return false; }
        }

        private static void PayOwed()
        {
            if (_owed.Count == 0) return;
            Document doc = null;
            try { doc = Application.DocumentManager.MdiActiveDocument; }
            catch { doc = null; }
            var gone = _owed.TakeFor(doc);
            if (gone.Count == 0) return;
            CalloutPlacer.SweepList(gone);
            // What the sweep left stays owed for its own turn.
            foreach (var f in gone) _owed.Add(doc, f);
            Repaint();
        }

        // A light chosen out of view is brought to the eyes.
        private static void FitIfNeeded(LightSet s)
        {
            // Works only on the active drawing with a model frame; paper space gives no frame and
            // no fit.
            if (s == null || !IsActive(s.Doc)) return;
            var fr = FrameNow(s.Doc);
            if (fr == null) return;
            var boxes = new List<double[]>();
            var pts = new List<Point3d>();
            // grow turns a group of points into one screen box and records the points for fitting;
            // an empty group adds no box.
            Action<IEnumerable<Point3d>> grow = ps =>
            {
                var x0 = double.MaxValue; var y0 = double.MaxValue;
                var x1 = double.MinValue; var y1 = double.MinValue;
                foreach (var p in ps)
                {
                    double sx, sy;
                    Core.ShowLaw.ToDisplay(p.X, p.Y, fr.O.X, fr.O.Y, fr.R.X, fr.R.Y, fr.U.X, fr.U.Y, out sx, out sy);
                    if (sx < x0) x0 = sx; if (sx > x1) x1 = sx;
                    if (sy < y0) y0 = sy; if (sy > y1) y1 = sy;
                    pts.Add(p);
                }
                // x0 <= x1 holds only when at least one point was seen.
                if (x0 <= x1) boxes.Add(new[] { x0, y0, x1, y1 });
            };
            foreach (var m in s.Marks) grow(PointsOf(m));
            foreach (var b in s.Beds)
                grow(b.Loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, 0)));
            foreach (var p in s.Places) grow(new[] { p.At });
            // ShowLaw.Decide gets the boxes in pixels and the screen size in model units; when it
            // returns no move, or there are no points, the view stays.
            var law = Core.ShowLaw.Decide(boxes, fr.Wpx * fr.Px, fr.Hpx * fr.Px, fr.Px, 0);
            if (!law.Move || pts.Count == 0) return;
            var doc = s.Doc;
            // The fit runs through ActCommands.RunView against all the collected model points.
            Core.ActCommands.RunView(doc, () => CalloutPlacer.FitViewTo(doc, pts));
        }

        private static IEnumerable<Point3d> PointsOf(Mark m)
        {
            if (m.Form == Form.Ring)
            {
                yield return new Point3d(m.Cx - m.R, m.Cy - m.R, m.Z);
                yield return new Point3d(m.Cx + m.R, m.Cy + m.R, m.Z);
                yield return new Point3d(m.Cx - m.R, m.Cy + m.R, m.Z);
                yield return new Point3d(m.Cx + m.R, m.Cy - m.R, m.Z);
                if (m.Legs != null)
                    foreach (var l in m.Legs)
                        foreach (var p in l) yield return new Point3d(p.X, p.Y, m.Z);
            }
            else if (m.Loops != null) foreach (var l in m.Loops) foreach (var p in l) yield return new Point3d(p.X, p.Y, m.Z);
            else if (m.Pts != null) foreach (var p in m.Pts) yield return new Point3d(p.X, p.Y, m.Z);
            else if (m.Box != null) foreach (var p in m.Box) yield return p;
        }

        private static void Repaint()
        {
            try { Application.UpdateScreen(); }
            catch { }
        }

        // ------------------------------------------------------ screen glue

        private static Frame FrameNow(Document doc)
        {
            // Model frame of the current view, or null when paper space itself is active or
            // anything fails.
            try
            {
                // Paper space itself has no model frame.
                if (!doc.Database.TileMode && Convert.ToInt32(Application.GetSystemVariable("CVPORT")) == 1) return null;
                return FrameOfView(doc);
            }
            catch { return null; }
        }

        private static Frame FrameOfView(Document doc)
        {
            try
            {
                var screen = (Point2d)Application.GetSystemVariable("SCREENSIZE");
                // SCREENSIZE is the viewport size in pixels; a zero height would make units per
                // pixel meaningless.
                if (!(screen.Y > 0)) return null;
                using (var view = doc.Editor.GetCurrentView())
                {
                    // The usual display-to-world transform: plane to world along the view
                    // direction, moved to the target, then twisted back about it.
                    var toWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                        * Matrix3d.Displacement(view.Target - Point3d.Origin)
                        * Matrix3d.PlaneToWorld(view.ViewDirection);
                    // CenterPoint is in display coordinates, so it is carried into world
                    // coordinates before being used as the frame origin.
                    var centre = new Point3d(view.CenterPoint.X, view.CenterPoint.Y, 0).TransformBy(toWorld);
                    var right = new Vector3d(1, 0, 0).TransformBy(toWorld);
                    // Right and up are flattened onto XY; a view looking along the plan makes one
                    // of them vanish, and the check below returns null.
                    right = new Vector3d(right.X, right.Y, 0);
                    var up = new Vector3d(0, 1, 0).TransformBy(toWorld);
                    up = new Vector3d(up.X, up.Y, 0);
                    if (right.Length < 1e-9 || up.Length < 1e-9) return null;
                    // UnitsPerPixel takes the view height in model units and the screen height in
                    // pixels.
                    var px = Core.LightLook.UnitsPerPixel(view.Height, screen.Y);
                    if (!(px > 0)) return null;
                    return new Frame
                    {
                        O = new Point3d(centre.X, centre.Y, 0),
                        R = right.GetNormal(),
                        U = up.GetNormal(),
                        Px = px,
                        Wpx = screen.X,
                        Hpx = screen.Y
                    };
                }
            }
            catch { return null; }
        }

        private static string ViewKey(Document doc)
        {
            try
            {
                // The key uses the document's hash code and system variables read from the active
                // drawing, so it reflects the view on screen now.
                return (doc == null ? "" : doc.GetHashCode().ToString())
                    + "|" + Application.GetSystemVariable("VIEWCTR")?.ToString()
                    + "|" + Application.GetSystemVariable("VIEWSIZE")?.ToString()
                    + "|" + Application.GetSystemVariable("VIEWTWIST")?.ToString()
                    + "|" + Application.GetSystemVariable("SCREENSIZE")?.ToString()
                    + "|" + Application.GetSystemVariable("CVPORT")?.ToString()
                    + "|" + Application.GetSystemVariable("CTAB")?.ToString();
            }
            catch { return null; }
        }

        private static bool IsActive(Document d)
        {
            try { return d != null && ReferenceEquals(Application.DocumentManager.MdiActiveDocument, d); }
            catch { return false; }
        }

        private static void Render(LightSet s, bool repaint)
        {
            if (s == null || !IsActive(s.Doc)) return;
            if (s.Kind == Set.Prints) { RenderPrints(s, repaint); return; }
            if (s.Kind == Set.Stale || s.Kind == Set.Column) { RenderStale(s, repaint); return; }
            if (s.Kind == Set.Comments) { RenderComments(s, repaint); return; }
            // Stamps the view this render is for, so Owed can tell when the screen has moved on.
            s.At = ViewKey(s.Doc);
            var toGo = new List<CalloutPlacer.Flag>(s.Drawn);
            s.Drawn.Clear();
            // The previous drawing of this set is retired before anything new is added, so a
            // redraw never doubles the lights.
            Retire(toGo);
            TransientManager tm;
            try { tm = TransientManager.CurrentTransientManager; }
            catch { return; }
            var ints = new IntegerCollection();
            var f = FrameNow(s.Doc);
            if (f == null)
            {
                if (repaint) Repaint();
                return;
            }
            try
            {
                // count is marks plus places with a ring radius that are not a moved object's old
                // place. Example: 3 marks and 2 such places give 5.
                var count = s.Marks.Count + s.Places.Count(p => p.R > 0 && !p.HasTo);
                // small is true when any mark, such place or bed with loops is too small at this
                // zoom by LightLook.TooSmall.
                var small = s.Marks.Any(m => Core.LightLook.TooSmall(m.Size, f.Px))
                    || s.Places.Any(p => p.R > 0 && !p.HasTo && Core.LightLook.TooSmall(2 * p.R, f.Px))
                    || s.Beds.Any(b => b.Size > 0 && Core.LightLook.TooSmall(b.Size, f.Px) && !IsPathOnly(b));
                var never = Core.LightLook.NeverVeiled(s.Case);
                // A case that is never veiled wins over AlwaysVeil.
                var veil = !never && Core.LightLook.Veiled(s.AlwaysVeil, count, small);
                // marked decides whether individual marks are drawn; counted decides whether the
                // count chip may be shown when no chip was handed in.
                var marked = Core.ShowLaw.Marked(count, small);
                var counted = !never && !Core.LightLook.Marked(count, small);
                // The veil goes in first so every later transient sits above it.
                if (veil) Veil(s, tm, ints, f);
                foreach (var bed in s.Beds)
                {
                    // A bed too small to read lights its plants as pins.
                    if (bed.Size > 0 && Core.LightLook.TooSmall(bed.Size, f.Px) && !IsPathOnly(bed))
                    {
                        // Each plant of a tiny bed becomes a 3.5 px pin at its centre.
                        foreach (var m in bed.Members)
                            Ring(s, tm, ints, m.Centre.X, m.Centre.Y, m.Z, 3.5 * f.Px, m.Rgb, f, m, 1.5);
                        continue;
                    }
                    // Each loop is drawn as a rim; path-only beds draw their paths as casings.
                    foreach (var loop in bed.Loops) Rim(s, tm, ints, loop, bed.Rgb, 0, f, null);
                    foreach (var pm in bed.Paths) Casing(s, tm, ints, pm, f);
                }
                if (marked)
                {
                    foreach (var m in s.Marks)
                    {
                        // Covered plants are already shown by their bed.
                        if (m.Covered) continue;
                        // ShowLaw.Pinned swaps a mark too small at this zoom for a 3.5 px pin at
                        // its centre.
                        if (Core.ShowLaw.Pinned(m.Size, f.Px))
                            Ring(s, tm, ints, m.Centre.X, m.Centre.Y, m.Z, 3.5 * f.Px, m.Rgb, f, m, 1.5);
                        else
                            Draw(s, tm, ints, m, f);
                    }
                    foreach (var p in s.Places) DrawSpot(s, tm, ints, p, f);
                    // Word chips are drawn after all marks and places so they sit on top.
                    foreach (var m in s.Marks)
                        if (!string.IsNullOrEmpty(m.Word) && m.Box != null)
                            Chip(s, tm, ints, f, m.Word, m.Rgb, ScreenBox(m.Box, f));
                }
                // The self is drawn after the marks and even when marked is false.
                if (s.Self != null) Draw(s, tm, ints, s.Self, f);
                var chip = s.Chip;
                // A handed-in chip wins; otherwise a fixed ManyChip, then a count-worded one, and
                // only when counted allows it.
                if (string.IsNullOrEmpty(chip) && counted)
                    chip = s.ManyChip ?? (s.ManyChipOf != null ? s.ManyChipOf(count) : null);
                if (!string.IsNullOrEmpty(chip))
                    Chip(s, tm, ints, f, chip, Core.LightLook.ColourOf(s.Case), SetBox(s, f));
                foreach (var bed in s.Beds)
                {
                    if (string.IsNullOrEmpty(bed.Chip)) continue;
                    // A bed's own chip is drawn unless the bed has loops and is too small to read.
                    if (!(bed.Size > 0) || !Core.LightLook.TooSmall(bed.Size, f.Px) || IsPathOnly(bed))
                        Chip(s, tm, ints, f, bed.Chip, bed.Rgb, BedBox(bed, f));
                }
            }
            catch (Exception ex) { Core.Fault.Note("Lights.Render", ex); }
            if (repaint) Repaint();
        }

        /// <summary>
        /// A bed with no loops has only edge paths, and such beds are never folded into pins.
        /// </summary>
        private static bool IsPathOnly(BedMark b) => b.Loops.Count == 0;

        private static void Draw(LightSet s, TransientManager tm, IntegerCollection ints, Mark m, Frame f)
        {
            switch (m.Form)
            {
                case Form.Ring:
                    Ring(s, tm, ints, m.Cx, m.Cy, m.Z, Core.LightLook.RingRadius(m.R, f.Px),
                        m.Self ? Core.LightLook.White : m.Rgb, f, m, Core.LightLook.RingWidthPx(m.Self));
                    if (m.Legs != null)
                        foreach (var leg in m.Legs) CaseLeg(s, tm, ints, leg, m.Rgb, m.Z, f, m);
                    break;
                case Form.Rim:
                    foreach (var loop in m.Loops)
                        Rim(s, tm, ints, loop, m.Self ? Core.LightLook.White : m.Rgb, m.Z, f, m);
                    break;
                case Form.Casing:
                    Casing(s, tm, ints, m, f);
                    break;
                default:
                    Brackets(s, tm, ints, m, f);
                    break;
            }
        }

        private static void Keep(LightSet s, TransientManager tm, IntegerCollection ints, Entity e, Mark src, bool veil)
        {
            try
            {
                tm.AddTransient(e, veil ? TransientDrawingMode.DirectShortTerm : TransientDrawingMode.DirectTopmost, 128, ints);
                s.Drawn.Add(new CalloutPlacer.Flag { Obj = e, Doc = s.Doc });
                Note(s, e, src);
            }
            catch
            {
                // When adding fails, the entity is disposed here, which is why callers hand it
                // over and drop their own reference first.
                try { e.Dispose(); } catch { }
            }
        }

        private static void Note(LightSet s, DBObject e, Mark src)
        {
            var noted = Core.TestSeam.LightNoted;
            if (noted == null || e == null) return;
            try { noted(e, src == null ? null : src.Handle, s.Aci, s.Origin, s.Doc == null ? null : s.Doc.Name); }
            catch { }
        }

        /// <summary>
        /// Expects at least three bytes, read as red, green and blue.
        /// </summary>
        private static Color Rgb(byte[] c) => Color.FromRgb(c[0], c[1], c[2]);

        private static void Line(LightSet s, TransientManager tm, IntegerCollection ints, Point2d[] pts, double[] bulges,
            bool closed, double width, byte[] rgb, double opacity, double z, Mark src)
        {
            if (pts == null || pts.Length < 2) return;
            Polyline pl = null;
            try
            {
                pl = new Polyline(pts.Length);
                for (var i = 0; i < pts.Length; i++)
                    pl.AddVertexAt(i, pts[i], bulges != null && i < bulges.Length ? bulges[i] : 0, 0, 0);
                pl.Closed = closed;
                pl.Elevation = z;
                // A negative width is clamped to 0, which draws a hairline.
                pl.ConstantWidth = Math.Max(0, width);
                pl.Color = Rgb(rgb);
                // Opacity under 1 becomes a transparency through HoverLook.Alpha; full opacity
                // leaves the default.
                if (opacity < 1) pl.Transparency = new Transparency(Core.HoverLook.Alpha(opacity));
                var toKeep = pl; pl = null;
                Keep(s, tm, ints, toKeep, src, false);
            }
            catch
            {
                if (pl != null)
                {
                    try { pl.Dispose(); }
                    catch { }
                }
            }
        }

        // A leader leg cased by two thin lines either side.
        private static void CaseLeg(LightSet s, TransientManager tm, IntegerCollection ints, Point2d[] l, byte[] rgb, double z, Frame f, Mark src)
        {
            if (l == null || l.Length < 2) return;
            var off = 4.5 * f.Px;
            var w = 1.5 * f.Px;
            for (var i = 0; i + 1 < l.Length; i++)
            {
                var a = l[i]; var b = l[i + 1];
                var dx = b.X - a.X; var dy = b.Y - a.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length segment has no direction and is skipped.
                if (len < 1e-12) continue;
                var nx = -dy / len * off; var ny = dx / len * off;
                Line(s, tm, ints, new[] { new Point2d(a.X + nx, a.Y + ny), new Point2d(b.X + nx, b.Y + ny) }, null, false, w, rgb, 1, z, src);
                Line(s, tm, ints, new[] { new Point2d(a.X - nx, a.Y - ny), new Point2d(b.X - nx, b.Y - ny) }, null, false, w, rgb, 1, z, src);
            }
        }

        // A ring is a closed two-vertex polyline of half circles.
        private static void Ring(LightSet s, TransientManager tm, IntegerCollection ints, double cx, double cy, double z, double r,
            byte[] rgb, Frame f, Mark src, double widthPx = 1.5)
        {
            // A ring of radius r: two vertices at opposite ends of a diameter, each with bulge 1
            // (a half circle), closed; the width is in pixels.
            if (!(r > 0)) return;
            Line(s, tm, ints, new[] { new Point2d(cx - r, cy), new Point2d(cx + r, cy) }, new[] { 1.0, 1.0 }, true, widthPx * f.Px, rgb, 1, z, src);
        }

        private static void DrawSpot(LightSet s, TransientManager tm, IntegerCollection ints, Spot p, Frame f)
        {
            var rgb = Core.LightLook.ColourOf(s.Case);
            // A spot without its own radius gets a 6 px ring.
            var r = p.R > 0 ? Core.LightLook.RingRadius(p.R, f.Px) : 6 * f.Px;
            if (p.Dashed) DashedRing(s, tm, ints, p.At, r, rgb, f);
            else Ring(s, tm, ints, p.At.X, p.At.Y, p.At.Z, r, rgb, f, null, 1.5);
            if (p.HasTo)
            {
                var v = p.To - p.At;
                // The dashed line starts on the ring's edge, and is only drawn when the target
                // lies outside the ring.
                if (v.Length > r) DashedLine(s, tm, ints, p.At + v.GetNormal() * r, p.To, rgb, f);
            }
            if (!string.IsNullOrEmpty(p.Word))
                Chip(s, tm, ints, f, p.Word, rgb, ScreenBox(new List<Point3d>
                {
                    new Point3d(p.At.X - r, p.At.Y - r, 0),
                    new Point3d(p.At.X + r, p.At.Y + r, 0)
                }, f));
        }

        private static void DashedRing(LightSet s, TransientManager tm, IntegerCollection ints, Point3d c, double r, byte[] rgb, Frame f)
        {
            if (!(r > 0)) return;
            // Example: r of 10 units at 0.5 units per pixel is 20 px, so the circumference is
            // about 125.7 px to split into dashes.
            var rPx = r / f.Px;
            foreach (var dash in Core.LightLook.Dashes(2 * Math.PI * rPx, 4, 3))
            {
                var a0 = dash[0] / rPx; var a1 = dash[1] / rPx;
                var p0 = new Point2d(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0));
                var p1 = new Point2d(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1));
                Line(s, tm, ints, new[] { p0, p1 }, new[] { Math.Tan((a1 - a0) / 4), 0.0 }, false, 1.5 * f.Px, rgb, 1, c.Z, null);
            }
        }

        private static void DashedLine(LightSet s, TransientManager tm, IntegerCollection ints, Point3d a, Point3d b, byte[] rgb, Frame f)
        {
            var v = b - a;
            var len = v.Length;
            if (!(len > 0)) return;
            var dir = v.GetNormal();
            foreach (var dash in Core.LightLook.Dashes(len / f.Px, 4, 3))
            {
                var p0 = a + dir * (dash[0] * f.Px);
                var p1 = a + dir * (dash[1] * f.Px);
                Line(s, tm, ints, new[] { new Point2d(p0.X, p0.Y), new Point2d(p1.X, p1.Y) }, null, false, 0, rgb, 1, a.Z, null);
            }
        }

        private static double[] ScreenBox(List<Point3d> pts, Frame f)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in pts)
            {
                double sx, sy; f.Of(p, out sx, out sy);
                x0 = Math.Min(x0, sx); x1 = Math.Max(x1, sx);
                y0 = Math.Min(y0, sy); y1 = Math.Max(y1, sy);
            }
            return new[] { x0, y0, x1, y1 };
        }

        // A rim: a soft wide band under a hairline.
        private static void Rim(LightSet s, TransientManager tm, IntegerCollection ints, Point2d[] loop, byte[] rgb, double z, Frame f, Mark src = null)
        {
            // A half-opacity 4 px band under a hairline outline; loops under three points are
            // skipped.
            if (loop == null || loop.Length < 3) return;
            Line(s, tm, ints, loop, null, true, 4 * f.Px, rgb, 0.5, z, src);
            Line(s, tm, ints, loop, null, true, 0, rgb, 1, z, src);
        }

        // A casing: the path offset either side; where the offset is refused, a soft band instead.
        private static void Casing(LightSet s, TransientManager tm, IntegerCollection ints, Mark m, Frame f)
        {
            // Draws a mark's curve as two offset copies 4.5 px either side, widened to 1.5 px;
            // when no clone exists or an offset fails, the sampled outline is drawn as a 5 px
            // half-opacity band and the fallback is reported.
            var rgb = m.Self ? Core.LightLook.White : m.Rgb;
            var off = 4.5 * f.Px;
            var w = 1.5 * f.Px;
            var sides = new List<Curve>();
            // The && stops at the first failed offset, so a refused outward offset never tries the
            // inward one.
            var ok = m.Path != null && Offsets(m.Path, off, sides) && Offsets(m.Path, -off, sides);
            if (!ok)
            {
                // Offset pieces made before the failure are disposed, since they will never become
                // transients.
                foreach (var c in sides)
                {
                    try { c.Dispose(); } catch { }
                }
                Line(s, tm, ints, m.Pts, m.Bulges, m.Closed, 5 * f.Px, rgb, 0.5, m.Z, m);
                try { Core.Fault.Act("lights › a casing was refused by AutoCAD's offset (" + (m.Handle ?? "?") + "): the 5 px band instead"); }
                catch { }
                return;
            }
            foreach (var c in sides)
            {
                Entity e = c;
                try
                {
                    var wide = Widened(c, w);
                    // When a wide polyline replaces the piece, the piece is disposed and the
                    // replacement is kept instead.
                    if (wide != null) { c.Dispose(); e = wide; }
                    e.Color = Rgb(rgb);
                }
                catch { }
                // Each offset piece, widened or not, is handed to Keep, which owns it from then
                // on.
                Keep(s, tm, ints, e, m, false);
            }
        }

        private static bool Offsets(Curve c, double d, List<Curve> into)
        {
            DBObjectCollection got = null;
            try { got = c.GetOffsetCurves(d); }
            catch
            {
                try { got = c.GetOffsetCurvesGivenPlaneNormal(Vector3d.ZAxis, d); }
                catch { got = null; }
            }
            if (got == null || got.Count == 0) return false;
            // Objects that are not curves are disposed, so only curves reach the caller.
            foreach (DBObject o in got)
            {
                var oc = o as Curve;
                if (oc != null) into.Add(oc);
                else
                {
                    try { o.Dispose(); } catch { }
                }
            }
            return true;
        }

        // A polyline is widened in place (null back); a line or an upward arc becomes a wide polyline.
        private static Polyline Widened(Curve c, double w)
        {
            // A polyline is widened in place and gives null; a line, or an arc whose normal points
            // up, gives a new two-vertex wide polyline; anything else gives null and stays thin.
            var pl = c as Polyline;
            if (pl != null)
            {
                pl.ConstantWidth = w;
                return null;
            }
            var ln = c as Line;
            if (ln != null)
            {
                var p = new Polyline(2);
                p.AddVertexAt(0, new Point2d(ln.StartPoint.X, ln.StartPoint.Y), 0, w, w);
                p.AddVertexAt(1, new Point2d(ln.EndPoint.X, ln.EndPoint.Y), 0, w, w);
                p.Elevation = ln.StartPoint.Z;
                return p;
            }
            var arc = c as Arc;
            if (arc != null && arc.Normal.Z > 0)
            {
                // The sweep is brought into the positive range before the bulge is worked out.
                // Example: start 0, end π/2 gives a sweep of π/2 and a bulge of tan(π/8) ≈ 0.414.
                var sweep = arc.EndAngle - arc.StartAngle;
                while (sweep <= 0) sweep += 2 * Math.PI;
                var p = new Polyline(2);
                p.AddVertexAt(0, new Point2d(arc.StartPoint.X, arc.StartPoint.Y), Math.Tan(sweep / 4), w, w);
                p.AddVertexAt(1, new Point2d(arc.EndPoint.X, arc.EndPoint.Y), 0, w, w);
                p.Elevation = arc.Center.Z;
                return p;
            }
            return null;
        }

        private static void Brackets(LightSet s, TransientManager tm, IntegerCollection ints, Mark m, Frame f)
        {
            if (m.Box == null || m.Box.Count == 0) return;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in m.Box)
            {
                double sx, sy; f.Of(p, out sx, out sy);
                if (sx < x0) x0 = sx; if (sx > x1) x1 = sx;
                if (sy < y0) y0 = sy; if (sy > y1) y1 = sy;
            }
            var box = Core.LightLook.BracketBox(x0, y0, x1, y1);
            var rgb = m.Self ? Core.LightLook.White : m.Rgb;
            var legs = Core.LightLook.BracketLegs(box);
            // The keyline first, the colour over it.
            foreach (var leg in legs)
                Line(s, tm, ints, LegPts(leg, f), null, false, 4 * f.Px, Core.LightLook.Keyline, 0.7, m.Z, m);
            foreach (var leg in legs)
                Line(s, tm, ints, LegPts(leg, f), null, false, 2 * f.Px, rgb, 1, m.Z, m);
        }

        private static Point2d[] LegPts(double[] leg, Frame f)
        {
            var pts = new Point2d[leg.Length / 2];
            for (var i = 0; i < pts.Length; i++)
            {
                var p = f.At(leg[i * 2], leg[i * 2 + 1], 0);
                pts[i] = new Point2d(p.X, p.Y);
            }
            return pts;
        }

        // The veil dims the whole screen in the background's own colour.
        private static void Veil(LightSet s, TransientManager tm, IntegerCollection ints, Frame f)
        {
            // The veil covers 1.5 times the screen each way, so it still reaches the edges after
            // small pans before the next redraw.
            var hw = f.Wpx / 2 * 1.5;
            var hh = f.Hpx / 2 * 1.5;
            var fill = Solid(new[] { f.At(-hw, -hh, 0), f.At(hw, -hh, 0), f.At(hw, hh, 0), f.At(-hw, hh, 0) }
                .Select(p => new Point2d(p.X, p.Y)).ToArray(), Background(), 0.62, 0);
            if (fill != null) Keep(s, tm, ints, fill, null, true);
        }

        private static Hatch Solid(Point2d[] loop, byte[] rgb, double opacity, double z)
        {
            Hatch h = null;
            try
            {
                h = new Hatch();
                h.Normal = Vector3d.ZAxis;
                h.Elevation = z;
                h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                var pts = new Point2dCollection();
                var bulges = new DoubleCollection();
                foreach (var p in loop) { pts.Add(p); bulges.Add(0); }
                pts.Add(loop[0]); bulges.Add(0);
                h.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline, pts, bulges);
                // A failed evaluation is ignored and the hatch is still returned.
                try { h.EvaluateHatch(true); } catch { }
                h.Color = Rgb(rgb);
                if (opacity < 1) h.Transparency = new Transparency(Core.HoverLook.Alpha(opacity));
                var made = h; h = null;
                return made;
            }
            catch
            {
                if (h != null)
                {
                    try { h.Dispose(); } catch { }
                }
                return null;
            }
        }

        // The model background colour, read at most every thirty seconds.
        private static byte[] Background()
        {
            // Returns the cached colour while under thirty seconds old; otherwise reads the model
            // background colour from the preferences' Display object by late binding.
            if (_bg != null && (DateTime.Now - _bgAt).TotalSeconds < 30) return _bg;
            var rgb = Core.LightLook.VeilDefault;
            try
            {
                object prefs = Application.Preferences;
                var display = prefs.GetType().InvokeMember("Display", BindingFlags.GetProperty, null, prefs, null);
                var colour = Convert.ToUInt32(display.GetType().InvokeMember("GraphicsWinModelBackgrndColor", BindingFlags.GetProperty, null, display, null));
                // The colour word is unpacked low byte first as red, then green, then blue.
                rgb = new[] { (byte)(colour & 255u), (byte)(colour >> 8 & 255u), (byte)(colour >> 16 & 255u) };
            }
            catch { rgb = Core.LightLook.VeilDefault; }
            _bg = rgb;
            _bgAt = DateTime.Now;
            return rgb;
        }

        private static void Chip(LightSet s, TransientManager tm, IntegerCollection ints, Frame f, string text, byte[] rgb, double[] setBox)
        {
            var w = Core.LightLook.ChipWidthPx(text);
            var h = 19.0;
            // Without a set box, ChipAt gets a zero-width box at the top centre of the screen.
            var at = setBox == null
                ? Core.LightLook.ChipAt(0, f.Hpx / 2, 0, f.Hpx / 2, w, f.Wpx, f.Hpx)
                : Core.LightLook.ChipAt(setBox[0], setBox[1], setBox[2], setBox[3], w, f.Wpx, f.Hpx);
            double x0 = at[0] - w / 2, x1 = at[0] + w / 2, y0 = at[1] - h / 2, y1 = at[1] + h / 2;
            var loop = new[] { f.At(x0, y0, 0), f.At(x1, y0, 0), f.At(x1, y1, 0), f.At(x0, y1, 0) }
                .Select(p => new Point2d(p.X, p.Y)).ToArray();
            var fill = Solid(loop, Core.LightLook.ChipFill, 0.95, 0);
            if (fill != null) Keep(s, tm, ints, fill, null, false);
            Line(s, tm, ints, loop, null, true, 0, rgb, 1, 0, null);
            // The dot in the chip's colour, then the words.
            var dot = f.At(x0 + 8, at[1], 0);
            // r is 1.5 px; a circle of radius r drawn with width 2r fills to a solid dot of 6 px
            // diameter.
            var r = 3 * f.Px / 2;
            Line(s, tm, ints, new[] { new Point2d(dot.X - r, dot.Y), new Point2d(dot.X + r, dot.Y) }, new[] { 1.0, 1.0 }, true, 2 * r, rgb, 1, 0, null);
            MText m = null;
            try
            {
                m = new MText
                {
                    Contents = Core.LightLook.MTextSafe(text),
                    Location = f.At(x0 + 15, at[1], 0),
                    TextHeight = 8 * f.Px,
                    Attachment = AttachmentPoint.MiddleLeft,
                    Direction = f.R
                };
                m.Color = Rgb(Core.LightLook.ChipInk);
                var toKeep = m; m = null;
                // As elsewhere, the text is handed to Keep only after the local reference is
                // dropped.
                Keep(s, tm, ints, toKeep, null, false);
            }
            catch
            {
                if (m != null)
                {
                    try { m.Dispose(); } catch { }
                }
            }
        }

        // The screen box of a set's marks and places, else its self, else its beds; null when above the screen.
        private static double[] SetBox(LightSet s, Frame f)
        {
            // Screen-pixel box of the set's marks (their Box, else their centre) and places; only
            // when those give nothing does it use the self, and then the beds' loops.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            var any = false;
            Action<Point3d> grow = p =>
            {
                double sx, sy; f.Of(p, out sx, out sy);
                x0 = Math.Min(x0, sx); x1 = Math.Max(x1, sx);
                y0 = Math.Min(y0, sy); y1 = Math.Max(y1, sy);
                any = true;
            };
            foreach (var m in s.Marks)
            {
                if (m.Box != null)
                {
                    foreach (var p in m.Box) grow(p);
                    continue;
                }
                grow(m.Centre);
            }
            foreach (var p in s.Places) grow(p.At);
            if (!any && s.Self != null && s.Self.Box != null)
                foreach (var p in s.Self.Box) grow(p);
            if (!any)
                foreach (var b in s.Beds)
                    foreach (var l in b.Loops)
                        foreach (var p in l) grow(new Point3d(p.X, p.Y, 0));
            if (!any) return null;
            // A box whose top reaches above the screen's top edge returns null, so the chip falls
            // back to the top-centre placement.
            if (y1 > f.Hpx / 2) return null;
            return new[] { x0, y0, x1, y1 };
        }

        private static double[] BedBox(BedMark b, Frame f)
        {
            var all = new List<Point2d[]>(b.Loops);
            foreach (var m in b.Paths)
                if (m.Pts != null) all.Add(m.Pts);
            if (all.Count == 0)
            {
                if (!b.HasChipAt) return null;
                double cx, cy; f.Of(b.ChipAt, out cx, out cy);
                return new[] { cx, cy, cx, cy };
            }
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var l in all)
                foreach (var p in l)
                {
                    double sx, sy; f.Of(new Point3d(p.X, p.Y, 0), out sx, out sy);
                    x0 = Math.Min(x0, sx); x1 = Math.Max(x1, sx);
                    y0 = Math.Min(y0, sy); y1 = Math.Max(y1, sy);
                }
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary>
        /// A bed handed to Hover: outer and island loops, edge-path ids, member ids that should not
        /// be lit on their own, and a chip with an optional anchor.
        /// </summary>
        internal sealed class Bed
        {
            public Point3d ChipAt;
            public bool HasChipAt;
            public List<Point2d[]> Outers = new List<Point2d[]>();
            public List<Point2d[]> Islands = new List<Point2d[]>();
            public List<ObjectId> Paths = new List<ObjectId>();
            public List<ObjectId> Members = new List<ObjectId>();
            public string Chip = "";
        }

        /// <summary>
        /// One lit object: its form picks which geometry fields are used when drawing.
        /// </summary>
        internal sealed class Mark
        {
            public ObjectId Id;
            public Form Form;
            public byte[] Rgb;
            public bool Self;
            public double Z;
            public double Cx, Cy, R;                      // ring
            public List<Point2d[]> Loops;                 // rim
            public Curve Path;                            // casing: parametric, as the drawing has it
            public Point2d[] Pts;                         // casing: the sampled outline
            public double[] Bulges;
            public bool Closed;
            public List<Point3d> Box;                     // brackets: the box to hug
            public double Size;                           // model units
            public Point3d Centre;                        // where the mark sits
            public bool Covered;                          // a complete bed lights the bed, not its plants
            public string Handle;                         // null when there is none
            public string Word;                           // the mark's own chip word
            public List<Point2d[]> Legs;                  // the note's leader lines
        }

        /// <summary>
        /// A place to ring rather than an object; R 0 gets the default spot ring, and HasTo adds a
        /// dashed line to To.
        /// </summary>
        internal sealed class Spot
        {
            public Point3d At;
            public double R;       // 0 when there is nothing to ring
            public bool Dashed;    // history, not the place
            public string Word;
            public bool HasTo;     // a dashed shot's other end
            public Point3d To;
        }

        /// <summary>
        /// A bed lit as one shape: its loops and path casings, with the plant marks it swallowed.
        /// </summary>
        internal sealed class BedMark
        {
            public List<Point2d[]> Loops = new List<Point2d[]>();
            public List<Mark> Paths = new List<Mark>();
            public byte[] Rgb;
            public string Chip;
            public Point3d ChipAt;
            public bool HasChipAt;
            public double Size;
            public Point3d Centre;
            public List<Mark> Members = new List<Mark>();   // the plants it swallowed, whole
        }

        /// <summary>
        /// One slot's worth of lights: its marks, beds and places, chips, the flags of what is on
        /// screen now, and the extra state used only by the print, stale-table and comment kinds.
        /// </summary>
        internal sealed class LightSet
        {
            public Set Kind;
            public LightCase Case;
            public Document Doc;
            public bool AlwaysVeil;
            public readonly List<Mark> Marks = new List<Mark>();
            /// <summary>
            /// Keeps one mark per object id; Add, Hover and Drop keep it in step with Marks.
            /// </summary>
            public readonly Dictionary<ObjectId, Mark> ById = new Dictionary<ObjectId, Mark>();
            public readonly List<BedMark> Beds = new List<BedMark>();
            public readonly List<Spot> Places = new List<Spot>();
            /// <summary>
            /// Flags of the transients drawn by the last render, retired before each redraw and on
            /// release.
            /// </summary>
            public readonly List<CalloutPlacer.Flag> Drawn = new List<CalloutPlacer.Flag>();
            public Mark Self;
            public string Chip;
            public string ManyChip;          // the set's clause when no chip is handed in
            public Func<int, string> ManyChipOf;   // a case whose clause reads the count
            public string At;                // the view when the last render ran
            public string Origin;            // the provenance the library resolved, set at set-up
            public int Aci;                  // the case's transient ink, index colour
            public string Layout;            // Prints: the tab these correspond to
            public List<Core.Laying.PrintMark> Prints;
            public bool MarksOff;            // a setting: draw nothing of this set
            public Frame PaperFrame;         // the paper view's frame, last seen in paper space
            public Dictionary<Core.Laying.PrintMark, Core.Lay.LayPt> DiscPos;   // the discs' moved places, last render pass's
            public int Hover = -1;           // the print mark number under the cursor, or -1
            public List<StaleTable> Stale;
            public List<CommentMark> Comments;       // the view-comment strip
            public List<KeyValuePair<int, double[]>> CommentHits;   // the strip marks' clickable places
        }

        /// <summary>
        /// Screen coordinates in pixels measured from the view centre, x along R and y along U.
        /// Example: O (100,50), R (1,0), U (0,1), Px 0.5: At(10, 4) gives (105, 52), and Of takes
        /// it back to (10, 4).
        /// </summary>
        internal sealed class Frame
        {
            public Point3d O;
            public Vector3d R, U;
            public double Px;
            public double Wpx, Hpx;
            /// <summary>
            /// Screen pixels to a model point, with the given Z.
            /// </summary>
            public Point3d At(double sx, double sy, double z)
            {
                var p = O + R * (sx * Px) + U * (sy * Px);
                return new Point3d(p.X, p.Y, z);
            }
            /// <summary>
            /// Model point to screen pixels; Z is ignored.
            /// </summary>
            public void Of(Point3d p, out double sx, out double sy)
            {
                var d = new Vector3d(p.X - O.X, p.Y - O.Y, 0);
                sx = d.DotProduct(R) / Px;
                sy = d.DotProduct(U) / Px;
            }
        }

        /// <summary>
        /// The order of these members is the index into _sets.
        /// </summary>
        internal enum Set { Hover, TagOne, Changed, Show, Amber, Red, Since, Flagged, Prints, Stale, Column, Comments }

        /// <summary>
        /// Draw uses Brackets for every form other than Ring, Rim and Casing.
        /// </summary>
        internal enum Form { Ring, Rim, Casing, Brackets }

        /// <summary>
        /// One slot per Set member; its length matches SetCount.
        /// </summary>
        internal static readonly LightSet[] _sets = new LightSet[12];

        /// <summary>
        /// The drawing whose CommandWillStart event is hooked for the Changed set.
        /// </summary>
        private static Autodesk.AutoCAD.ApplicationServices.Document _changedDoc;
        /// <summary>
        /// Why the last Hover drew nothing: "changed", "show", or null.
        /// </summary>
        internal static string HoverYield;
        /// <summary>
        /// Drawings whose ViewChanged event is hooked; each is hooked once and all are unhooked
        /// when nothing is left up or owed.
        /// </summary>
        private static readonly HashSet<Document> _hooked = new HashSet<Document>();
        /// <summary>
        /// Polls every 200 ms for sets drawn for another view and for owed flags.
        /// </summary>
        private static WinTimer _watch;

        // One idle pass at a time.
        private static bool _idleOwed;

        /// <summary>
        /// True when any slot holds a set.
        /// </summary>
        private static bool AnyUp
        {
            get
            {
                foreach (var s in _sets)
                    if (s != null) return true;
                return false;
            }
        }

        private static void Watch()
        {
            try
            {
                if (!AnyUp && _owed.Count == 0)
                {
                    if (_watch != null) _watch.Stop();
                    foreach (var d in _hooked.ToArray())
                    {
                        try { d.ViewChanged -= ViewChanged; } catch { }
                    }
                    _hooked.Clear();
                    return;
                }
                // HashSet.Add returns false for a drawing already hooked, so a handler is never
                // attached twice.
                foreach (var s in _sets)
                    if (s != null && s.Doc != null && _hooked.Add(s.Doc))
                    {
                        try { s.Doc.ViewChanged += ViewChanged; } catch { }
                    }
                if (_watch == null)
                {
                    _watch = new WinTimer { Interval = 200 };
                    // A tick does nothing unless a set is behind the view or flags are owed to the
                    // active drawing.
                    _watch.Tick += (o, e) => { if (Owed() || OwedHere()) OwedOnIdle(); };
                }
                if (!_watch.Enabled) _watch.Start();
                if (EscUp) CalloutPlacer.WatchEscToClear();
            }
            catch { }
        }

        /// <summary>
        /// A view change in a hooked drawing queues one idle pass.
        /// </summary>
        private static void ViewChanged(object sender, EventArgs e) => OwedOnIdle();

        // A set of the active drawing drawn for another view than the one on screen.
        private static bool Owed()
        {
            // True when any set of the active drawing was drawn for a view key other than the
            // current one.
            Document doc = null;
            try { doc = Application.DocumentManager.MdiActiveDocument; }
            catch { doc = null; }
            if (doc == null) return false;
            string key = null;
            foreach (var s in _sets)
            {
                if (s == null || !ReferenceEquals(s.Doc, doc)) continue;
                // The key is read once, and only when the active drawing has at least one set.
                if (key == null) key = ViewKey(doc);
                if (key != null && key != s.At) return true;
            }
            return false;
        }

        private static void OwedOnIdle()
        {
            if (_idleOwed) return;
            _idleOwed = true;
            EventHandler h = null;
            // The handler removes itself first, so each queued pass runs once, then pays owed
            // flags and redraws sets whose view changed.
            h = (a, b) =>
            {
                try { Application.Idle -= h; } catch { }
                _idleOwed = false;
                PayOwed();
                var any = false;
                foreach (var s in _sets)
                    if (s != null && IsActive(s.Doc) && ViewKey(s.Doc) != s.At)
                    {
                        // Each redraw skips its own repaint and one repaint follows for all of
                        // them.
                        Render(s, false);
                        any = true;
                    }
                if (any) Repaint();
            };
            try { Application.Idle += h; }
            catch { _idleOwed = false; }
        }

        // ------------------------------------------------------ prints


        internal static string SafeName(Document d)
        {
            // A document's name, or null when it cannot be read.
            try { return d.Name; } catch { return null; }
        }

        internal static void TablesStale(Document doc, IList<StaleTable> tables)
        {
            Clear(Set.Stale);
            if (doc == null || tables == null || tables.Count == 0) return;
            var set = NewSet(Set.Stale, LightCase.TableStale, doc, false);
            set.Stale = new List<StaleTable>();
            foreach (var t in tables)
                if (t != null && t.Corners != null && t.Corners.Length == 4) set.Stale.Add(t);
            if (set.Stale.Count == 0) return;
            _sets[(int)Set.Stale] = set;
            Render(set, true);
            Watch();
        }

        internal static void TableColumn(Document doc, StaleTable column)
        {
            Clear(Set.Column);
            if (doc == null || column == null || column.Corners == null || column.Corners.Length != 4) return;
            column.Band = true;   // one column is drawn as a band
            var set = NewSet(Set.Column, LightCase.TableColumn, doc, false);
            set.Stale = new List<StaleTable> { column };
            _sets[(int)Set.Column] = set;
            Render(set, true);
            Watch();
        }

        private static void RenderStale(LightSet s, bool repaint)
        {
            s.At = ViewKey(s.Doc);
            var toGo = new List<CalloutPlacer.Flag>(s.Drawn);
            s.Drawn.Clear();
            Retire(toGo);
            if (s.Stale == null || s.Stale.Count == 0 || !IsActive(s.Doc))
            {
                if (repaint) Repaint();
                return;
            }
            var space = "Model"; var paperOpen = false;
            try
            {
                if (!s.Doc.Database.TileMode)
                {
                    paperOpen = Convert.ToInt32(Application.GetSystemVariable("CVPORT")) == 1;
                    if (paperOpen) space = "Layout " + Convert.ToString(Application.GetSystemVariable("CTAB"));
                }
            }
            catch { space = "Model"; paperOpen = false; }
            var fr = paperOpen ? FrameOfView(s.Doc) : FrameNow(s.Doc);
            if (fr == null)
            {
                if (repaint) Repaint();
                return;
            }
            TransientManager tm;
            try { tm = TransientManager.CurrentTransientManager; }
            catch { return; }
            var ints = new IntegerCollection();
            if (paperOpen) ints.Add(1);
            var rgb = Core.LightLook.ColourOf(s.Case);
            try
            {
                foreach (var t in s.Stale)
                {
                    if (!string.Equals(t.Space ?? "Model", space, StringComparison.OrdinalIgnoreCase)) continue;
                    var c = t.Corners;
                    if (t.Band)
                    {
                        // A column is a rim over its corners, with its chip only when it has one.
                        Rim(s, tm, ints, c.Select(p => new Point2d(p.X, p.Y)).ToArray(), rgb, c[0].Z, fr, null);
                        if (!string.IsNullOrEmpty(t.Chip)) Chip(s, tm, ints, fr, t.Chip, rgb, ScreenBox(c.ToList(), fr));
                        continue;
                    }
                    // A whole table: a thin ring just outside its corners.
                    var across = c[1] - c[0];
                    // Corners are taken in order around the table: c[1] along the top edge from
                    // c[0], c[3] down the side from c[0].
                    var down = c[3] - c[0];
                    if (across.Length < 1e-9 || down.Length < 1e-9) continue;
                    var pad = 3 * fr.Px;
                    var a = across.GetNormal() * pad;
                    var b = down.GetNormal() * pad;
                    // Each corner is pushed 3 px outward along both edges. Example: corners
                    // (0,0),(10,0),(10,5),(0,5) at 1 unit per pixel become
                    // (-3,-3),(13,-3),(13,8),(-3,8).
                    var ring = new[] { c[0] - a - b, c[1] + a - b, c[2] + a + b, c[3] - a + b }
                        .Select(p => new Point2d(p.X, p.Y)).ToArray();
                    Line(s, tm, ints, ring, null, true, 1.5 * fr.Px, rgb, 1, c[0].Z, null);
                    // The chip is placed from the unpadded corners' screen box.
                    Chip(s, tm, ints, fr, t.Chip, rgb, ScreenBox(c.ToList(), fr));
                }
            }
            catch (Exception ex) { Core.Fault.Note("Lights.RenderStale", ex); }
            if (repaint) Repaint();
        }

        /// <summary>
        /// A table to ring, in the space named by Space, with its chip and handle.
        /// </summary>
        internal sealed class StaleTable
        {
            // A table's ring: its corners, where it stands now
            public Point3d[] Corners;
            public string Space = "Model";
            public string Chip = "";
            public string Handle = "";
            public bool Band;   // a column, not a whole table
        }

        internal static void Prints(Document doc, string layout, List<Core.Laying.PrintMark> marks, bool marksOff)
        {
            var old = _sets[(int)Set.Prints];
            var hover = old != null && ReferenceEquals(old.Doc, doc)
                && string.Equals(old.Layout, layout, StringComparison.OrdinalIgnoreCase) ? old.Hover : -1;
            var pf = old != null && ReferenceEquals(old.Doc, doc)
                && string.Equals(old.Layout, layout, StringComparison.OrdinalIgnoreCase) ? old.PaperFrame : null;
            // The old set is released before the new one is built, so its transients never stay on
            // screen next to the new ones.
            if (old != null) { _sets[(int)Set.Prints] = null; Release(old); }
            if (doc == null || string.IsNullOrEmpty(layout)) { Repaint(); Watch(); return; }
            var set = NewSet(Set.Prints, LightCase.AsItPrints, doc, false);
            set.Layout = layout;
            set.Prints = marks ?? new List<Core.Laying.PrintMark>();
            set.MarksOff = marksOff;
            set.PaperFrame = pf;
            // A carried-over hover is kept only when a mark with that number is still present.
            set.Hover = hover >= 0 && set.Prints.Any(m => m.Number == hover) ? hover : -1;

            _sets[(int)Set.Prints] = set;
            Render(set, true);
            Watch();
        }

        /// <summary>
        /// Clears the print set and its transients.
        /// </summary>
        internal static void ClearPrints() => Clear(Set.Prints);

        // The cursor's rest: the hovered mark is drawn last, keylined.
        internal static void PrintsHover(int number)
        {
            // Redraws only when the hovered number changes; with no print set it does nothing.
            var s = _sets[(int)Set.Prints];
            if (s == null || s.Hover == number) return;
            s.Hover = number;
            Render(s, true);
        }

        // The print mark or disc under a paper point, or null.
        internal static Core.Laying.PrintMark PrintsAt(Document doc, Point3d p)
        {
            // Hit-tests the print marks at a paper point; it needs a saved paper frame and the
            // set's own tab in paper space, and uses disc places moved by the last render when
            // known.
            var s = _sets[(int)Set.Prints];
            if (s == null || s.MarksOff || s.Prints == null || s.Prints.Count == 0 ||
                !ReferenceEquals(s.Doc, doc) || s.PaperFrame == null) return null;
            if (!OnPaperOf(s)) return null;
            var px = s.PaperFrame.Px;
            var pos = s.DiscPos;
            // The tolerances are pixel sizes turned into paper units through the saved frame.
            return Core.Laying.LayoutMarks.Hit(s.Prints, new Core.Lay.LayPt(p.X, p.Y), 6 * px, PinPx * px,
                m => pos != null && pos.TryGetValue(m, out var dp) ? dp : m.DiscAt, 60 * px);
        }

        // The set belongs to one tab's paper; elsewhere it answers nothing.
        private static bool OnPaperOf(LightSet s)
        {
            // True only in paper space of the set's own layout tab, matched ignoring case.
            try
            {
                if (s.Doc.Database.TileMode) return false;
                if (Convert.ToInt32(Application.GetSystemVariable("CVPORT")) != 1) return false;
                return string.Equals(Convert.ToString(Application.GetSystemVariable("CTAB")) ?? "", s.Layout, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static void RenderPrints(LightSet s, bool repaint)
        {
            s.At = ViewKey(s.Doc);
            var onTab = false; var onPaper = false;
            try
            {
                onTab = !s.Doc.Database.TileMode
                    && string.Equals(Convert.ToString(Application.GetSystemVariable("CTAB")) ?? "", s.Layout, StringComparison.OrdinalIgnoreCase);
                onPaper = onTab && Convert.ToInt32(Application.GetSystemVariable("CVPORT")) == 1;
            }
            catch { onTab = false; }
            // Inside a viewport of the tab, what paper space drew stays.
            if (onTab && !onPaper && s.Drawn.Count > 0) return;
            var toGo = new List<CalloutPlacer.Flag>(s.Drawn);
            s.Drawn.Clear();
            Retire(toGo);
            if (!onTab || s.MarksOff || s.Prints == null || s.Prints.Count == 0)
            {
                if (repaint) Repaint();
                return;
            }
            // Inside a viewport with nothing drawn yet, the saved paper frame is used; with none
            // saved, nothing is drawn.
            var fr = onPaper ? FrameOfView(s.Doc) : s.PaperFrame;
            if (fr == null)
            {
                if (repaint) Repaint();
                return;
            }
            // The frame is saved only while paper space is active, so viewport renders keep
            // drawing against paper coordinates.
            if (onPaper) s.PaperFrame = fr;
            TransientManager tm;
            try { tm = TransientManager.CurrentTransientManager; }
            catch { return; }
            var ints = new IntegerCollection();
            // Print lights always go to the paper viewport.
            ints.Add(1);
            try
            {
                // Disc places are laid out in screen pixels and converted back to paper; the
                // result is kept for hit-testing.
                s.DiscPos = Core.Laying.LayoutMarks.Discs(s.Prints,
                    p =>
                    {
                        double sx, sy;
                        fr.Of(new Point3d(p.X, p.Y, 0), out sx, out sy);
                        return new Core.Lay.LayPt(sx, sy);
                    },
                    q =>
                    {
                        var w = fr.At(q.X, q.Y, 0);
                        return new Core.Lay.LayPt(w.X, w.Y);
                    }, ScallopPx, 20);
                Core.Laying.PrintMark hovered = null;
                foreach (var m in s.Prints)
                {
                    if (m == null) continue;
                    // The first mark with the hovered number is held back and drawn last, so it
                    // sits on top of the others.
                    if (m.Number == s.Hover && hovered == null) hovered = m;
                    else DrawPrint(s, tm, ints, fr, m, false);
                }
                if (hovered != null) DrawPrint(s, tm, ints, fr, hovered, true);
            }
            catch (Exception ex) { Core.Fault.Note("Lights.RenderPrints", ex); }
            if (repaint) Repaint();
        }

        private static void DrawPrint(LightSet s, TransientManager tm, IntegerCollection ints, Frame f, Core.Laying.PrintMark m, bool hover)
        {
            var rgb = Core.LightLook.PrintColour(m.Red, m.Grey, hover);
            var px = f.Px;
            var keyPad = 3 * px;
            Func<Core.Lay.LayPt, Point2d> toPt = q => new Point2d(q.X, q.Y);
            foreach (var ring in m.Rings)
            {
                // ring[2] is the radius, sized for the screen through RingRadius.
                var r = Core.LightLook.RingRadius(ring[2], px);
                if (hover) Ring(s, tm, ints, ring[0], ring[1], 0, r, Core.LightLook.Keyline, f, null, 5);
                Ring(s, tm, ints, ring[0], ring[1], 0, r, rgb, f, null, hover ? 2 : 1.5);
            }
            foreach (var rim in m.Rims)
            {
                if (rim == null || rim.Length < 3) continue;
                var loop = rim.Select(toPt).ToArray();
                if (hover) Line(s, tm, ints, loop, null, true, 4 * px + keyPad, Core.LightLook.Keyline, 0.7, 0, null);
                Rim(s, tm, ints, loop, rgb, 0, f, null);
            }
            foreach (var l in m.Lines)
                if (l != null && l.Length >= 2) CaseSegments(s, tm, ints, l, rgb, f, hover);
            foreach (var box in m.Boxes)
            {
                if (box == null || box.Length < 3) continue;
                var bm = new Mark
                {
                    Form = Form.Brackets,
                    Rgb = rgb,
                    Self = hover,
                    Box = box.Select(q => new Point3d(q.X, q.Y, 0)).ToList()
                };
                Brackets(s, tm, ints, bm, f);
            }
            foreach (var p in m.Places)
            {
                if (hover) Ring(s, tm, ints, p.X, p.Y, 0, 6 * px, Core.LightLook.Keyline, f, null, 4.5);
                Ring(s, tm, ints, p.X, p.Y, 0, 6 * px, rgb, f, null, 1.5);
            }
            // The numbered disc, where the layout moved it.
            Core.Lay.LayPt at;
            // Without a laid-out place, the disc sits at the mark's own DiscAt.
            if (s.DiscPos == null || !s.DiscPos.TryGetValue(m, out at)) at = m.DiscAt;
            var radius = 9 * px;
            // The disc is a 24-sided polygon of 9 px radius, filled and keylined, with the number
            // centred in it.
            var disc = new Point2d[24];
            for (var i = 0; i < disc.Length; i++)
            {
                var a = 2 * Math.PI * i / disc.Length;
                disc[i] = new Point2d(at.X + radius * Math.Cos(a), at.Y + radius * Math.Sin(a));
            }
            var fill = Solid(disc, rgb, 1, 0);
            if (fill != null) Keep(s, tm, ints, fill, null, false);
            Line(s, tm, ints, disc, null, true, 0, Core.LightLook.Keyline, 1, 0, null);
            MText t = null;
            try
            {
                t = new MText
                {
                    Contents = Core.LightLook.MTextSafe(m.Number.ToString(CultureInfo.InvariantCulture)),
                    Location = new Point3d(at.X, at.Y, 0),
                    TextHeight = 9 * px,
                    Attachment = AttachmentPoint.MiddleCenter,
                    Direction = f.R
                };
                t.Color = Rgb(Core.LightLook.DiscInk(m.Red, hover));
                var toKeep = t; t = null;
                Keep(s, tm, ints, toKeep, null, false);
            }
            catch
            {
                if (t != null)
                {
                    try { t.Dispose(); } catch { }
                }
            }
        }

        private static void CaseSegments(LightSet s, TransientManager tm, IntegerCollection ints, Core.Lay.LayPt[] l, byte[] rgb, Frame f, bool hover)
        {
            var off = 4.5 * f.Px;
            var w = (hover ? 2 : 1.5) * f.Px;
            for (var i = 0; i + 1 < l.Length; i++)
            {
                var a = l[i]; var b = l[i + 1];
                var dx = b.X - a.X; var dy = b.Y - a.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-12) continue;
                var nx = -dy / len * off; var ny = dx / len * off;
                if (hover)
                    Line(s, tm, ints, new[] { new Point2d(a.X, a.Y), new Point2d(b.X, b.Y) }, null, false, 2 * off + 3 * f.Px, Core.LightLook.Keyline, 0.7, 0, null);
                Line(s, tm, ints, new[] { new Point2d(a.X + nx, a.Y + ny), new Point2d(b.X + nx, b.Y + ny) }, null, false, w, rgb, 1, 0, null);
                Line(s, tm, ints, new[] { new Point2d(a.X - nx, a.Y - ny), new Point2d(b.X - nx, b.Y - ny) }, null, false, w, rgb, 1, 0, null);
            }
        }
    }
}
