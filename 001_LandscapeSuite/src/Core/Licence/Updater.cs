using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using LandscapeSuite.Core.Licence;
namespace LandscapeSuite.Core.Licence
{
    // The updater that does not ask.
    //
    // The server reports the latest version, the minimum version, where to get the
    // installer and its SHA-256 fingerprint. This class remembers what it was told,
    // downloads a newer installer once per version, checks its fingerprint and starts
    // it silently.
    //
    // Nothing here prompts. Nothing here waits for anyone. A surface that wants to show the
    // version at all reads two small things, `Current` and `Latest`, and draws it or does not.
    internal static class Updater
    {
        static readonly object Lock = new object();
        static string _latest;
        static string _min;
        static string _ready;
        static int _busy;

        // The version this build is.
        public static string Current
        {
            get
            {
                // BuildInfo's full string may carry build metadata after the number
                // ("0.17.0+1db5438"); only the plain number is compared.
                string c = BuildInfo.Version ?? "0.0.0";
                // Cutting only when i > 0 keeps a string that starts with '-' whole rather than
                // cutting it to "".
                int i = c.IndexOfAny(new[] { '+', '-', ' ' });
                return i > 0 ? c.Substring(0, i) : c;
            }
        }

        // The version the server last reported, or null while it has reported none.
        public static string Latest { get { lock (Lock) return _latest; } }

        // The build most recently fetched and started, but not necessarily installed yet;
        // null while nothing has been fetched.
        public static string Ready { get { lock (Lock) return _ready; } }

        // Whether the server has reported a version newer than this build.
        public static bool Newer { get { string l = Latest; return l != null && Compare(l, Current) > 0; } }

        // Whether the server's minimum version is newer than this build.
        public static bool Required { get { lock (Lock) return _min != null && Compare(_min, Current) > 0; } }

        // A developer build: the test hooks assembly sits beside this one.
        public static bool DevInstall
        {
            get
            {
                try { return File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Updater).Assembly.Location) ?? "", "LandscapeSuite.TestHooks.dll")); }
                catch (Exception) { return false; }
            }
        }

        // Where downloaded installers are kept on this computer.
        static string Folder { get { return Path.Combine(ThisPc.Root, "Updates"); } }

        // Negative / zero / positive over the first three dotted parts; any part
        // that is not a number is treated as 0 rather than thrown on.
        public static int Compare(string a, string b)
        {
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            for (int i = 0; i < 3; i++)
            {
                int p = i < x.Length && int.TryParse(x[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out p) ? p : 0;
                int q = i < y.Length && int.TryParse(y[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out q) ? q : 0;
                // Numbers are compared, not text: Compare("1.10.0", "1.9.5") returns 10 - 9 = 1.
                if (p != q) return p - q;
            }
            return 0;
        }

        // The server's "update" node: remembers the latest and minimum versions and, when
        // a newer build is offered with a url and fingerprint, fetches and starts it.
        public static void Take(Json.Node update)
        {
            if (update == null || update.Kind != Json.Kind.Obj) return;
            string latest = Str(update, "latest");
            string url = Str(update, "url");
            string sha = Str(update, "sha256");
            // Both versions are recorded before the url and fingerprint checks, so Newer and
            // Required follow the server even when nothing can be downloaded.
            lock (Lock) { _latest = latest; _min = Str(update, "minVersion"); }
            if (latest == null || url == null || sha == null) return;
            // Only a strictly newer version is fetched; an equal or older one only updates Latest.
            if (Compare(latest, Current) <= 0) return;
            // A developer build is never replaced by a downloaded installer.
            if (DevInstall) return;
            // Only one download at a time; a second ask while one is mid-flight is the same
            // answer as "already done" rather than a second parallel copy of the same file.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try { Fetch(latest, url, sha); }
            catch (Exception e) { Fault.Note("Updater — Torviren " + latest + " was not downloaded", e); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        // Fetched once per version: a version already started is not started again.
        static void Fetch(string version, string url, string sha)
        {
            lock (Lock) if (_ready == version) return;
            Directory.CreateDirectory(Folder);
            string dest = Path.Combine(Folder, "Torviren-Setup-" + version + ".exe");
            // Already on this machine and already the right bytes: not downloaded again, but
            // still handed to the installer below.
            if (!File.Exists(dest) || !string.Equals(Sha256(dest), sha, StringComparison.OrdinalIgnoreCase))
            {
                string part = dest + ".part";
                // OR-ing adds TLS 1.2 while keeping any protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "Torviren/" + BuildInfo.Version;
                // 30 s to get a response, then 120 s allowed for each read or write of the body.
                req.Timeout = 30000; req.ReadWriteTimeout = 120000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (var f = File.Create(part)) rs.CopyTo(f);
                // Download to a .part name and only move it to the real name once the
                // fingerprint matches, so a half-written file is never run.
                if (!string.Equals(Sha256(part), sha, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(part);
                    throw new InvalidDataException("the downloaded file's fingerprint is not the server's");
                }
                // File.Move will not overwrite, so a stale copy under the real name goes first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
            // Reached for a cached file too, so a verified installer is started even when nothing
            // was downloaded.
            Process.Start(new ProcessStartInfo(dest, "/quiet") { UseShellExecute = false, CreateNoWindow = true });
            // Set only after the start call returns; if the start throws, the version is tried
            // again on the next report.
            lock (Lock) _ready = version;
        }

        static string Sha256(string path)
        {
            using (var s = SHA256.Create())
            using (var f = File.OpenRead(path))
            {
                byte[] h = s.ComputeHash(f);
                var sb = new System.Text.StringBuilder(64);
                // Lowercase hex; the comparisons ignore case, so the server may send either case.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static string Str(Json.Node j, string k) { Json.Node v = j[k]; return v == null ? null : v.AsString; }
    }
}
