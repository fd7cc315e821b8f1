using System;
using System.IO;

namespace LandscapeSuite.Core
{
    // A drawing's version, read from its own bytes, not from its filename.
    //
    // The file starts with the magic "AC10nn"; the two digits give the version.
    // A file without that magic, or whose version lies outside MinVersion..MaxVersion,
    // is not treated as a drawing this editor can read.
    public static class DwgHeader
    {
        /// <summary>
        /// Files shorter than this are refused before any read, so the header probe never opens a
        /// stub or an empty placeholder.
        /// </summary>
        public const long MinBytes = 1024;
        public const int MinVersion = 1009;
        // The newest version this editor reads (AC1032).
        public static int MaxVersion = 1032;

        // The version a file's own magic names, or -1 for a file that is not a drawing.
        public static int VersionOf(byte[] head)
        {
            if (head == null || head.Length < 6) return -1;
            if (head[0] != (byte)'A' || head[1] != (byte)'C' || head[2] != (byte)'1' || head[3] != (byte)'0') return -1;
            if (head[4] < (byte)'0' || head[4] > (byte)'9' || head[5] < (byte)'0' || head[5] > (byte)'9') return -1;
            // Two ASCII digits after "AC10" give 1000 plus their value, so "AC1027" yields 1027; a
            // result is always within 1000..1099.
            return 1000 + (head[4] - (byte)'0') * 10 + (head[5] - (byte)'0');
        }

        // true when the file at path is a drawing this editor can read. When it is not, 'why' says so in a few words.
        public static bool IsDwg(string path, out string why)
        {
            why = null;
            if (string.IsNullOrWhiteSpace(path)) { why = "no path"; return false; }
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) { why = "not found"; return false; }
                if (fi.Length < MinBytes) { why = "too small to be a drawing (" + fi.Length.ToString() + " bytes)"; return false; }
                // Shared access: the drawing being probed may already be open elsewhere,
                // and a plain Open would refuse and call the file unreadable.
                var head = new byte[6];
                int got = 0;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // A single Read may return fewer bytes than asked, so it loops until six
                    // arrive or the stream ends.
                    while (got < 6)
                    {
                        int n = fs.Read(head, got, 6 - got);
                        if (n <= 0) break;
                        got += n;
                    }
                }
                // A file that ends inside the first six bytes is reported apart from one whose
                // magic is wrong.
                if (got < 6) { why = "its first bytes could not be read"; return false; }

                int v = VersionOf(head);
                // Printable keeps the quoted header free of control characters before it goes into
                // the message.
                if (v < 0) { why = "not a drawing (its header reads \"" + Printable(head) + "\")"; return false; }
                if (v < MinVersion) { why = "too old a drawing (AC" + v.ToString() + ")"; return false; }
                // MaxVersion is a settable static, so this bound follows whatever value it holds
                // at call time.
                if (v > MaxVersion) { why = "a newer drawing (AC" + v.ToString() + ") than this AutoCAD reads (AC" + MaxVersion.ToString() + ")"; return false; }
                return true;
            }
            catch (Exception ex) { why = "its header could not be read (" + ex.GetType().Name + ": " + ex.Message + ")"; return false; }
        }

        /// <summary>
        /// Convenience overload for callers that need only the yes or no, discarding the reason.
        /// </summary>
        public static bool IsDwg(string path) { string why; return IsDwg(path, out why); }

        // Bytes that are not characters become '·', so the message never carries control characters.
        private static string Printable(byte[] b)
        {
            var c = new char[b.Length];
            for (int i = 0; i < b.Length; i++) c[i] = (b[i] < 32 || b[i] >= 127) ? '·' : (char)b[i];
            return new string(c);
        }
    }
}
