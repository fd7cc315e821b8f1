using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    // Each bay is one saved block, named after its shape.
    public static class CarParkBayBlock
    {
        public const string Prefix = "SS-PK-Bay-";
        public const string PickLayer = "L-PARK-PICK";
        private const string Head = "LSBAY1";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ── The shape of a corner list, in the bay's own coords (mm) ──
        // ABCD: a = first corner, b along the front edge, d back off the
        // start corner.

        public sealed class Shape
        {
            public List<LayPt> Abcd = new List<LayPt>();   // a,b,c,d
            public LayPt Origin;                           // world corner the block sits on
            public double Rot;                             // rad, how the block is turned
            public bool Flip;                              // back is on the other side of the front edge
        }

        static LayPt Sub(LayPt a, LayPt b) { return new LayPt(a.X - b.X, a.Y - b.Y); }

        static double Dot(LayPt a, LayPt b) { return a.X * b.X + a.Y * b.Y; }

        // Puts the picked corners into the bay's own frame.
        public static Shape Canon(IList<LayPt> q)
        {
            if (q == null || q.Count < 4) return null;
            LayPt e1 = Sub(q[1], q[0]);
            double len = Math.Sqrt(Dot(e1, e1));
            if (!(len > 1e-6)) return null;
            LayPt u = new LayPt(e1.X / len, e1.Y / len);
            LayPt n = new LayPt(-u.Y, u.X);
            var s = new Shape();
            // which side is d on? a=0,b=1,d=3,c=2
            bool back0 = Dot(Sub(q[3], q[0]), n) < 0;
            int[] order;
            if (back0)
            {
                s.Flip = true;
                s.Origin = q[1];
                // When flipped, b becomes the origin and the front direction is reversed, which
                // puts the back on the positive local Y side again; both u and n must be rebuilt,
                // or local Y comes out negative.
                u = new LayPt(-u.X, -u.Y);
                n = new LayPt(-u.Y, u.X);
                // With input corners a,b,c,d at indices 0,1,2,3, the flipped order is b,a,d,c, so
                // local a and b swap and c and d swap.
                order = new[] { 1, 0, 3, 2 };     // b,a,d,c -> a,b,c,d
            }
            else
            {
                s.Origin = q[0];
                order = new[] { 0, 1, 2, 3 };
            }
            // Rot is taken from u after any flip, so World can turn the local corners back with
            // the same origin and angle.
            s.Rot = Math.Atan2(u.Y, u.X);
            Func<LayPt, LayPt> loc = p =>
            {
                LayPt v = Sub(p, s.Origin);
                // Local X is the distance along the front edge and local Y the distance back from
                // it, both rounded to hundredths so the names and comments stay stable.
                return new LayPt(R(Dot(v, u)), R(Dot(v, n)));
            };
            foreach (int k in order)
                s.Abcd.Add(loc(q[k]));
            return s;
        }

        // Rebuild the drawn corners from the block's local ones + where it sits
        public static System.Collections.Generic.List<LayPt> World(IList<LayPt> abcd, LayPt origin, double rot, bool flip)
        {
            double cs = Math.Cos(rot), sn = Math.Sin(rot);
            Func<LayPt, LayPt> back = p => new LayPt(origin.X + p.X * cs - p.Y * sn, origin.Y + p.X * sn + p.Y * cs);
            // The names here do not follow the Abcd labels: d is set from abcd[2] and _ from
            // abcd[3], so the lists below hold abcd in the order 0,1,2,3, or 1,0,3,2 when flipped.
            LayPt a = back(abcd[0]), b = back(abcd[1]), d = back(abcd[2]), _ = back(abcd[3]);
            return flip ? new System.Collections.Generic.List<LayPt> { b, a, _, d } : new System.Collections.Generic.List<LayPt> { a, b, d, _ };
        }

        public static string Kind(IList<LayPt> abcd)
        {
            // The two side edges run a to d and b to c; the bay counts as "rect" only when they
            // match within 1 mm and the side runs straight back with local X near 0.
            LayPt e1 = Sub(abcd[3], abcd[0]), e2 = Sub(abcd[2], abcd[1]);
            bool parallel = Math.Abs(e1.X - e2.X) <= 1 && Math.Abs(e1.Y - e2.Y) <= 1;
            // A bay whose sides are parallel but lean over, such as 2500 x 5000 sheared 800
            // sideways, is "skew".
            if (parallel && Math.Abs(e1.X) <= 1) return "rect";
            return parallel ? "skew" : "fan";
        }

        // Only letters and digits in the name (RULE Park-217)
        public static string TypeWord(string typeName)
        {
            var sb = new StringBuilder();
            foreach (char ch in (typeName ?? "").Trim())
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
            // Runs of anything other than letters and digits become dashes, and leading or
            // trailing dashes are removed, so "  Std bay; " gives "Std-bay", and a name with
            // nothing left gives "Bay".
            string w = sb.ToString().Trim('-');
            return w.Length == 0 ? "Bay" : w;
        }

        // SS-PK-Bay-<type>-<key>  RULE Park-222
        public static string Name(string typeName, IList<LayPt> abcd, bool openBack)
        {
            string kind = Kind(abcd);
            string key;
            // Width is b minus a along the front edge and length is d's local Y; both only make
            // sense with the canonical local corners from Canon.
            double w = abcd[1].X - abcd[0].X, l = abcd[3].Y - abcd[0].Y;
            if (kind == "rect") key = R(w).ToString(Inv) + "x" + R(l).ToString(Inv);
            else if (kind == "skew") key = R(w).ToString(Inv) + "x" + R(l).ToString(Inv) + "-S" + R(abcd[3].X).ToString(Inv);
            else key = "F" + Hash(Quad(abcd));
            // The "-B" suffix keeps open-back bays apart from closed ones of the same size,
            // because the two are drawn differently.
            return Prefix + TypeWord(typeName) + "-" + key + (openBack ? "-B" : "");
        }

        // The four corners as one string, in the order given.
        static string Quad(IList<LayPt> abcd)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(R(abcd[i].X).ToString(Inv)).Append(',').Append(R(abcd[i].Y).ToString(Inv));
            }
            return sb.ToString();
        }

        // The block's comment: the head, the corners, then the look.
        public static string Comment(IList<LayPt> abcd, string look)
        {
            // The corners come first, just after the head, so ParseQuad and LookOf can find them
            // at a fixed offset; look strings have their ';' replaced upstream.
            return Head + ";q=" + Quad(abcd) + ";" + look;
        }

        public static string ShortHash(string s) { return Hash(s); }

        static string Hash(string s)
        {
            unchecked
            {
                // This is 32-bit FNV-1a over UTF-16 chars, with the multiply allowed to wrap; the
                // result is always eight lowercase hex digits.
                uint h = 2166136261;
                foreach (char c in s) { h = (h ^ c) * 16777619; }
                return h.ToString("x8", Inv);
            }
        }

        // What to sew for an outline, in draw order: closed keeps the drawn order,
        // an open one leaves a single edge out.
        public static System.Collections.Generic.List<LayPt> Drawn(IList<LayPt> abcd, bool closed, bool openBack)
        {
            return closed
                ? new System.Collections.Generic.List<LayPt> { abcd[0], abcd[1], abcd[2], abcd[3] }
                : (openBack
                    ? new System.Collections.Generic.List<LayPt> { abcd[3], abcd[0], abcd[1], abcd[2] }   // back edge left out
                    : new System.Collections.Generic.List<LayPt> { abcd[0], abcd[3], abcd[2], abcd[1] }); // front edge left out
        }

        public static string Look(CarParkType t, bool openBack, string surfaceLook = "")
        {
            if (t == null) return "";
            // "R" formatting round-trips the double, so the same type gives the same look string
            // and therefore the same comment.
            string x = "l=" + t.LineMm.ToString("R", Inv) + ";c=" + (t.LineClosed ? 1 : 0) + ";m=" + t.Mark +
                ";w=" + (t.Word ?? "").Replace(";", ",") + ";b=" + (openBack ? 1 : 0);
            // only said when drawn, so every bay saved before this is unchanged
            if (!string.IsNullOrEmpty(t.Surface))
                x += ";s=" + t.Surface.Replace(";", ",") + ";ts=" + (t.TrueSize ? 1 : 0);
            if (t.Border == "Head" || t.Border == "Around")
                x += ";bd=" + t.Border + "/" + (t.BorderItem ?? "").Replace(";", ",") + "/" + t.BorderCorner
                    + "/" + t.BorderCurves + "/" + (t.TrueSize ? "u2" : "h2")
                    + (t.Border == "Around" && CarParkType.SharedOf(t.BorderShared) != "Centred"
                        ? "/sh=" + CarParkType.SharedOf(t.BorderShared) : "");
            if (t.Stop)
                x += ";st=" + t.StopMm.ToString("R", Inv) + "/" + (t.StopItem ?? "").Replace(";", ",").Replace("/", "\\");
            if (!string.IsNullOrEmpty(surfaceLook)) x += ";" + surfaceLook.Replace(";", ",");
            return x;
        }

        // Reads the block's local corners back from its comment.
        public static System.Collections.Generic.List<LayPt> ParseQuad(string comment)
        {
            if (string.IsNullOrEmpty(comment) || !comment.StartsWith(Head + ";q=", StringComparison.Ordinal)) return null;
            // Skips the head and ";q=" (three characters), which leaves eight comma-separated
            // numbers, ending at the next ';' or at the end of the string.
            int from = Head.Length + 3;
            int to = comment.IndexOf(';', from);
            string[] p = (to < 0 ? comment.Substring(from) : comment.Substring(from, to - from)).Split(',');
            if (p.Length != 8) return null;
            var quad = new System.Collections.Generic.List<LayPt>();
            for (int i = 0; i < 8; i += 2)
            {
                if (!double.TryParse(p[i], System.Globalization.NumberStyles.Float, Inv, out double x)
                    || !double.TryParse(p[i + 1], System.Globalization.NumberStyles.Float, Inv, out double y)) return null;
                quad.Add(new LayPt(x, y));
            }
            return quad;
        }
        public static string LookOf(string comment)
        {
            if (string.IsNullOrEmpty(comment) || !comment.StartsWith(Head + ";q=", StringComparison.Ordinal)) return "";
            int sc = comment.IndexOf(';', Head.Length + 3);
            // Returns everything after the corner list, or an empty string when the comment holds
            // no look.
            return sc < 0 ? "" : comment.Substring(sc + 1);
        }

        public static bool OpenBack(CarParkType t)
        {
            return t != null && (t.Role == "par" || t.Id == "cpt-bay-parallel");
        }

        // Rounds to hundredths; a negative zero comes out as 0.
        internal static double R(double v) { double r = Math.Round(v, 2); return r == 0 ? 0 : r; }

        // The stop's catalogue item, the way the comment stores it (width/item).
        public static bool StopOf(string comment, out string item)
        {
            item = "";
            foreach (string part in LookOf(comment).Split(';'))
            {
                if (!part.StartsWith("st=", StringComparison.Ordinal)) continue;
                int sl = part.IndexOf('/');
                // The stored ',' is turned back into ';', so an item that really contained ','
                // comes back as ';'.
                item = sl < 0 ? "" : part.Substring(sl + 1).Replace("\\", "/").Replace(",", ";");
                return true;
            }
            return false;
        }

        // The corners in world millimetres, as the bay block's placed, in draw order.
        public static System.Collections.Generic.List<LayPt> SidesOf(Transaction tr, BlockReference br, double mmPerU)
        {
            if (br == null) return null;
            try
            {
                var def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                var local = def == null ? null : ParseQuad(def.Comments);
                if (local == null) return null;
                // A scale of zero or below is treated as one drawing unit per millimetre.
                if (mmPerU <= 0) mmPerU = 1;
                // This is a plain substring test on the whole look, so any part whose text ends in
                // "b=1" also counts.
                bool back = LookOf(def.Comments).Contains("b=1");
                Matrix3d m = br.BlockTransform;
                var world = new System.Collections.Generic.List<LayPt>();
                foreach (LayPt p in local)
                {
                    // BlockTransform applies the insert point, rotation and scale, so the output
                    // follows whatever placement the reference has now.
                    Point3d w = new Point3d(p.X, p.Y, 0).TransformBy(m);
                    world.Add(new LayPt(w.X * mmPerU, w.Y * mmPerU)); // mm
                }
                // the order the widget sews, so open and closed forms line up
                return Drawn(world, false, back);
            }
            catch (System.Exception ex) { Fault.Note(nameof(CarParkBayBlock) + ".SidesOf", ex); return null; }
        }

        public static System.Collections.Generic.List<LayPt> QuadOf(Transaction tr, BlockReference br, double mmPerU, bool flip)
        {
            if (br == null) return null;
            try
            {
                var def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                var local = def == null ? null : ParseQuad(def.Comments);
                if (local == null) return null;
                if (mmPerU <= 0) mmPerU = 1;
                Matrix3d m = br.BlockTransform;
                var world = new System.Collections.Generic.List<LayPt>();
                foreach (LayPt p in local)
                {
                    Point3d w = new Point3d(p.X, p.Y, 0).TransformBy(m);
                    world.Add(new LayPt(w.X * mmPerU, w.Y * mmPerU)); // mm
                }
                // a flipped bay swaps a with b and c with d
                return flip ? new System.Collections.Generic.List<LayPt> { world[1], world[0], world[3], world[2] } : new System.Collections.Generic.List<LayPt> { world[0], world[1], world[2], world[3] };
            }
            catch (System.Exception ex) { Fault.Note(nameof(CarParkBayBlock) + ".QuadOf", ex); return null; }
        }
    }
}
