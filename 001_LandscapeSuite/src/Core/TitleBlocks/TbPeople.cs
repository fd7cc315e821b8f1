/*
 * Keeps title-block data as JSON strings in the Db settings store: the project's people and firms,
 * per-role name maps, general notes, the notes each sheet leaves out, and logo pictures. Each Load
 * method reads one setting, parses it with Json and skips malformed entries; on a blank setting or
 * any exception it returns an empty result, and exceptions are noted through Fault.Note. Each Save
 * method writes back the string built by the matching Json method. NameFor resolves a role against
 * a sheet map, the map under KeyLast and the people list, and Picked and KeepForRevision keep
 * those maps up to date. Logos go through Prepare and then Store, which writes a file under the
 * job's Items\Logos folder and returns a relative path that FullPath turns back into a full one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    // The people and the firms — saved so the next sheet knows them.
    //
    // A role's name comes from the SHEET's own pick first, then the LAST name
    // used for that role, then the first person in the SETUP list who takes it.
    public static class TbPeople
    {
        public const string KeyPeople = "pj_people";
        public const string KeyParties = "pj_parties";
        public const string KeyLast = "pj_tb_last_people";     // the last name for each role
        /// <summary>
        /// These three are prefixes: a sheet or revision id is appended to form the setting key, as
        /// KeepForRevision does with KeyRevPeople.
        /// </summary>
        public const string KeySheetPeople = "pj_tb_sheet_people_";
        public const string KeyRevPeople = "pj_tb_rev_people_";
        public const string KeySheetText = "pj_tb_sheet_text_";
        public const string KeyImage = "pj_tb_image";

        public static readonly string[] CommonRoles = {
            "Drawn By", "Checked By", "Approved By", "Designed By", "Revised By",
            "Team", "Project Manager", "BIM Coordinator", "Engineering Director" };

        // ---------------------------------------------------------- people --

        public static List<TbPerson> LoadPeople()
        {
            // Roles are kept as one string per person and are read later through TbPerson.Takes.
            var people = new List<TbPerson>();
            try
            {
                var raw = Db.GetSetting(KeyPeople);
                if (string.IsNullOrWhiteSpace(raw)) return people;
                var root = Json.Parse(raw);
                if (root == null || root.Items == null) return people;
                foreach (var n in root.Items)
                {
                    // Entries that are not JSON objects are skipped rather than failing the whole
                    // list.
                    if (n == null || n.Kind != Json.Kind.Obj) continue;
                    var p = new TbPerson { Name = Str(n, "name"), Roles = Str(n, "roles") };
                    // People with a blank name are dropped, so NameFor can trim the name of any
                    // person this list returns.
                    if (!string.IsNullOrWhiteSpace(p.Name)) people.Add(p);
                }
            }
            catch (Exception ex) { Fault.Note("TbPeople.LoadPeople", ex); }
            return people;
        }

        public static string PeopleJson(List<TbPerson> people)
        {
            // The JSON is built by hand, and the first flag puts a comma only between entries.
            // Null or nameless people are skipped, and names and roles are trimmed on the way out.
            var sb = new StringBuilder("[");
            bool first = true;
            if (people != null)
                foreach (var p in people)
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{');
                    Json.Prop(sb, "name", p.Name.Trim(), true);
                    Json.Prop(sb, "roles", (p.Roles ?? "").Trim(), false);
                    sb.Append('}');
                }
            return sb.Append(']').ToString();
        }

        public static void SavePeople(List<TbPerson> people)
        { Db.SetSetting(KeyPeople, PeopleJson(people)); }

        // ----------------------------------------------------------- firms --

        public static List<TbParty> LoadParties()
        {
            var parties = new List<TbParty>();
            try
            {
                var raw = Db.GetSetting(KeyParties);
                if (string.IsNullOrWhiteSpace(raw)) return parties;
                var root = Json.Parse(raw);
                if (root == null || root.Items == null) return parties;
                foreach (var n in root.Items)
                {
                    if (n == null || n.Kind != Json.Kind.Obj) continue;
                    // Unlike people, a party is kept on load even with a blank name and role.
                    // Missing or JSON-null fields become "" through Str.
                    var p = new TbParty { Role = Str(n, "role"), Name = Str(n, "name"), Logo = Str(n, "logo") };
                    // Only string items of the "lines" array are kept, so numbers or objects in it
                    // are dropped.
                    var ls = n["lines"];
                    if (ls != null && ls.Items != null)
                        foreach (var l in ls.Items)
                            if (l != null && l.AsString != null) p.Lines.Add(l.AsString);
                    parties.Add(p);
                }
            }
            catch (Exception ex) { Fault.Note("TbPeople.LoadParties", ex); }
            return parties;
        }

        public static string PartiesJson(List<TbParty> parties)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            if (parties != null)
                foreach (var p in parties)
                {
                    if (p == null) continue;
                    // A party is dropped only when both its name and its role are blank, so a firm
                    // known by role alone is still saved.
                    if (string.IsNullOrWhiteSpace(p.Name) && string.IsNullOrWhiteSpace(p.Role)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{');
                    Json.Prop(sb, "role", (p.Role ?? "").Trim(), true);
                    Json.Prop(sb, "name", (p.Name ?? "").Trim(), true);
                    // The logo path is written as it stands, untrimmed, because it is a file path.
                    Json.Prop(sb, "logo", p.Logo ?? "", true);
                    // The address lines are written as a plain JSON array, keeping their order and
                    // count. A null line is written as "".
                    sb.Append("\"lines\":[");
                    for (int i = 0; i < p.Lines.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Json.Str(sb, p.Lines[i] ?? "");
                    }
                    sb.Append("]}");
                }
            return sb.Append(']').ToString();
        }

        public static void SaveParties(List<TbParty> parties)
        { Db.SetSetting(KeyParties, PartiesJson(parties)); }

        /// <summary>The firm with this role; for the client, any firm named as
        /// client, owner or employer when none has the role itself.</summary>
        public static TbParty PartyFor(List<TbParty> parties, string role, bool isClient)
        {
            // The first pass looks for an exact role, trimmed and compared without case. A blank
            // role matches nothing here.
            if (parties == null) return null;
            string want = (role ?? "").Trim();
            foreach (var p in parties)
                if (p != null && want.Length > 0 &&
                    string.Equals((p.Role ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase)) return p;
            // The fallback for the client takes the first party in list order whose role is
            // CLIENT, OWNER, EMPLOYER or CLIENT / OWNER. For example, role "Client" with parties
            // [Owner, Architect] has no exact match, so Owner is returned.
            if (isClient)
                foreach (var p in parties)
                {
                    string t = p == null ? "" : (p.Role ?? "");
                    string r = t.Trim().ToUpperInvariant();
                    if (r == "CLIENT" || r == "OWNER" || r == "EMPLOYER" || r == "CLIENT / OWNER")
                        return p;
                }
            return null;
        }

        // ------------------------------------------------------ name maps --

        public static Dictionary<string, string> LoadMap(string key)
        {
            // Keys compare without case, so a pick saved under "drawn by" is found for "Drawn By".
            // Values that are not strings load as "".
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var raw = Db.GetSetting(key);
                if (string.IsNullOrWhiteSpace(raw)) return d;
                var root = Json.Parse(raw);
                if (root != null && root.Props != null)
                    foreach (var kv in root.Props) d[kv.Key] = kv.Value == null ? "" : (kv.Value.AsString ?? "");
            }
            catch (Exception ex) { Fault.Note("TbPeople.LoadMap " + key, ex); }
            return d;
        }

        public static string MapJson(Dictionary<string, string> d)
        {
            // Pairs are written in the dictionary's enumeration order, and a null value is written
            // as "" so the map reloads with no nulls.
            var sb = new StringBuilder("{");
            bool first = true;
            if (d != null)
                foreach (var kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Json.Str(sb, kv.Key); sb.Append(':'); Json.Str(sb, kv.Value ?? "");
                }
            return sb.Append('}').ToString();
        }

        public static void SaveMap(string key, Dictionary<string, string> d)
        { Db.SetSetting(key, MapJson(d)); }

        // ------------------------------------------------------- resolve --

        /// <summary>The name for one role, on one sheet — the sheet's own choice
        /// first, then the last used, then the setup one that takes it.</summary>
        public static string NameFor(string role, Dictionary<string, string> sheetPicks,
            Dictionary<string, string> lastPicks, List<TbPerson> people)
        {
            // A blank pick falls through to the next source. For example, sheetPicks {"Drawn By":
            // " "} with lastPicks {"Drawn By": "JK"} returns "JK". Whether keys match without case
            // depends on the dictionaries passed in; those from LoadMap ignore case.
            string n;
            if (sheetPicks != null && sheetPicks.TryGetValue(role ?? "", out n) && !string.IsNullOrWhiteSpace(n))
                return n.Trim();
            if (lastPicks != null && lastPicks.TryGetValue(role ?? "", out n) && !string.IsNullOrWhiteSpace(n))
                return n.Trim();
            // The last resort is the first person, in list order, who takes the role. It expects
            // every listed person to have a name, as LoadPeople ensures.
            if (people != null)
                foreach (var p in people)
                    if (p != null && p.Takes(role)) return p.Name.Trim();
            // An empty string means no source named anyone for the role.
            return "";
        }

        /// <summary>Remembers the names just picked as the last ones for their roles.</summary>
        public static void Picked(Dictionary<string, string> picks)
        {
            // This is a read-modify-write of the whole map under KeyLast. Blank picks neither
            // overwrite nor clear a name already remembered.
            if (picks == null || picks.Count == 0) return;
            var last = LoadMap(KeyLast);
            foreach (var kv in picks)
                if (!string.IsNullOrWhiteSpace(kv.Value)) last[kv.Key] = kv.Value.Trim();
            SaveMap(KeyLast, last);
        }

        /// <summary>This sheet's own names, kept with the revision.</summary>
        public static void KeepForRevision(string revId, Dictionary<string, string> picks)
        {
            // The revision keeps the sheet's picks exactly, blanks included. Only the non-blank
            // ones are then merged into the remembered last names.
            if (string.IsNullOrEmpty(revId) || picks == null) return;
            SaveMap(KeyRevPeople + revId, picks);
            Picked(picks);                 // and remembered as the last names
        }

        // ----------------------------------------------------------------

        private static string Str(Json.Node n, string key)
        {
            // A missing key and an explicit JSON null both read as "".
            var v = n == null ? null : n[key];
            return v == null || v.Kind == Json.Kind.Null ? "" : (v.AsString ?? "");
        }
    }

    /// <summary>
    /// A note's Id is what sheets list in their left-out sets, so it must stay stable once saved.
    /// Copy keeps the same Id, so the copy still matches those sets.
    /// </summary>
    public sealed class TbNote
    {
        public string Id = "";
        public string Text = "";
        public TbNote() { }
        public TbNote Copy() { return new TbNote { Id = Id, Text = Text }; }
    }

    public static class TbProjectWords
    {
        public const string KeyPhase = "pj_tb_phase";
        public const string KeyBuilding = "pj_tb_building_name";
        public const string KeySub = "pj_tb_sub";
        public const string KeyKeyPlan = "pj_tb_keyplan";
        public const string KeyNotes = "pj_general_notes";
        public const string KeyNotesOut = "pj_tb_notes_out_";   // + sheet id → ids left off
        public const string KeyLogo = "pj_party_logo_";         // + role slug
        public const string LogoFolder = "Logos";

        public static readonly string[][] Cells = {
            new[] {KeyPhase, "PHASE", "Phase"},
            new[] {KeyBuilding, "BUILDING NAME", "Building Name"},
            new[] {KeySub, "SUB", "Sub"},
        };

        // ------------------------------------------------------ key plan --

        public static string KeyPlanWay()
        {
            // A project setting wins: "xref" gives "xref", and any other non-blank value gives
            // "suite". With no setting, the current template decides, and "suite" is the default,
            // also after an error.
            try
            {
                var raw = (Db.GetSetting(KeyKeyPlan) ?? "").Trim();
                if (raw.Length > 0) return raw == "xref" ? "xref" : "suite";
                var t = TbStore.Current();
                if (t != null && t.KeyPlanWay == "xref") return "xref";
            }
            catch (Exception ex) { Fault.Note("TbProjectWords.KeyPlanWay — read as Drawn From the Cuts", ex); }
            return "suite";
        }

        public static List<TbNote> LoadNotes()
        {
            var all = new List<TbNote>();
            // NotesFrom does not catch its own exceptions, so a parse failure is caught here and
            // gives an empty list.
            try { all = NotesFrom(Db.GetSetting(KeyNotes)); }
            catch (Exception ex) { Fault.Note("TbProjectWords.LoadNotes", ex); }
            return all;
        }

        /// <summary>
        /// Unlike LoadNotes, this parses a given string and lets exceptions through to the caller.
        /// </summary>
        public static List<TbNote> NotesFrom(string raw)
        {
            var all = new List<TbNote>();
            if (string.IsNullOrWhiteSpace(raw)) return all;
            var root = Json.Parse(raw);
            if (root == null || root.Items == null) return all;
            foreach (var n in root.Items)
            {
                if (n == null || n.Kind != Json.Kind.Obj) continue;
                var idN = n["id"]; var tN = n["text"];
                var note = new TbNote { Id = idN == null ? "" : (idN.AsString ?? ""),
                    Text = tN == null ? "" : (tN.AsString ?? "") };
                // A note stored without an id gets a fresh one on each load. The id is only kept
                // once the list is saved again.
                if (note.Id.Length == 0) note.Id = NewId();
                all.Add(note);
            }
            return all;
        }

        // ---------------------------------------------------------- JSON --

        public static string NotesJson(List<TbNote> notes)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            if (notes != null)
                foreach (var n in notes)
                {
                    // Notes whose text is blank are dropped on save, and the text is trimmed. Ids
                    // are kept, so left-out sets still match.
                    if (n == null || string.IsNullOrWhiteSpace(n.Text)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{');
                    Json.Prop(sb, "id", string.IsNullOrEmpty(n.Id) ? NewId() : n.Id, true);
                    Json.Prop(sb, "text", n.Text.Trim(), false);
                    sb.Append('}');
                }
            return sb.Append(']').ToString();
        }

        public static void SaveNotes(List<TbNote> notes)
        { Db.SetSetting(KeyNotes, NotesJson(notes)); }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the first 12 are kept.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }

        // ------------------------------------------------- left out, per sheet --

        /// <summary>The notes this sheet left out, by id.</summary>
        public static HashSet<string> LeftOut(string sheetId)
        {
            // Ids compare by ordinal, with case. A blank sheet id gives an empty set, which means
            // every note applies.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(sheetId)) return ids;
            try
            {
                var raw = Db.GetSetting(KeyNotesOut + sheetId);
                if (string.IsNullOrWhiteSpace(raw)) return ids;
                var root = Json.Parse(raw);
                if (root != null && root.Items != null)
                    foreach (var n in root.Items)
                        if (n != null && !string.IsNullOrEmpty(n.AsString)) ids.Add(n.AsString);
            }
            catch (Exception ex) { Fault.Note("TbProjectWords.LeftOut " + sheetId, ex); }
            return ids;
        }

        /// <summary>
        /// Null or empty ids are skipped, so the array holds only usable ids.
        /// </summary>
        public static string IdsJson(IEnumerable<string> ids)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            if (ids != null)
                foreach (var s in ids)
                {
                    if (string.IsNullOrEmpty(s)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    Json.Str(sb, s);
                }
            return sb.Append(']').ToString();
        }

        public static void SetLeftOut(string sheetId, IEnumerable<string> ids)
        {
            // The sheet's whole left-out set is replaced, not merged, so callers must pass the
            // complete set.
            if (string.IsNullOrEmpty(sheetId)) return;
            Db.SetSetting(KeyNotesOut + sheetId, IdsJson(ids));
        }

        // ------------------------------------------------------ resolving --

        /// <summary>The notes that APPLY to a sheet — not the ones it left out.</summary>
        public static List<TbNote> NotesFor(string sheetId, List<TbNote> all)
        {
            // The notes keep the order of all, and blank-text notes are dropped as well.
            var left = LeftOut(sheetId);
            var kept = new List<TbNote>();
            if (all != null)
                foreach (var n in all)
                    if (n != null && !string.IsNullOrWhiteSpace(n.Text) && !left.Contains(n.Id)) kept.Add(n);
            return kept;
        }

        /// <summary>On how many of the given sheets each note is shown, by note id.</summary>
        public static Dictionary<string, int> ShownOn(List<TbNote> notes, IList<string> sheetIds)
        {
            // Each sheet's left-out set is read from the store once, before the counting. For
            // example, with three sheets and a note left out on one, its count is 2. A note with
            // the same id as another shares one entry.
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            if (notes == null) return d;
            var lefts = new List<HashSet<string>>();
            if (sheetIds != null) foreach (var s in sheetIds) lefts.Add(LeftOut(s));
            foreach (var n in notes)
            {
                int shown = 0;
                foreach (var l in lefts) if (!l.Contains(n.Id)) shown++;
                d[n.Id] = shown;
            }
            return d;
        }

        // ----------------------------------------------------------- logos --

        public static string Slug(string role)
        {
            // Only letters and digits survive, in lower case: "Client / Owner" gives
            // "clientowner". A role with none of them, or a null role, gives "party".
            var sb = new StringBuilder();
            var r = (role ?? "").ToLowerInvariant();
            for (int i = 0; i < r.Length; i++)
            {
                var c = r[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.Length == 0 ? "party" : sb.ToString();
        }

        public static string LogoKey(string role) { return KeyLogo + Slug(role); }

        /// <summary>True when the path is one kept under this job's files ('Items\Logos\…').</summary>
        public static bool IsStored(string logo)
        {
            // Forward slashes are turned into backslashes, and the prefix compares without case,
            // so both "items/logos/x.png" and "Items\Logos\x.png" count.
            var p = (logo ?? "").Replace('/', '\\');
            return p.StartsWith("Items\\Logos\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The full path of a logo — a stored one under this job's files;
        /// anything else is an old path, kept as it is.</summary>
        public static string FullPath(string pid, string logo)
        {
            // A blank logo gives null, and a path that is not stored is returned unchanged. A
            // stored one drops its "Items\" prefix and is joined to the job's items folder:
            // "Items\Logos\owner-0a1b2c3d.png" becomes that folder plus
            // "Logos\owner-0a1b2c3d.png".
            if (string.IsNullOrWhiteSpace(logo)) return null;
            if (!IsStored(logo)) return logo;
            var dir = Db.JobItemsDirOf(pid);
            if (string.IsNullOrEmpty(dir)) return null;
            return System.IO.Path.Combine(dir, logo.Replace('/', '\\').Substring("Items\\".Length));
        }

        /// <summary>A picture as the drawing will take it — a JPEG or PNG shrunk
        /// as a photo, anything else as a PNG no longer than 1280 pixels.</summary>
        public static byte[] Prepare(string path, out string ext)
        {
            // GetExtension returns "" for a path with no extension, so ext is lower-case text or
            // "".
            ext = System.IO.Path.GetExtension(path) == null ? "" : System.IO.Path.GetExtension(path).ToLowerInvariant();
            var bytes = System.IO.File.ReadAllBytes(path);

            // Every file is decoded first, even a JPEG or PNG, so a file that is not a readable
            // image throws here. OnLoad caches the pixels, so the frame stays usable after the
            // stream is disposed.
            System.Windows.Media.Imaging.BitmapFrame frame;
            using (var ms = new System.IO.MemoryStream(bytes))
                frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    ms, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];

            // ".jpeg" is made ".jpg", so both spellings go to PhotoShrink and are stored under one
            // extension.
            if (ext == ".jpeg") ext = ".jpg";
            if (ext == ".png" || ext == ".jpg")
                return PhotoShrink.Shrink("logo" + ext, bytes);

            // Any other format is re-encoded as PNG. For example, 2560×1000 has a longest side of
            // 2560, so s = 0.5 and the result is 1280×500. An image of 1280 or less keeps its
            // size.
            ext = ".png";
            System.Windows.Media.Imaging.BitmapSource img = frame;
            int longest = Math.Max(frame.PixelWidth, frame.PixelHeight);
            if (longest > 1280)
            {
                double s = 1280.0 / longest;
                img = new System.Windows.Media.Imaging.TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(s, s));
            }
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(img));
            using (var ms = new System.IO.MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        /// <summary>Write one picture into this job's files and return its path
        /// — 'Items\Logos\owner-0a1b2c3d.png'. Null if the job has no place.</summary>
        public static string Store(string pid, string role, string picked)
        {
            // This returns null when the job has no items folder, or when Prepare yields no bytes.
            // Errors from reading or decoding the picture reach the caller.
            var dir = Db.JobItemsDirOf(pid);
            if (string.IsNullOrEmpty(dir)) return null;

            string ext;
            var bytes = Prepare(picked, out ext);
            if (bytes == null || bytes.Length == 0) return null;

            // The hash is taken over the prepared bytes, not the picked file: the first 8 hex
            // digits of SHA-1, in lower case. The same picture stored for the same role gets the
            // same name and overwrites the file instead of making a second copy.
            string hash;
            using (var sha = System.Security.Cryptography.SHA1.Create())
                hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").Substring(0, 8).ToLowerInvariant();

            // For example, role "Owner" with a PNG gives "owner-" plus the 8 hex digits plus
            // ".png".
            var name = Slug(role) + "-" + hash + ext;
            var sub = System.IO.Path.Combine(dir, LogoFolder);
            System.IO.Directory.CreateDirectory(sub);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(sub, name), bytes);

            // This is the relative form that IsStored recognises and FullPath resolves.
            return "Items\\Logos\\" + name;
        }

        // ------------------------------------------------------- box roles --

        /// <summary>The first picture box in the layout that belongs to a party,
        /// or null if this format does not draw it. For the client, a box of the
        /// client, owner or employer will do.</summary>
        public static TbBox LogoBoxFor(TbTemplate t, string role)
        {
            // A role that slugs to "party" has no letters or digits, so no box can belong to it.
            if (t == null || t.Boxes == null) return null;
            string slug = Slug(role);
            if (slug == "party") return null;                 // an ordinary, unnamed piece
            bool isClient = slug == "owner" || slug == "client" || slug == "employer" || slug == "clientowner";

            foreach (var b in t.Boxes)
            {
                if (b == null || b.Kind != "picture") continue;

                // Only the text after the last '▸' in ComesFrom names the party. "Parties ▸ Client
                // / Owner" slugs to "clientowner", and text with no '▸' is slugged whole.
                var cf = b.ComesFrom ?? "";
                int arrow = cf.LastIndexOf('▸');
                string boxSlug = Slug(arrow >= 0 ? cf.Substring(arrow + 1) : cf);

                // The first matching picture box wins. For a client-type role, a box of any of the
                // four client slugs also matches.
                if (boxSlug == slug) return b;
                if (isClient && (boxSlug == "owner" || boxSlug == "client" || boxSlug == "employer" || boxSlug == "clientowner"))
                    return b;
            }
            return null;
        }
    }
}
