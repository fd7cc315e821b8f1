/*
 * Keeps each laid car park on the plan as one JSON text, stored in an Xrecord inside a named
 * dictionary and keyed by the record's Id. Of builds the record from a result's kept layout.
 * ToJson and FromJson turn it into text and back, writing every number in invariant round-trip
 * form, and on reading, a missing key falls back to a default. Write splits the text into text
 * values and replaces any entry with the same Id. Read, ReadAll and NextName reassemble those
 * values and parse them, all within the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// What a laid parking area remembers on the plan: the regime it was laid under, the layout
    /// that was kept, what was asked for and the counts, stored as JSON in a named dictionary.
    /// </summary>
    public sealed class CarParkRecord
    {
        /// <summary>
        /// Key of the sub-dictionary under the named objects dictionary. Write creates it on first
        /// use, while DictOf returns null when it is absent.
        /// </summary>
        public const string Dict = "LS_CARPARK";
        /// <summary>
        /// Of stamps EngineNow here. A record without an "engine" key reads back as 0.
        /// </summary>
        public int Engine;
        public const int EngineNow = 12;

        /// <summary>Version of the record's own shape.</summary>
        public int V = 1;
        /// <summary>
        /// Also the entry key inside the dictionary. Writing a record with an Id already present
        /// replaces that entry, and Read returns null for an empty Id.
        /// </summary>
        public string Id = "";
        /// <summary>
        /// NextName compares these names case-insensitively.
        /// </summary>
        public string Name = "";
        public string ProjectId = "";
        public string ProfileId = "";
        public string ProfileName = "";
        /// <summary>The regime's numbers as they were on the day, since a user's regime is
        /// editable.</summary>
        public string ProfileJson = "";
        /// <summary>
        /// NoSite tests this against the exact strings "Kerb Row" and "Lay-by".
        /// </summary>
        public string Layout = "";
        public string Way = "";
        /// <summary>Direction the layout was laid at, in degrees.</summary>
        public double ThetaDeg;
        public int Angle;
        public bool Loop;
        public int Phase;
        /// <summary>
        /// Std, Acc, Ev, Fam, Islands, Turn and Skipped are copied from the kept layout's counts by
        /// Of. Each is written under its own key and reads back as 0 when absent.
        /// </summary>
        public int Std;
        public int Acc;
        public int Ev;
        public int Fam;
        public int Par;
        public int Islands;
        public int Turn;
        public int Skipped;
        public double LineMm;
        /// <summary>What was asked for, as it now stands.</summary>
        public CarParkSpec Spec = new CarParkSpec();
        /// <summary>Drawing units to millimetres, carried so the area can be restated rather
        /// than looked up.</summary>
        public double MmPerUnit = 1;
        /// <summary>Length of the striped zone's lines in millimetres: 0 when the layout has no
        /// striped zone, -1 when the record does not say.</summary>
        public double StripesMm = -1;
        /// <summary>
        /// Handles are joined with single spaces under "handles" and split on spaces when read,
        /// with empty entries dropped.
        /// </summary>
        public string FrameHandle = "";
        public List<string> Handles = new List<string>();
        public string LaidUtc = "";

        /// <summary>No double is formatted under the operator's own culture — a record on disk is
        /// parsed back under any settings.</summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A kerb row or a lay-by has no site outline of its own.</summary>
        public bool NoSite => Layout == "Kerb Row" || Layout == "Lay-by";

        /// <summary>Builds the record for the layout a result kept.</summary>
        public static CarParkRecord Of(CarParkResult res, string id, string name, string projectId, double mmPerUnit)
        {
            // StripesMm is measured only when the kept layout's zone mark is "Stripes" and is 0
            // otherwise, so a record built here never holds the -1 "does not say" value.
            CarParkLayout k = res.Kept;
            return new CarParkRecord
            {
                Id = id,
                Name = name,
                ProjectId = projectId ?? "",
                ProfileId = res.Profile.Id,
                ProfileName = res.Profile.Name,
                ProfileJson = res.Profile.ToJson(),
                Layout = k.Name,
                Way = k.Way,
                ThetaDeg = k.ThetaDeg,
                Angle = k.Angle,
                Loop = k.Loop,
                Phase = k.Phase,
                Spec = res.Spec.Copy(),
                Std = k.C.Std,
                Acc = k.C.Acc,
                Ev = k.C.Ev,
                Fam = k.C.Fam,
                Islands = k.C.Islands,
                Turn = k.C.Turn,
                Skipped = k.C.Skipped,
                LineMm = k.C.LineMm,
                MmPerUnit = mmPerUnit,
                StripesMm = k.ZoneMark == "Stripes"
                    ? CarParkZone.Length(CarParkCount.ZoneQuads(k.Pieces), k.StripeEvery, k.StripeDeg)
                    : 0,
                LaidUtc = Iso.Second(DateTime.UtcNow),
                Engine = EngineNow,
            };
        }

        // ---- Code store -------------------------------------------------

        public string ToJson()
        {
            // Written by hand. Each Num call ends with a comma, which is why the last property is
            // written with false just before the closing brace.
            var sb = new StringBuilder("{");
            Num(sb, "v", V);
            Num(sb, "engine", Engine);
            Json.Prop(sb, "id", Id, true);
            Json.Prop(sb, "name", Name, true);
            Json.Prop(sb, "project", ProjectId, true);
            Json.Prop(sb, "profile_id", ProfileId, true);
            Json.Prop(sb, "profile_name", ProfileName, true);
            Json.Str(sb, "profile");
            // The profile is embedded as a nested JSON object, not a quoted string. An empty
            // ProfileJson becomes {} so the output stays valid JSON.
            sb.Append(':').Append(string.IsNullOrEmpty(ProfileJson) ? "{}" : ProfileJson).Append(',');
            Json.Prop(sb, "layout", Layout, true);
            Json.Prop(sb, "way", Way, true);
            Num(sb, "theta", ThetaDeg);
            Num(sb, "angle", Angle);
            Num(sb, "loop", Loop ? 1 : 0);
            Num(sb, "phase", Phase);
            // A point list becomes one string of "x,y" pairs, built by Pts.
            Json.Prop(sb, "site", Pts(Spec.Site), true);
            // The arc outline is written only with at least three points, and its bulges are
            // written one per point, space-separated. FromJson restores it only when both counts
            // match.
            if (Spec.SiteArcs != null && Spec.SiteArcs.Pts.Count >= 3)
            {
                Json.Prop(sb, "site_arcs", Pts(Spec.SiteArcs.Pts), true);
                Json.Prop(sb, "site_bulges", string.Join(" ",
                    Spec.SiteArcs.Bulges.Select(b => b.ToString("R", CultureInfo.InvariantCulture))), true);
            }
            // Holes form a JSON array with one point string per hole, in the same order as
            // Spec.Holes.
            sb.Append("\"holes\":[");
            for (int i = 0; i < Spec.Holes.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Json.Str(sb, Pts(Spec.Holes[i]));
            }
            sb.Append("],");
            // The entry is always two points. FromJson restores it only when exactly two pairs
            // parse.
            Json.Prop(sb, "entry", Pts(new[] { Spec.EntryA, Spec.EntryB }), true);
            // An empty string means no door. On reading, a door is set only when exactly one point
            // parses.
            Json.Prop(sb, "door", Spec.Door.HasValue ? Pts(new[] { Spec.Door.Value }) : "", true);
            Num(sb, "every", Spec.IslandsEvery);
            Json.Prop(sb, "island_kind", Spec.IslandKind, true);
            Num(sb, "strip", Spec.StripMm);
            Num(sb, "strip_every", Spec.StripEvery);
            // Any value other than "None" is stored as "Painted", and FromJson applies the same
            // rule.
            Json.Prop(sb, "lone_island", Spec.LoneIsland == "None" ? "None" : "Painted", true);
            Json.Prop(sb, "aisle_edges", Spec.AisleEdges ?? "", true);
            Json.Prop(sb, "bend_middle", Spec.BendMiddle ?? "", true);
            Json.Prop(sb, "screens", Pts(Spec.Screens ?? new List<LayPt>()), true);
            Num(sb, "acc_ask", Spec.Accessible);
            Num(sb, "ev_ask", Spec.Ev);
            Num(sb, "fam_ask", Spec.Family);
            Num(sb, "angle_ask", Spec.Angle);
            Json.Prop(sb, "force", Spec.Force, true);
            Num(sb, "std", Std);
            Num(sb, "acc", Acc);
            Num(sb, "ev", Ev);
            Num(sb, "fam", Fam);
            Num(sb, "par", Par);
            Num(sb, "islands", Islands);
            Num(sb, "turn", Turn);
            Num(sb, "skipped", Skipped);
            Num(sb, "line_mm", LineMm);
            Num(sb, "stripes_mm", StripesMm);
            Num(sb, "mm_per_unit", MmPerUnit);
            Json.Prop(sb, "frame", FrameHandle, true);
            Json.Prop(sb, "laid", LaidUtc, true);
            Json.Prop(sb, "handles", string.Join(" ", Handles), false);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for blank text, for text Json.Parse rejects (the exception is noted), and
        /// for a node without properties. Otherwise it never fails on a missing key.
        /// </summary>
        public static CarParkRecord FromJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            Json.Node j;
            try { j = Json.Parse(text); } catch (Exception ex) { Fault.Note("CarParkRecord.FromJson", ex); return null; }
            if (j == null || j.Props == null) return null;
            // A missing number reads as 0 unless D is given a default. For example, an absent
            // "stripes_mm" reads as -1, meaning the record does not say.
            var r = new CarParkRecord
            {
                V = (int)D(j, "v"),
                Id = T(j, "id"),
                Name = T(j, "name"),
                ProjectId = T(j, "project"),
                ProfileId = T(j, "profile_id"),
                ProfileName = T(j, "profile_name"),
                Layout = T(j, "layout"),
                Way = T(j, "way"),
                ThetaDeg = D(j, "theta"),
                Angle = (int)D(j, "angle"),
                Loop = D(j, "loop") != 0,
                Phase = (int)D(j, "phase"),
                Std = (int)D(j, "std"),
                Acc = (int)D(j, "acc"),
                Ev = (int)D(j, "ev"),
                Fam = (int)D(j, "fam"),
                Par = (int)D(j, "par"),
                Islands = (int)D(j, "islands"),
                Turn = (int)D(j, "turn"),
                Skipped = (int)D(j, "skipped"),
                LineMm = D(j, "line_mm"),
                StripesMm = D(j, "stripes_mm", -1),
                MmPerUnit = D(j, "mm_per_unit"),
                FrameHandle = T(j, "frame"),
                LaidUtc = T(j, "laid"),
                Engine = (int)D(j, "engine"),
            };
            // The stored profile node is written back out through CarParkProfile.Write, so
            // ProfileJson holds that writer's form of the nested object.
            Json.Node pj = j["profile"];
            if (pj != null) { var sb = new StringBuilder(); CarParkProfile.Write(sb, pj); r.ProfileJson = sb.ToString(); }
            r.Spec.Site = Unpts(T(j, "site"));
            List<LayPt> sa = Unpts(T(j, "site_arcs"));
            // The bulges string splits on spaces into one token per bulge, in the order ToJson
            // wrote them.
            string[] sb2 = T(j, "site_bulges").Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            // With fewer than three arc points, or a bulge count that differs from the point
            // count, SiteArcs keeps whatever the new CarParkSpec starts with.
            if (sa.Count >= 3 && sb2.Length == sa.Count)
                r.Spec.SiteArcs = new CarParkIslandBlock.Rounded
                    { Pts = sa, Bulges = sb2.Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToList() };
            Json.Node hs = j["holes"];
            if (hs != null && hs.Items != null)
                foreach (Json.Node h in hs.Items) r.Spec.Holes.Add(Unpts(h.Text));
            List<LayPt> ent = Unpts(T(j, "entry"));
            if (ent.Count == 2) { r.Spec.EntryA = ent[0]; r.Spec.EntryB = ent[1]; }
            List<LayPt> dn = Unpts(T(j, "door"));
            if (dn.Count == 1) r.Spec.Door = dn[0];
            // IslandsEvery, Accessible and Angle default to -1 when absent, while Ev and Family
            // default to 0.
            r.Spec.IslandsEvery = (int)D(j, "every", -1);
            r.Spec.IslandKind = T(j, "island_kind");
            r.Spec.StripMm = D(j, "strip");
            // A negative stored stripe spacing reads as 0.
            r.Spec.StripEvery = Math.Max(0, (int)D(j, "strip_every"));
            r.Spec.LoneIsland = T(j, "lone_island") == "None"
                ? "None" : "Painted";
            string ae = T(j, "aisle_edges"), bm = T(j, "bend_middle");
            // ToJson writes "" for a null value, so an empty value here is read back as "None" for
            // aisle edges and "Divider" for the bend middle.
            r.Spec.AisleEdges = string.IsNullOrEmpty(ae) ? "None" : ae;
            r.Spec.BendMiddle = string.IsNullOrEmpty(bm) ? "Divider" : bm;
            r.Spec.Screens = Unpts(T(j, "screens"));
            r.Spec.Accessible = (int)D(j, "acc_ask", -1);
            r.Spec.Ev = (int)D(j, "ev_ask");
            r.Spec.Family = (int)D(j, "fam_ask");
            r.Spec.Angle = (int)D(j, "angle_ask", -1);
            r.Spec.Force = T(j, "force");
            foreach (string h in T(j, "handles").Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries)) r.Handles.Add(h);
            return r;
        }

        /// <summary>
        /// The regime this area was laid under, rebuilt from the record itself.
        /// </summary>
        public CarParkProfile Profile()
        {
            // The regime comes from the copy frozen in the record, so later edits to the user's
            // regime do not change what this returns.
            return CarParkProfile.FromJson(ProfileJson, ProfileId, ProfileName);
        }

        // ---- private ----

        static void Num(StringBuilder sb, string k, double v)
        { Json.Str(sb, k); sb.Append(':').Append(v.ToString("R", Inv)).Append(','); }

        /// <summary>
        /// Yields "" for a missing key or a node without text, so callers can Split the result
        /// without a null check.
        /// </summary>
        static string T(Json.Node n, string k) { Json.Node c = n[k]; return c != null && c.Text != null ? c.Text : ""; }

        /// <summary>
        /// Parses with the invariant culture and the Float style, so "1e3" reads as 1000. A
        /// missing, non-text or unparseable value yields dflt.
        /// </summary>
        static double D(Json.Node n, string k, double dflt = 0)
        {
            Json.Node c = n[k]; double v;
            return c != null && c.Text != null && double.TryParse(c.Text, System.Globalization.NumberStyles.Float,
                                                                  Inv, out v)
                ? v : dflt;
        }

        /// <summary>
        /// Writes points as "x,y" pairs separated by single spaces in round-trip form. For example,
        /// points (1.5, -2) and (0, 3) give "1.5,-2 0,3".
        /// </summary>
        static string Pts(IEnumerable<LayPt> pts)
        {
            var sb = new StringBuilder();
            foreach (LayPt p in pts)
            { if (sb.Length > 0) sb.Append(' '); sb.Append(p.X.ToString("R", Inv)).Append(',')
              .Append(p.Y.ToString("R", Inv)); }
            return sb.ToString();
        }

        /// <summary>
        /// Tokens that are not exactly two comma-separated numbers are skipped, so the list can be
        /// shorter than what was written. This is why callers check counts.
        /// </summary>
        static List<LayPt> Unpts(string s)
        {
            var list = new List<LayPt>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string tok in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] c = tok.Split(',');
                double x, y;
                if (c.Length == 2 && double.TryParse(c[0], System.Globalization.NumberStyles.Float, Inv, out x)
                    && double.TryParse(c[1], System.Globalization.NumberStyles.Float, Inv, out y))
                    list.Add(new LayPt(x, y));
            }
            return list;
        }

        // ---- Tied to the plan: a dictionary of small code-store records ----

        public static void Write(Database db, Transaction tr, CarParkRecord r)
        {
            // The named objects dictionary is opened for read and upgraded only when the
            // sub-dictionary has to be created.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary d;
            if (nod.Contains(Dict)) d = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
            else { nod.UpgradeOpen(); d = new DBDictionary(); nod.SetAt(Dict, d); tr.AddNewlyCreatedDBObject(d, true); }
            // The same Id is being written again, so the old entry is detached before the new one
            // takes its place.
            if (d.Contains(r.Id))
            {
                ObjectId old = d.Remove(r.Id);
                // A rewrite must take the superseded record with it: a dictionary item removed
                // and never erased is still in the database.
                try { if (!old.IsNull && !old.IsErased) tr.GetObject(old, OpenMode.ForWrite).Erase(); }
                catch (Exception ex) { Fault.Note("CarParkRecord.Write — the old record was not erased", ex); }
            }
            // The JSON goes into 1000-character pieces, each stored as a Text value. FromXrecord
            // joins them back in order.
            var rb = new ResultBuffer();
            foreach (string chunk in BorderRecord.Chunks(r.ToJson(), 1000))
                rb.Add(new TypedValue((int)DxfCode.Text, chunk));
            var xr = new Xrecord { Data = rb };
            // The new Xrecord is registered with the transaction after SetAt, so it is committed
            // or discarded along with the caller's transaction.
            d.SetAt(r.Id, xr); tr.AddNewlyCreatedDBObject(xr, true);
        }

        /// <summary>
        /// Returns null when the dictionary does not exist, the Id is empty, or no entry has that
        /// Id.
        /// </summary>
        public static CarParkRecord Read(Database db, Transaction tr, string id)
        {
            DBDictionary d = DictOf(db, tr);
            if (d == null || string.IsNullOrEmpty(id) || !d.Contains(id)) return null;
            return FromXrecord(tr.GetObject(d.GetAt(id), OpenMode.ForRead) as Xrecord);
        }

        /// <summary>
        /// Entries that are not Xrecords, or whose text does not parse, are skipped silently.
        /// </summary>
        public static List<CarParkRecord> ReadAll(Database db, Transaction tr)
        {
            var list = new List<CarParkRecord>();
            DBDictionary d = DictOf(db, tr);
            if (d == null) return list;
            foreach (DBDictionaryEntry e in d)
            {
                CarParkRecord r = FromXrecord(tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord);
                if (r != null) list.Add(r);
            }
            return list;
        }

        /// <summary>The first name of the form P-n that no record on the plan uses yet.</summary>
        public static string NextName(Database db, Transaction tr)
        {
            // With names P-1 and P-3 taken, the loop returns P-2. Because the comparison ignores
            // case, "p-2" would also block P-2.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CarParkRecord r in ReadAll(db, tr)) used.Add(r.Name);
            // Ends because the set of used names is finite.
            for (int n = 1; ; n++)
            {
                string cand = "P-" + n;
                if (!used.Contains(cand)) return cand;
            }
        }

        /// <summary>
        /// A read-only lookup that never creates the dictionary, unlike Write.
        /// </summary>
        static DBDictionary DictOf(Database db, Transaction tr)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains(Dict)) return null;
            return tr.GetObject(nod.GetAt(Dict), OpenMode.ForRead) as DBDictionary;
        }

        /// <summary>
        /// Only Text values are joined; values with other type codes are ignored.
        /// </summary>
        static CarParkRecord FromXrecord(Xrecord xr)
        {
            if (xr == null || xr.Data == null) return null;
            var sb = new StringBuilder();
            foreach (TypedValue val in xr.Data)
                if (val.TypeCode == (int)DxfCode.Text) sb.Append(val.Value as string);
            return FromJson(sb.ToString());
        }
    }
}
