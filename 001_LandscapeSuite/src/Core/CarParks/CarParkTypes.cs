using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>Built-in parking stall types — the bay and island types that ship with the program. These are seeds, stored as data:
    /// every bound item carries a type id, and drawing derives its marking and kerb from the type it resolves to.</summary>
    public static class CarParkTypes
    {
        /// <summary>
        /// Ids are stored against bound items and saved jobs, so changing any of these strings
        /// leaves those items resolving to their role's default.
        /// </summary>
        public const string Standard = "cpt-bay-standard";
        public const string Accessible = "cpt-bay-accessible";
        public const string Ev = "cpt-bay-ev";
        public const string Family = "cpt-bay-family";
        public const string Parallel = "cpt-bay-parallel";
        public const string Planting = "cpt-isl-planting";
        public const string Paving = "cpt-isl-paving";
        public const string Painted = "cpt-isl-painted";

        /// <summary>A role belongs to the bay roles.</summary>
        public static bool IsBay(string role) { return role != null && BayRoles.Contains(role); }
        /// <summary>An island's role — an island, an end island, an offer island, or a protective strip.</summary>
        public static bool IsIsland(string role) { return role != null && IslandRoles.Contains(role); }

        /// <summary>
        /// The comparison is ordinal, so a role matches only in exact case; "Bay" is neither a bay
        /// nor an island.
        /// </summary>
        static readonly HashSet<string> BayRoles = new HashSet<string>(StringComparer.Ordinal) { "bay", "acc", "ev", "fam", "par" };
        static readonly HashSet<string> IslandRoles = new HashSet<string>(StringComparer.Ordinal) { "island", "end", "offer", "strip" };

        /// <summary>The built-in types a job begins with: five bay types and three island types, each marked as built in.</summary>
        public static List<CarParkType> Seeds()
        {
            // Every call builds new objects, so a caller may change a returned seed without
            // touching the built-ins or any other caller's copy.
            return new List<CarParkType>
            {
                new CarParkType { Id = Standard,   Kind = "bay", Name = "Standard",   Role = "bay", Sort = 0, Builtin = true },
                new CarParkType { Id = Accessible, Kind = "bay", Name = "Accessible", Role = "acc", Mark = "Symbol", Sort = 1, Builtin = true, Zone = true },
                new CarParkType { Id = Ev,         Kind = "bay", Name = "EV",         Role = "ev",  Mark = "Word",   Word = "EV",     Sort = 2, Builtin = true },
                new CarParkType { Id = Family,     Kind = "bay", Name = "Family",     Role = "fam", Mark = "Word",   Word = "FAMILY", Sort = 3, Builtin = true },
                new CarParkType { Id = Parallel,   Kind = "bay", Name = "Parallel",   Role = "par", Sort = 4, Builtin = true },

                new CarParkType { Id = Planting, Kind = "island", Name = "Planting", Fill = "Planting", Kerb = "Upstand", KerbMm = 150, Sort = 0, Builtin = true },
                new CarParkType { Id = Paving,   Kind = "island", Name = "Paving",   Fill = "Paving",   Kerb = "Upstand", KerbMm = 150, Sort = 1, Builtin = true },
                new CarParkType { Id = Painted,  Kind = "island", Name = "Painted",  Fill = "Painted",  Kerb = "None",    KerbMm = 0,   Sort = 2, Builtin = true },
            };
        }

        /// <summary>The seed behind an id, or null.</summary>
        public static CarParkType SeedOf(string id)
        {
            // This builds the whole seed list on every lookup, so each result is a fresh object
            // that its caller owns.
            foreach (var b in Seeds())
                if (b.Id == id) return b;
            return null;
        }

        /// <summary>The types a job's stored rows hold, a stored type read over its seed. Walkway rows are skipped.</summary>
        public static List<CarParkType> FromRows(IEnumerable<LandscapeSuite.Data.Db.CarParkTypeRow> rows)
        {
            var list = new List<CarParkType>();
            foreach (var r in rows)
            {
                // Walkway rows share this table but are not bay or island types, so they never
                // reach the list.
                if (r.Kind == "walk") continue;
                CarParkType seed = SeedOf(r.Id);
                // A custom id has no seed, so a blank type carrying the row's kind is the base
                // that the stored JSON is read over.
                if (seed == null)
                {
                    seed = new CarParkType();
                    seed.Kind = r.Kind;
                }
                // The stored JSON is read over the seed, so a field the row leaves out keeps the
                // seed's value.
                var t = CarParkType.FromJson(r.Json, seed);
                t.Id = r.Id;
                // An empty kind on the row keeps the seed's kind, which for a custom row is the
                // row's own empty kind.
                t.Kind = string.IsNullOrEmpty(r.Kind) ? seed.Kind : r.Kind;
                // Name, order and the built-in flag always come from the row's own columns, never
                // from the JSON.
                t.Name = r.Name;
                t.Sort = r.Sort;
                t.Builtin = r.Builtin;
                list.Add(t);
            }
            return list;
        }

        /// <summary>This job's types — its stored rows when it has any, else the seeds.</summary>
        public static List<CarParkType> ForJob()
        {
            try
            {
                // Rows are read only when seeding the job reports success; an empty result also
                // falls through to the seeds.
                if (LandscapeSuite.Data.Db.SeedJobCarParkTypes())
                {
                    var rows = LandscapeSuite.Data.Db.JobCarParkTypes();
                    if (rows.Count > 0) return FromRows(rows);
                }
            }
            catch (Exception ex) { Fault.Note("CarParkTypes.ForJob — the project's types were not read; the seeds draw", ex); }
            // Reached on an empty table, a failed seeding or any exception, so drawing always has
            // a type list.
            return Seeds();
        }

        /// <summary>Store a type against the active job.</summary>
        public static bool Save(CarParkType t)
        {
            if (t == null) return false;
            return LandscapeSuite.Data.Db.SaveJobCarParkType(new LandscapeSuite.Data.Db.CarParkTypeRow
            {
                Id = t.Id,
                Kind = t.Kind,
                Name = t.Name,
                Json = t.ToJson(),
                Sort = t.Sort,
                Builtin = t.Builtin
            });
        }

        /// <summary>A new id for a custom bay or island type — the built-ins keep theirs, so a saved job still draws.</summary>
        public static string NewId(string kind)
        {
            // Any kind other than "island" gets a bay id. Ten hex digits of a GUID are kept, e.g.
            // "cpt-isl-3f9a0c12be".
            return "cpt-" + (kind == "island" ? "isl" : "bay") + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>The type a placed bay takes by default, from its role and — across the island roles — the splitter's island
        /// type. Any island kind other than paving or painted falls back to planting.</summary>
        public static string DefaultFor(string role, string islandKind)
        {
            switch (role)
            {
                case "acc": return Accessible;
                case "ev":  return Ev;
                case "fam": return Family;
                case "par": return Parallel;
                case "end":
                case "island":
                case "offer":
                case "strip":
                    // A null kind is treated as empty; case and surrounding spaces are ignored, so
                    // " Paving " gives Paving.
                    switch ((islandKind ?? "").Trim().ToLowerInvariant())
                    {
                        case "paving": return Paving;
                        case "painted": return Painted;
                        default: return Planting;
                    }
            }
            // Plain bays, unknown roles and a null role all land here.
            return Standard;
        }

        /// <summary>The type a bay or island draws with. An id that finds no type of the matching kind draws as its role's
        /// default, writing nothing back.</summary>
        public static CarParkType Resolve(IList<CarParkType> list, string typeId, string role, string islandKind)
        {
            // The match must also agree on kind, so an island type's id stored on a bay is not
            // used for that bay, and the reverse.
            bool island = IsIsland(role);
            CarParkType found = null;
            if (!string.IsNullOrEmpty(typeId) && list != null)
                foreach (var t in list)
                    if (t.Id == typeId && t.IsIsland == island) { found = t; break; }
            if (found != null) return found;

            // The default id is looked up in the job's list first, so a job that edited a built-in
            // type draws with its edited copy.
            string defaultId = DefaultFor(role, islandKind);
            if (list != null)
                foreach (var t in list)
                    if (t.Id == defaultId) return t;
            // This is the last fallback: the seed, or a bare type with the default id when the
            // default is not a seed.
            return SeedOf(defaultId) ?? new CarParkType { Id = defaultId, Kind = island ? "island" : "bay" };
        }

        /// <summary>An item's back edge midpoint, the unit vector along its [3][2] edge, and the unit normal to that edge pointing
        /// toward the [0][1] edge.</summary>
        public static void HeadOf(IList<LandscapeSuite.Core.Lay.LayPt> q, out LandscapeSuite.Core.Lay.LayPt mid,
            out LandscapeSuite.Core.Lay.LayPt along, out LandscapeSuite.Core.Lay.LayPt into)
        {
            // This needs at least four corners. Here [3][2] is the back edge and [0][1] is the
            // head edge.
            mid = (q[3] + q[2]) * 0.5;
            var v = q[2] - q[3];
            double m = v.Length;
            // A zero-length back edge gets a fixed x direction, so the results never contain NaN.
            along = m > 0 ? v * (1.0 / m) : new LandscapeSuite.Core.Lay.LayPt(1, 0);
            var n = new LandscapeSuite.Core.Lay.LayPt(-along.Y, along.X);
            var headMid = (q[0] + q[1]) * 0.5;
            // The sign is picked by which side the head lies on, so `into` points into the bay
            // whichever way the corners wind.
            into = (headMid - mid).Dot(n) >= 0 ? n : n * -1;
        }

        /// <summary>The unit vector from the midpoint of [3][2] to the midpoint of [0][1], so it holds for rectangular and skewed
        /// bays both.</summary>
        public static LayPt AxisOf(IList<LayPt> q)
        {
            // This runs from the back midpoint to the head midpoint; a bay whose two midpoints
            // coincide gets a fixed y direction.
            var v = (q[0] + q[1]) * 0.5 - (q[3] + q[2]) * 0.5;
            double m = v.Length;
            return m > 0 ? v * (1.0 / m) : new LayPt(0, 1);
        }

        /// <summary>A bumper stop's panel as a quadrilateral inside its bay, with the fallback length and width: laid across the
        /// stall and moved <paramref name="offsetMm"/> along the bay's axis. The caller clamps.</summary>
        public static List<LayPt> StopQuad(IList<LayPt> q, double offsetMm)
        {
            return StopQuad(q, offsetMm, DefaultStopLengthMm, DefaultStopWidthMm);
        }

        /// <summary>The explicit-size form: a stop's real length and width, each falling back when not positive.</summary>
        public static List<LayPt> StopQuad(IList<LayPt> q, double offsetMm, double lengthMm, double widthMm)
        {
            // A NaN fails the "> 0" test as well, so NaN falls back too.
            if (!(lengthMm > 0)) lengthMm = DefaultStopLengthMm;
            if (!(widthMm > 0)) widthMm = DefaultStopWidthMm;
            LayPt head, along, into;
            HeadOf(q, out head, out along, out into);
            var axis = AxisOf(q);
            // The axis is not always square to the bay's lines, so travel along it is divided by the part of it lying along
            // `into`, held to a floor so a badly skewed bay cannot divide by nothing.
            double square = Math.Max(0.2, axis.Dot(into));
            // Half the width is added, so the stop's near long edge, not its centre, sits offsetMm
            // in from the back edge.
            var a = head + (axis * (offsetMm / square)) + (axis * (widthMm / 2 / square));
            var half = along * (lengthMm / 2);
            var halfW = into * (widthMm / 2);
            // The corners run round the panel: near-left, near-right, far-right, far-left relative
            // to `along` and `into`.
            return new List<LayPt> { a - half - halfW, a + half - halfW, a + half + halfW, a - half + halfW };
        }

        // The sizes a bumper stop falls back to when neither the profile nor a bound item supplies them.
        const double DefaultStopLengthMm = 1800;
        const double DefaultStopWidthMm = 150;
        const double DefaultStopHeightMm = 100;

        /// <summary>The profile keys a stop's size travels under.</summary>
        const string StopLengthKey = "ws_l", StopWidthKey = "ws_w",
                     StopHeightKey = "ws_h", StopMaterialKey = "ws_material", StopColourKey = "ws_colour";

        /// <summary>A bumper stop's size resolved against a profile; <paramref name="itemL"/>/<paramref name="itemW"/> when a bound
        /// item supplies it, the profile otherwise.</summary>
        public static CarParkStopSize StopSizeOf(CarParkProfile p, double itemL, double itemW, string itemName = null)
        {
            // A profile value that is zero or negative, or a missing profile, gives the fallback
            // for that key.
            Func<string, double, double> num = (k, d) => { double v = p == null ? 0 : p[k]; return v > 0 ? v : d; };
            var size = new CarParkStopSize
            {
                L = num(StopLengthKey, DefaultStopLengthMm),
                W = num(StopWidthKey, DefaultStopWidthMm),
                H = num(StopHeightKey, DefaultStopHeightMm),
                Material = p != null ? p.Text(StopMaterialKey) : CarParkProfile.TextDefault(StopMaterialKey),
                Colour = p != null ? p.Text(StopColourKey) : CarParkProfile.TextDefault(StopColourKey),
            };
            // The item sizes count only when both are positive, and the longer always becomes L,
            // so 150 × 1800 gives L = 1800 and W = 150. Height still comes from the profile.
            if (itemL > 0 && itemW > 0)
            {
                size.L = Math.Max(itemL, itemW);
                size.W = Math.Min(itemL, itemW);
                size.FromItem = true;
                // A bound item's name is used as the stop's material.
                if (!string.IsNullOrEmpty(itemName)) size.Material = itemName;
            }
            return size;
        }

        /// <summary>Where a per-stall tree stands, or null: at the centroid of an island or offer island, and of an end island
        /// whose wider end edge is at least 1600 mm.</summary>
        public static LayPt? TreeAt(string role, IList<LayPt> q)
        {
            // Fewer than three corners cannot have a centroid.
            if (q == null || q.Count < 3) return null;
            if (role == "island" || role == "offer") return CarParkGeom.Centroid(q);
            if (role == "end" && q.Count >= 4)
            {
                // These are the two end edges, [0][1] and [3][2]. A 1400 mm head and a 1700 mm
                // back qualify, because the wider of the two is used.
                double w = CarParkGeom.Dist(q[0], q[1]), d = CarParkGeom.Dist(q[3], q[2]);
                if (Math.Max(w, d) >= 1600) return CarParkGeom.Centroid(q);
            }
            return null;
        }

        /// <summary>The crown an island's tree is drawn at, in mm: a planted island's own, else the project's.</summary>
        public static double CrownMm(CarParkType island, double profileCrownMm)
        {
            // A crown is taken from the island only when the island is planted and its crown is
            // positive.
            if (island != null && island.Fill == "Planting" && island.TreeCrownMm > 0) return island.TreeCrownMm;
            return profileCrownMm;
        }

        /// <summary>A stall type's displayed size through length formatting; an island shows its kerb and fill instead.</summary>
        public static string SizeOf(CarParkType t, CarParkProfile p, Func<double, string> len)
        {
            if (t == null || p == null) return "";
            if (t.IsIsland) return CarParkType.KerbWord(t, len).ToLowerInvariant() + " · " + t.Fill.ToLowerInvariant();
            // A parallel bay shows its own length key first, then the width.
            if (t.Role == "par") return len(p["bay_l_par"]) + " × " + len(p.BayW);
            // Other bays show width × length.
            return len(p.BayW) + " × " + len(p.BayL);
        }

        /// <summary>A flat string map as a JSON object, in the map's own order; MapFromJson reads it back by key.</summary>
        public static string MapToJson(IDictionary<string, string> map)
        {
            // Keys are written in the map's enumeration order; MapFromJson reads by key, so the
            // order carries no meaning.
            var s = new StringBuilder("{");
            bool first = true;
            foreach (var kv in map)
            {
                if (!first) s.Append(',');
                first = false;
                Json.Prop(s, kv.Key, kv.Value, false);
            }
            return s.Append('}').ToString();
        }

        public static Dictionary<string, string> MapFromJson(string json)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Blank input gives an empty map.
            if (string.IsNullOrWhiteSpace(json)) return map;
            try
            {
                var root = Json.Parse(json);
                if (root != null && root.Props != null)
                    foreach (var kv in root.Props)
                        if (kv.Value != null && kv.Value.Text != null) map[kv.Key] = kv.Value.Text;
            }
            catch (Exception ex) { Fault.Note("CarParkTypes.MapFromJson", ex); }
            return map;
        }
    }
}
