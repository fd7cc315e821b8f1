/*
 * Writes the .pat text for a LaySpec into PatternCache.Dir, under the name from
 * LayPattern.PatName, then makes sure the hatch folder is on the support path. Names that
 * AcadPatterns recognises are never written. Text that is not plain ASCII throws before any file
 * is touched. Writing goes through a .tmp file and a rename, and is skipped when the file already
 * holds the same text. Crumb calls mark each step when a listener is set.
 */
using System;
using System.IO;
using System.Text;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Core.Lay
{
    // Writes a laying pattern as an ASCII .pat file into the pattern folder.
    public static class LayPatFile
    {
        public static string Ensure(LaySpec s)
        {
            string name = LayPattern.PatName(s);
            LayPlacer.Crumb?.Invoke("patfile text");
            string text = LayPattern.PatText(s);
            LayPlacer.Crumb?.Invoke("patfile dir");
            string dir = PatternCache.Dir;
            LayPlacer.Crumb?.Invoke("patfile write " + dir);
            Ensure(name, text, dir);
            LayPlacer.Crumb?.Invoke("patfile support");
            SupportPath();
            LayPlacer.Crumb?.Invoke("patfile done");
            return name;
        }

        public static bool EnsureFromName(string name)
        {
            LaySpec spec = LayPattern.ParseName(name);
            // A name that LayPattern cannot parse returns false, and nothing is written.
            if (spec == null) return false;
            Ensure(spec);
            return true;
        }

        public static bool Ensure(string name, string text, string dir)
        {
            if (AcadPatterns.IsAcad(name)) return false;
            if (!IsAscii(text))
                throw new InvalidOperationException("A pattern file must be plain ASCII: " + name);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + ".pat");
            try
            {
                // A read error does not stop the write; the file is simply rewritten.
                if (File.Exists(path) && File.ReadAllText(path, Encoding.ASCII) == text) return false;
            }
            catch (IOException)
            {
            }
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, Encoding.ASCII);
            // The old file is deleted first, because File.Move fails when the target already
            // exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            return true;
        }

        public static bool Ready(string name, string text, string dir)
        {
            if (AcadPatterns.IsAcad(name)) return true;
            Ensure(name, text, dir);
            // True only if the file is present after the write attempt.
            return File.Exists(Path.Combine(dir, name + ".pat"));
        }

        public static bool Exists(string name)
        {
            try
            {
                return PatternCache.Exists(name);
            }
            catch
            {
                // Any error while checking counts as missing.
                return false;
            }
        }

        public static bool IsAscii(string text)
        {
            string t = text ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Printable characters from space to '~' are allowed, plus CR, LF and tab. DEL and
                // anything above it are refused.
                if (c > '~' || (c < ' ' && c != '\r' && c != '\n' && c != '\t')) return false;
            }
            return true;
        }

        private static void SupportPath()
        {
            try
            {
                // A failure here is only noted, so the pattern file still counts as written.
                HatchImporter.EnsureSupportPath();
            }
            catch (Exception ex)
            {
                Fault.Note("LayPatFile — the Hatches folder may not be on the support path", ex);
            }
        }
    }
}
