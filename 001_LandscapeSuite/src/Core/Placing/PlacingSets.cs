using LandscapeSuite.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    // SETS: a named GROUP of types in a FIXED arrangement, applied as ONE UNIT.
    //
    // WHAT A SET IS: an ordered list of members, each one a type placed once,
    // at a position and a turn expressed IN THE FRAME'S OWN AXES: the along
    // (direction of travel), the sideways (to either hand of it) and the turn.
    // The first member is the anchor; every other member is stored relative to
    // it, so the same set lands at a new point the same way it was drawn.
    //
    // A set shows in the library as a PlacingType with the id "set:"+Id and the
    // set's name.
    public sealed class SetMember
    {
        public string ItemId = "";
        public string Name = "";
        public string Size = "";
        public string Code = "";
        // kept only so an OLD drawing's sets still read
        public string Handle = "";
        /// <summary>
        /// Both offsets are kept in millimetres, so a set lays the same in drawings with different
        /// units.
        /// </summary>
        public double AlongMm;   // along the frame's direction, + in the direction of travel
        public double SideMm;   // sideways, + to the left of the direction of travel
        public double Turn;      // radians about vertical, in the frame's axes (0 = axes)
        public double RMm;       // the member's own clear radius (0 = unknown)
        public string Key { get { return PlacingType.KeyOf(ItemId, Size); } }
    }

    public sealed class PlacingSet
    {
        public string Id = "";
        public string Name = "";
        public List<SetMember> Members = new List<SetMember>();

        // the set's length along the frame: from the rearmost to the foremost
        // member's clear radius
        public double LengthMm {
            get {
                if(Members.Count == 0) return 0;
                // A negative radius counts as 0, so a member of unknown size adds only its point.
                double lo = Members.Min(m => m.AlongMm - Math.Max(0, m.RMm));
                double hi = Members.Max(m => m.AlongMm + Math.Max(0, m.RMm));
                return Math.Max(0, hi - lo);
            }
        }
        public string Words(string unit)
        {
            List<string> w = new List<string>();
            for(int i = 0; i < Members.Count; i++)
            {
                SetMember m = Members[i];
                string t = (m.Name + (String.IsNullOrWhiteSpace(m.Code) ? "" : " " + m.Code.Trim())).Trim();
                if(i == 0) w.Add(t); else
                {
                    // the first member is the anchor; the others are named by where they sit from it
                    string where = "at " + Signed(m.AlongMm, unit);
                    // A sideways offset of half a millimetre or less is left out of the words.
                    if(Math.Abs(m.SideMm) > 0.5) where += ", " + FurnitureShapes.Show(Math.Round(Math.Abs(m.SideMm)), unit) + (m.SideMm < 0 ? " back" : " in front");
                    w.Add(t + " " + where);
                }
            }
            return String.Join(" + ", w.ToArray());
        }
        private static string Signed(double mm, string unit)
        {
            return (mm < 0 ? "−" : "+") + FurnitureShapes.Show(Math.Round(Math.Abs(mm)), unit);
        }

        // the member CODES a set is: a member without a code is its name
        public string Codes()
        {
            return String.Join(" + ", Members.Select(m => String.IsNullOrWhiteSpace(m.Code) ? m.Name : m.Code.Trim()).ToArray());
        }
    }

    public static class PlacingSets
    {
        // the set LIBRARY of the project: lines of
        // id US name US members ( RS separated, each member's parts GS separated:
        // item id, name, size, along, side, turn, r, handle )
        public const string Key = "pj_place_sets";
        public const string IdPrefix = "set:";

        /// <summary>
        /// ASCII unit, record and group separators are used because they should not turn up in
        /// typed names; the text fields are also URI-escaped.
        /// </summary>
        private const char FieldSep = (char)31;
        private const char MemberSep = (char)30;
        private const char PartSep = (char)29;    // INSIDE a member: a slash would be ambiguous inside any size

        public static bool IsSet(PlacingType t)
        {
            return t != null && (t.ItemId ?? "").StartsWith(IdPrefix, StringComparison.Ordinal);
        }

        // the full position of one member, in the drawing's units: the frame's
        // point plus this member's along/side IN THE FRAME'S AXES (frame angle),
        // and the turn of the member in the drawing. mmPerUnit = millimetres
        // per drawing unit.
        public static double[] At(double x, double y, double angle, SetMember m, double mmPerUnit)
        {
            // A non-positive scale is treated as one millimetre per unit rather than dividing by
            // zero.
            double u = mmPerUnit > 0 ? 1 / mmPerUnit : 1;   // mm → drawing units
            double along = m.AlongMm * u, side = m.SideMm * u;
            double c = Math.Cos(angle), s = Math.Sin(angle);
            // Standard rotation by the frame angle: along 1000 mm with side 0 at angle π/2 and 1
            // mm per unit lands at (x, y+1000).
            return new[] { x + along * c - side * s, y + along * s + side * c, angle + m.Turn };
        }

        // build a set from real placed pieces: member 1 is the anchor, every
        // OTHER member is stored relative to it in the frame's axes
        public static PlacingSet Make(string name, IList<SetMember> placedInDrawingUnits, IList<double[]> xyTurn, double frameAngle, double mmPerUnit)
        {
            // The id is the first 12 hex digits of a new GUID.
            PlacingSet s = new PlacingSet { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Name = (name ?? "").Trim() };
            if(placedInDrawingUnits == null || xyTurn == null || placedInDrawingUnits.Count == 0) return s;
            double ax = xyTurn[0][0], ay = xyTurn[0][1];
            // The rotation is by minus the frame angle, the inverse of At, so Make and At undo
            // each other.
            double c = Math.Cos(-frameAngle), sn = Math.Sin(-frameAngle);
            // Only the pairs present in both lists are used; extra entries in either list are
            // ignored.
            for(int i = 0; i < placedInDrawingUnits.Count && i < xyTurn.Count; i++)
            {
                SetMember m = placedInDrawingUnits[i];
                double dx = xyTurn[i][0] - ax, dy = xyTurn[i][1] - ay;   // drawing units, relative to the anchor
                double along = dx * c - dy * sn, side = dx * sn + dy * c; // into the frame's axes
                s.Members.Add(new SetMember
                {
                    ItemId = m.ItemId, Name = m.Name, Size = m.Size ?? "", Code = m.Code ?? "", Handle = m.Handle ?? "",
                    AlongMm = Clean(along * mmPerUnit), SideMm = Clean(side * mmPerUnit),
                    Turn = Norm(xyTurn[i][2] - frameAngle),
                    RMm = m.RMm * mmPerUnit,
                });
            }
            return s;
        }
        /// <summary>
        /// Values within 1e-6 mm are snapped to 0, so the anchor stores as exactly 0 and not as a
        /// tiny float.
        /// </summary>
        private static double Clean(double mm) { return Math.Abs(mm) < 1e-6 ? 0 : Math.Round(mm, 3); }
        private static double Norm(double a)
        {
            while(a > Math.PI) a -= 2 * Math.PI;
            while(a <= -Math.PI) a += 2 * Math.PI;
            return Math.Abs(a) < 1e-9 ? 0 : a;
        }

        // persistence
        public static string Write(IEnumerable<PlacingSet> sets)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            Func<string, string> esc = Uri.EscapeDataString;
            return String.Join("\n", (sets ?? Enumerable.Empty<PlacingSet>()).Select(s =>
                esc(s.Id) + FieldSep + esc(s.Name) + FieldSep +
                String.Join(MemberSep.ToString(), s.Members.Select(m => String.Join(PartSep.ToString(),
                    esc(m.ItemId), esc(m.Name), esc(m.Size ?? ""),
                    m.AlongMm.ToString("R", ci), m.SideMm.ToString("R", ci), m.Turn.ToString("R", ci), m.RMm.ToString("R", ci), esc(m.Handle ?? ""))).ToArray())).ToArray());
        }
        public static List<PlacingSet> Read(string text)
        {
            List<PlacingSet> res = new List<PlacingSet>();
            CultureInfo ci = CultureInfo.InvariantCulture;
            Func<string, string> unesc = Uri.UnescapeDataString;
            Func<string, double> num = t => { double v; return double.TryParse(t, NumberStyles.Float, ci, out v) ? v : 0; };
            foreach(string line in (text ?? "").Split('\n'))
            {
                try
                {
                    string[] f = line.Trim('\r').Split(FieldSep);
                    // A line with fewer than three fields or an empty id is skipped; blank lines
                    // end up here.
                    if(f.Length < 3 || f[0].Length == 0) continue;
                    PlacingSet s = new PlacingSet { Id = unesc(f[0]), Name = unesc(f[1]) };
                    foreach(string mv in f[2].Split(MemberSep))
                    {
                        string[] q = mv.Split(PartSep);
                        // A member needs seven parts; the eighth, the handle, is optional so that
                        // older lines still read.
                        if(q.Length < 7) continue;
                        s.Members.Add(new SetMember { ItemId = unesc(q[0]), Name = unesc(q[1]), Size = unesc(q[2]),
                            AlongMm = num(q[3]), SideMm = num(q[4]), Turn = num(q[5]), RMm = num(q[6]), Handle = q.Length > 7 ? unesc(q[7]) : "" });
                    }
                    // A set left with no readable member is dropped.
                    if(s.Members.Count > 0) res.Add(s);
                }
                catch(Exception) { /* a bad line is one lost set, never every set */ }
            }
            return res;
        }

        public static List<PlacingSet> All()
        {
            try { return Read(Db.GetSetting(Key)); }
            catch (Exception ex) { Fault.Note("PlacingSets.All — the project's sets were not read", ex); return new List<PlacingSet>(); }
        }
        public static void Keep(PlacingSet s)
        {
            if(s == null || s.Members.Count == 0) return;
            List<PlacingSet> all = All();
            // Saving replaces any set with the same name (ignoring case) or the same id, so names
            // stay unique in the library.
            all.RemoveAll(x => String.Equals(x.Name, s.Name, StringComparison.OrdinalIgnoreCase) || x.Id == s.Id);
            all.Add(s);
            // Unlike All, a failing write is not caught here and reaches the caller.
            Db.SetSetting(Key, Write(all));
        }
        public static bool Remove(string name)
        {
            List<PlacingSet> all = All();
            // The name is trimmed to match the way Make trims it.
            int n = all.RemoveAll(x => String.Equals(x.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if(n > 0) Db.SetSetting(Key, Write(all));
            return n > 0;
        }

        public static PlacingSet Of(PlacingType t)
        {
            if(!IsSet(t)) return null;
            string id = t.ItemId.Substring(IdPrefix.Length);
            return All().FirstOrDefault(s => s.Id == id);
        }

        // the library row of a set: each member takes the code codeOf gives,
        // keeping its stored one where that gives none
        public static PlacingType TypeOf(PlacingSet s, Func<string, string, string> codeOf)
        {
            foreach(SetMember m in s.Members)
            {
                string code = null;
                // A codeOf that throws counts as giving no code, so the stored code stays.
                try { code = codeOf == null ? null : codeOf(m.ItemId, m.Size); } catch { code = null; }
                // This writes the code into the set's members themselves, so it also changes the
                // set the caller passed in.
                if(!String.IsNullOrWhiteSpace(code)) m.Code = code.Trim();
            }
            return new PlacingType { ItemId = IdPrefix + s.Id, Name = s.Name, Size = "", Code = s.Codes(),
                Domain = "set", SpreadWhy = "A set of " + s.Members.Count + ": each piece as it was drawn.",
                OpeningMm = s.LengthMm };
        }
        public static List<PlacingType> Types(Func<string, string, string> codeOf)
        {
            return All().Select(s => TypeOf(s, codeOf)).ToList();
        }

        // what drawing the set n times adds, per member code (or name)
        public static string Adds(PlacingSet s, int sets)
        {
            // Members are grouped by code, falling back to name: two members with code "K1" drawn
            // three times give "K1 +6".
            return String.Join(" · ", s.Members.GroupBy(m => string.IsNullOrWhiteSpace(m.Code) ? m.Name : m.Code.Trim()).Select(g =>
                g.Key + " +" + (g.Count() * sets).ToString(CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
