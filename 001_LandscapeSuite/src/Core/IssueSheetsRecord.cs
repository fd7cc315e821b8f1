/*
 * Turns a list of issued sheets into a small JSON text stored in the settings under one key per
 * revision, and reads it back into entries. Write builds the text with Json and stores it. Read
 * fetches it and hands it to Parse. The five optional fields are written only when not null and
 * read back as null when absent, so an empty value and a missing one stay different across the
 * round trip. A read that throws is noted and comes back as null, the same as no record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Data;
using JsonText = LandscapeSuite.Core.Json;

namespace LandscapeSuite.Core
{
    // Which sheets went out with an issue, kept in the settings under the revision's id.
    public static class IssueSheetsRecord
    {
        /// <summary>
        /// The full setting key is this prefix with the revision id appended to it.
        /// </summary>
        public const string Key = "pj_issue_sheets_";

        /// <summary>
        /// The final argument to Prop is false only for "l", which is always the last property in
        /// each sheet object.
        /// </summary>
        public static string Json(int setCount, IList<Entry> sheets)
        {
            var b = new StringBuilder();
            b.Append('{');
            JsonText.PropNum(b, "of", setCount, true);
            JsonText.Str(b, "sheets");
            b.Append(":[");
            // `n` counts the entries written, so a comma goes before each entry but the first; a
            // null entry is skipped and adds no comma.
            int n = 0;
            foreach (Entry e in sheets ?? new List<Entry>())
            {
                if (e == null) continue;
                if (n++ > 0) b.Append(',');
                b.Append('{');
                JsonText.Prop(b, "id", e.Id ?? "", true);
                JsonText.Prop(b, "n", e.Number ?? "", true);
                JsonText.Prop(b, "t", e.Title ?? "", true);
                // "was" is left out when empty, while the fields below are kept even when empty
                // and left out only when null.
                if (!string.IsNullOrEmpty(e.Was)) JsonText.Prop(b, "was", e.Was, true);
                if (e.Rev != null) JsonText.Prop(b, "rev", e.Rev, true);
                if (e.Code != null) JsonText.Prop(b, "st", e.Code, true);
                if (e.Kind != null) JsonText.Prop(b, "k", e.Kind, true);
                if (e.PrevRev != null) JsonText.Prop(b, "prev", e.PrevRev, true);
                if (e.PrevCode != null) JsonText.Prop(b, "prevst", e.PrevCode, true);
                JsonText.Prop(b, "f", e.Path ?? "", true);
                JsonText.Prop(b, "l", e.Layout ?? "", false);
                b.Append('}');
            }
            b.Append("]}");
            return b.ToString();
        }

        // Null when there is no record or it is not an object; `setThen` is the set's size then.
        public static List<Entry> Parse(string raw, out int setThen)
        {
            // Zeroed first so that every early return leaves `setThen` at 0.
            setThen = 0;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            JsonText.Node root = JsonText.Parse(raw);
            if (root == null || root.Kind != JsonText.Kind.Obj) return null;

            JsonText.Node of = root["of"];
            if (of != null) setThen = (int)of.AsLong;

            JsonText.Node items = root["sheets"];
            var list = new List<Entry>();
            // A record without a "sheets" array gives an empty list, not null, so null keeps
            // meaning no record at all.
            if (items == null || items.Items == null) return list;
            foreach (JsonText.Node s in items.Items)
            {
                // Items that are not objects are dropped rather than failing the whole read.
                if (s == null || s.Kind != JsonText.Kind.Obj) continue;
                list.Add(new Entry
                {
                    Id = S(s["id"]), Number = S(s["n"]), Title = S(s["t"]),
                    Path = S(s["f"]), Layout = S(s["l"]), Was = S(s["was"]),
                    Rev = N(s["rev"]), Code = N(s["st"]), Kind = N(s["k"]),
                    PrevRev = N(s["prev"]), PrevCode = N(s["prevst"])
                });
            }
            return list;
        }

        public static List<Entry> Read(string revisionId)
        {
            int setThen;
            return Read(revisionId, out setThen);
        }

        public static List<Entry> Read(string revisionId, out int setThen)
        {
            setThen = 0;
            if (string.IsNullOrEmpty(revisionId)) return null;
            try { return Parse(Db.GetSetting(Key + revisionId), out setThen); }
            catch (Exception ex)
            {
                Fault.Note("IssueSheetsRecord.Read", ex);
                return null;
            }
        }

        public static void Write(string revisionId, int setCount, IList<Entry> sheets)
        {
            // With no revision id there is no key to store under, so nothing is written.
            if (string.IsNullOrEmpty(revisionId)) return;
            Db.SetSetting(Key + revisionId, Json(setCount, sheets));
        }

        // A text value; "" when absent.
        static string S(JsonText.Node n) { return n == null ? "" : (n.AsString ?? ""); }

        // A text value that may be absent: null when it is not there at all.
        static string N(JsonText.Node n) { return n == null ? null : (n.AsString ?? ""); }

        /// <summary>
        /// The five fields with no default stay null when their property was absent, which is how N
        /// reads them.
        /// </summary>
        public sealed class Entry
        {
            public string Rev;
            public string Code;
            public string Kind;
            public string PrevRev;
            public string PrevCode;
            public string Id = "";
            public string Number = "";
            public string Title = "";
            public string Path = "";
            public string Layout = "";
            public string Was = "";
        }
    }
}
