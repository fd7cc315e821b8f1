using System;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // One library's name and id, kept in library.json at the library root. This is a label only:
    // nothing is joined on these ids or matched on these names.
    //
    // A file that exists but cannot be read is reported once and left as it is; the library then
    // stays unnamed and nothing else is affected.
    public static class LibraryIdentity
    {
        public const string FileName = "library.json";
        public const int FileFormat = 1;

        /// <summary>
        /// The library's identity, minting and writing one if the library carries none yet. Read
        /// <see cref="Info.Problem"/> before assuming a file now exists.
        /// </summary>
        public static Info Ensure()
        {
            return Load(true);
        }

        /// <summary>
        /// Read-only: the identity if there is one, never a write.
        /// </summary>
        public static Info Peek()
        {
            return Load(false);
        }

        private static Info Load(bool mint)
        {
            var r = new Info();
            string root = null;
            try { root = Db.LibraryRoot; }
            catch (Exception e) { r.Problem = e.Message; return r; }
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                r.Problem = "the library folder is not on this PC";
                return r;
            }
            string path = Path.Combine(root, FileName);
            try
            {
                if (File.Exists(path))
                {
                    // Json.Parse returning null leaves Id empty, so such a file is reported below
                    // as carrying no id and is never overwritten.
                    Json.Node n = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                    if (n != null)
                    {
                        r.Id = NodeText(n, "id");
                        r.Name = NodeText(n, "name");
                        r.CreatedUtc = NodeText(n, "created_utc");
                        // A file with no format reads as 0, which is never FileFormat.
                        r.Format = n["format"] == null ? 0 : (int)n["format"].AsLong;
                    }
                    // An existing file without an id is reported but returned without minting,
                    // even from Ensure.
                    if (!r.Known)
                        r.Problem = "the library.json at the library root carries no id; it has been left exactly as it is";
                    return r;
                }
            }
            catch (Exception e)
            {
                // Unreadable: one problem, said once, and no write - overwriting could break a
                // library's identity on a bad read.
                r.Problem = e.Message;
                Fault.Note("LibraryIdentity — library.json could not be read; this library stays unnamed (nothing else is affected)", e);
                return r;
            }
            // Reached only when no file exists.
            if (!mint) return r;                                    // Peek: a missing file is a fact, not a defect

            try
            {
                r.Id = Guid.NewGuid().ToString("N");
                r.Name = FolderName(root);                          // the library folder's name as a starting point
                // Time is recorded in UTC with an invariant, culture-free pattern, so the stamp
                // reads the same on every PC.
                r.CreatedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                r.Format = FileFormat;
                var sb = new StringBuilder("{");
                Json.PropNum(sb, "format", FileFormat, true);
                Json.Prop(sb, "id", r.Id, true);
                Json.Prop(sb, "name", r.Name, true);
                Json.Prop(sb, "created_utc", r.CreatedUtc, false);
                sb.Append('}');
                // The identity is written before it is returned; if the write throws, the catch
                // below clears every field.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e)
            {
                r.Id = ""; r.Name = ""; r.CreatedUtc = ""; r.Format = 0;    // an identity that was not written is not kept
                r.Problem = e.Message;
                Fault.Note("LibraryIdentity — library.json could not be written; the suite carries on exactly as it did before this file existed", e);
            }
            return r;
        }

        /// <summary>
        /// The library root's own folder name, or "Library" when there is none.
        /// </summary>
        private static string FolderName(string root)
        {
            try
            {
                // Trailing separators are trimmed first so that "D:\Lib\" names "Lib" rather than
                // an empty string.
                var d = new DirectoryInfo(root.TrimEnd('\\', '/')).Name;
                return string.IsNullOrEmpty(d) ? "Library" : d;
            }
            catch { return "Library"; }
        }

        private static string NodeText(Json.Node n, string key)
        {
            var v = n[key];
            return v == null ? "" : (v.AsString ?? "");
        }

        /// <summary>
        /// A library's identity as the suite reads it. Nothing here may be used as a key into any store.
        /// </summary>
        public class Info
        {
            public string Id = "";
            public string Name = "";
            public string CreatedUtc = "";
            public int Format;
            /// <summary>
            /// Why Id is empty when it is.
            /// </summary>
            public string Problem;

            public bool Known { get { return !string.IsNullOrEmpty(Id); } }

            /// <summary>
            /// The sentence a library is identified by: its name and the first eight characters of its id.
            /// </summary>
            public string Text
            {
                get
                {
                    if (!Known) return "an unnamed library";
                    // An id holding a name reads as "Plants" (1a2b3c4d); an empty name shows as
                    // "library".
                    return "\"" + (string.IsNullOrEmpty(Name) ? "library" : Name) + "\" (" + ShortId + ")";
                }
            }

            /// <summary>
            /// The first eight characters of the id - never a key.
            /// </summary>
            public string ShortId { get { return string.IsNullOrEmpty(Id) ? "" : (Id.Length > 8 ? Id.Substring(0, 8) : Id); } }
        }
    }
}
