using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Reads a section callout bubble's wiring straight off the drawing. Each writable
    /// dynamic parameter is nudged in turn and the block's long line and hatch are
    /// measured again: a distance parameter that moves the line's far end along the line
    /// is the length, an angle parameter that swings it a right angle is the angle, and a
    /// two-state parameter (other than visibility) that leaves the line in place but moves
    /// the hatch to the other side is the flip. Every value is put back afterwards.
    /// </summary>
    public static class SectionBlockProbe
    {
        // The far end of the block's longest visible line whose far end lies at least
        // 6 units from the block's base point, in block space.
        public static Point2d? FarEnd(Transaction tr, BlockReference br)
        {
            var rec = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            Point2d? far = null;
            double best = 0;
            foreach (ObjectId id in rec)
            {
                var line = tr.GetObject(id, OpenMode.ForRead) as Line;
                if (line == null || !line.Visible) continue;
                Point2d a = new Point2d(line.StartPoint.X - rec.Origin.X, line.StartPoint.Y - rec.Origin.Y);
                Point2d b = new Point2d(line.EndPoint.X - rec.Origin.X, line.EndPoint.Y - rec.Origin.Y);
                Point2d p = a.GetDistanceTo(Point2d.Origin) > b.GetDistanceTo(Point2d.Origin) ? a : b;
                double len = a.GetDistanceTo(b);
                if (p.GetDistanceTo(Point2d.Origin) >= 6 && len > best)
                {
                    far = p;
                    best = len;
                }
            }
            return far;
        }

        // Where the look occupies the block, in block space: the middle of the first
        // visible hatch whose extents can be read.
        public static Point2d? LookMiddle(Transaction tr, BlockReference br)
        {
            var rec = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            foreach (ObjectId id in rec)
            {
                var h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                if (h == null || !h.Visible) continue;
                if (!LandscapeSuite.Core.SafeExtents.TryGet(h, out Extents3d e)) continue;
                return new Point2d((e.MinPoint.X + e.MaxPoint.X) / 2 - rec.Origin.X,
                                   (e.MinPoint.Y + e.MaxPoint.Y) / 2 - rec.Origin.Y);
            }
            return null;
        }

        private static DynamicBlockReferenceProperty Prop(BlockReference br, string name)
        {
            foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
                if (string.Equals(p.PropertyName, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>Can every part of an old binding land on this drawing's block?
        /// The binding must be usable, the block still dynamic and its parameters
        /// still there by name.</summary>
        public static bool Fits(BlockReference br, CalloutLook l)
        {
            if (l == null || !l.Usable || !br.IsDynamicBlock) return false;
            if (Prop(br, l.Distance) == null) return false;
            if (!string.IsNullOrEmpty(l.Angle) && Prop(br, l.Angle) == null) return false;
            if (!string.IsNullOrEmpty(l.Flip) && Prop(br, l.Flip) == null) return false;
            return true;
        }

        /// <summary>Identify one look by what its parameters do: the length parameter moves
        /// the line's far end along the line, the angle parameter swings it a right angle,
        /// and the flip moves the hatch across the line without moving the line.
        /// Nothing is read off a name.</summary>
        public static CalloutLook Read(Transaction tr, BlockReference br, string look, double k, System.Collections.Generic.List<string> log)
        {
            if (!br.IsDynamicBlock) return null;
            if (!(k > 1e-12)) k = 1;
            Point2d? end0 = FarEnd(tr, br);
            if (!end0.HasValue) { if (log != null) log.Add(look + ": no line leaves the bubble"); return null; }

            var l = new CalloutLook { Look = look };
            var props = br.DynamicBlockReferencePropertyCollection;
            var all = new System.Collections.Generic.List<DynamicBlockReferenceProperty>();
            foreach (DynamicBlockReferenceProperty p in props) if (!p.ReadOnly) all.Add(p);

            // The length parameter: it moves the line's far end along the line.
            Point2d end0p = end0.Value;
            Vector2d dir = end0p.GetAsVector().GetNormal();
            double r0 = end0p.GetDistanceTo(Point2d.Origin);
            double best = 0;
            foreach (DynamicBlockReferenceProperty p in all.Where(p => p.UnitsType == DynamicBlockReferencePropertyUnitsType.Distance))
            {
                object v0 = p.Value;
                double d0 = Convert.ToDouble(v0);
                try
                {
                    // The probe step is 5 paper units scaled by k; if the block rejects that
                    // value, a raw 5 drawing units is tried instead, and any second refusal drops
                    // to the catch below.
                    double step = 5 * k;                        // 5 PAPER mm
                    try { p.Value = d0 + step; } catch { step = 5; p.Value = d0 + step; }
                    // how far the parameter's value actually moved
                    double a = Convert.ToDouble(p.Value) - d0;
                    Point2d? end1 = FarEnd(tr, br);
                    double along = 0, across = 0;
                    if (end1.HasValue)
                    {
                        Vector2d v = end1.Value - end0.Value;
                        along = v.DotProduct(dir);
                        // Size of the 2D cross product with the unit direction, which is the end's
                        // sideways drift off the line.
                        across = Math.Abs(v.X * dir.Y - v.Y * dir.X);
                    }
                    double ratio = SectionCallout.StretchFrom(along, a, k);
                    // Accepted only if the end moves more than 0.01 and drifts sideways by at most
                    // 2% of that plus 0.01; a NaN ratio from StretchFrom also rejects the
                    // parameter.
                    bool ok = end1.HasValue && Math.Abs(along) > 0.01
                           && across <= 0.02 * Math.Abs(along) + 0.01
                           && !double.IsNaN(ratio);
                    if (log != null) log.Add(look + ": " + p.PropertyName + " +" + a.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                        + " (5 paper mm at k " + k.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ") moves the line's end "
                        + along.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " paper mm" + (ok ? " along it" : Math.Abs(along) > 0.01 ? " but off the line" : ""));
                    // Among several passing distance parameters, the one that moves the end
                    // furthest wins.
                    if (ok && Math.Abs(along) > Math.Abs(best))
                    {
                        best = along;
                        l.Distance = p.PropertyName;
                        l.Stretch = ratio;
                        // The current value turned into paper units through the ratio and k, so it
                        // can be set again at a later scale.
                        l.Distance0 = d0 * ratio / k;
                        l.LineBase = SectionCallout.LineBaseFrom(r0, d0, ratio, k);
                    }
                }
                catch (Exception ex) { if (log != null) log.Add(look + ": " + p.PropertyName + " refused (" + ex.Message + ")"); }
                finally { try { p.Value = v0; } catch { } }
            }
            if (l.Distance.Length > 0 && log != null) log.Add(look + ": " + l.Distance + " stretches the line (ratio " + l.Stretch.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " · base " + l.LineBase.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " paper mm)");
            // Without a length parameter the look cannot be drawn to length, so no binding is
            // returned and the angle and flip are never probed.
            if (l.Distance.Length == 0) return null;

            // The angle parameter: swing the bend end a right angle about the base.
            double dirIn = Math.Atan2(end0p.Y, end0p.X);
            foreach (DynamicBlockReferenceProperty p in all.Where(p => p.UnitsType == DynamicBlockReferencePropertyUnitsType.Angular))
            {
                object v0 = p.Value;
                double a0 = Convert.ToDouble(v0);
                try
                {
                    // Each angular parameter is turned by a quarter turn; only one that swings the
                    // end by 90° within 0.01 rad counts as the angle.
                    p.Value = a0 + Math.PI / 2;
                    Point2d? end1 = FarEnd(tr, br);
                    double swung = end1.HasValue ? SectionCallout.Norm(Math.Atan2(end1.Value.Y, end1.Value.X) - dirIn) : 0;
                    if (log != null) log.Add(look + ": " + p.PropertyName + " +90° swings the line " + (swung * 180 / Math.PI).ToString("0.#") + "°");
                    // The first match wins. LineDir keeps the line's direction with the
                    // parameter's current angle taken out, so it is the direction when the angle
                    // is zero.
                    if (Math.Abs(swung - Math.PI / 2) < 0.01 && l.Angle.Length == 0) { l.Angle = p.PropertyName; l.LineDir = SectionCallout.Norm(dirIn - a0); }
                }
                catch (Exception ex) { if (log != null) log.Add(look + ": " + p.PropertyName + " refused (" + ex.Message + ")"); }
                finally { try { p.Value = v0; } catch { } }
            }
            // With no angle parameter the line's measured direction is fixed and is stored as it
            // stands.
            if (l.Angle.Length == 0) l.LineDir = SectionCallout.Norm(dirIn);

            // The look's own side, and the flip parameter that mirrors it.
            Point2d? look0 = LookMiddle(tr, br);
            Point2d end0b = end0.Value;
            Vector2d udir = end0b.GetAsVector().GetNormal();
            // Positive when a point lies to the left of the line's direction, negative to the
            // right.
            Func<Point2d, double> side = p => udir.X * p.Y - udir.Y * p.X;      // cross with dir
            // With no readable hatch there is no side to compare, so LookDir and Flip stay unset.
            if (look0.HasValue)
            {
                // LookDir points a right angle off the line toward the hatch's side; a hatch lying
                // on the line counts as the left side.
                l.LookDir = SectionCallout.Norm(Math.Atan2(udir.Y, udir.X) + (side(look0.Value) >= 0 ? Math.PI / 2 : -Math.PI / 2));
                if (l.Angle.Length > 0)
                {
                    DynamicBlockReferenceProperty an = Prop(br, l.Angle);
                    // The angle parameter's current value is taken out, in the same way as
                    // LineDir.
                    l.LookDir = SectionCallout.Norm(l.LookDir - Convert.ToDouble(an.Value));
                }
                foreach (DynamicBlockReferenceProperty p in all)
                {
                    object[] allowed = null;
                    try { allowed = p.GetAllowedValues(); } catch { }
                    // Only two-state parameters are tried as the flip; any name containing "visib"
                    // is skipped because the visibility state is chosen by SetLook.
                    if (allowed == null || allowed.Length != 2 || p.PropertyName.IndexOf("visib", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    object v0 = p.Value;
                    try
                    {
                        // Toggles to the other allowed value by comparing string forms, so a
                        // current value that matches neither goes to the first one.
                        p.Value = object.Equals(Convert.ToString(v0), Convert.ToString(allowed[0])) ? allowed[1] : allowed[0];
                        Point2d? end1 = FarEnd(tr, br);
                        // The line end must stay within 0.05, so a parameter that mirrors the
                        // whole callout is not taken for the flip.
                        bool sameLine = end1.HasValue && end1.Value.GetDistanceTo(end0.Value) < 0.05;
                        Point2d? look1 = LookMiddle(tr, br);
                        bool crossed = look1.HasValue && Math.Sign(side(look1.Value)) != Math.Sign(side(look0.Value));
                        if (log != null) log.Add(look + ": " + p.PropertyName + " toggled: line " + (sameLine ? "stays" : "moves") + ", look " + (crossed ? "crosses" : "stays"));
                        if (sameLine && crossed && l.Flip.Length == 0) l.Flip = p.PropertyName;
                    }
                    catch (Exception ex) { if (log != null) log.Add(look + ": " + p.PropertyName + " refused (" + ex.Message + ")"); }
                    finally { try { p.Value = v0; } catch { } }
                }
            }
            return l;
        }

        /// <summary>Set a placement's parameters for its look (dir + length + flip),
        /// and return whether the look crosses the line.</summary>
        public static bool Apply(BlockReference br, CalloutLook l, double dirInBlock, double lengthPaper, double wantLookInBlock, double k)
        {
            double ang = 0;
            // The angle is set before the flip is worked out, because FlipFor needs the angle that
            // is actually used; with no angle parameter it stays 0.
            if (!string.IsNullOrEmpty(l.Angle)) { DynamicBlockReferenceProperty a = Prop(br, l.Angle); ang = SectionCallout.AngleFor(l, dirInBlock); if (a != null) a.Value = ang; }
            DynamicBlockReferenceProperty d = Prop(br, l.Distance); if (d != null) d.Value = SectionCallout.DistanceFor(l, lengthPaper, k);
            bool crossed = SectionCallout.FlipFor(l, ang, wantLookInBlock);
            if (!string.IsNullOrEmpty(l.Flip))
            {
                DynamicBlockReferenceProperty f = Prop(br, l.Flip);
                if (f != null)
                {
                    object[] allowed = null;
                    try { allowed = f.GetAllowedValues(); } catch { }
                    // The second allowed value means crossed and the first means not crossed; a
                    // flip without exactly two values is left as it is.
                    if (allowed != null && allowed.Length == 2) f.Value = crossed ? allowed[1] : allowed[0];
                }
            }
            // The crossed result is returned even when the block has no flip parameter to show it.
            return crossed;
        }

        /// <summary>Set the block's visibility parameter to the state that matches the look.
        /// Returns the chosen state, or null when no visibility parameter offers one.</summary>
        public static string SetLook(BlockReference br, string look)
        {
            foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
            {
                // Only writable parameters whose name contains "visib" are tried; the first one
                // that offers a matching state is used.
                if (p.ReadOnly || p.PropertyName.IndexOf("visib", StringComparison.OrdinalIgnoreCase) < 0) continue;
                object[] allowed = null;
                try { allowed = p.GetAllowedValues(); } catch { }
                if (allowed == null) continue;
                string value = SectionMarks.LookFor(look, allowed.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture)));
                if (value == null) continue;
                // The allowed object is set rather than the string, so the property gets a value
                // of its own type.
                p.Value = allowed.First(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture) == value);
                return value;
            }
            return null;
        }
    }
}
