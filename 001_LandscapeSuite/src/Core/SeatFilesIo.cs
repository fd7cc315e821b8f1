using System;
using System.IO;
using System.Text;
using System.Threading;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Reads and writes the small text files that carry one seat's word beside a
    /// shared job. Reads share the file with writers and retry briefly; faults are
    /// noted and swallowed.
    /// </summary>
    public static class SeatFilesIo
    {
        /// <summary>Whole-file read for small control files, sharing read, write and
        /// delete with others. Null when the file is missing or could not be read after
        /// a brief retry.</summary>
        public static string ReadShared(string path)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                               FileShare.ReadWrite | FileShare.Delete))
                    using (var r = new StreamReader(fs, Encoding.UTF8))
                        return r.ReadToEnd();
                }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
                catch (Exception ex)
                {
                    // Only the second failure is noted, so a transient clash leaves no trace.
                    if (attempt == 1) Fault.Note("SeatFilesIo.ReadShared — " + path, ex);
                }
                // One 25 ms pause before the single retry covers a writer that is briefly holding
                // the file.
                try { Thread.Sleep(25); } catch { }
            }
            return null;
        }

        /// <summary>Write a small file in one go: into a temp beside it, then swapped in
        /// whole — so another seat reading the share sees the old line or the new one,
        /// never half of one. The content is BOM-free. On failure the temp is removed
        /// and false is returned.</summary>
        public static bool WriteWhole(string path, string text)
        {
            // A random suffix keeps two writers of the same path from using the same temp file.
            var tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // File.Replace swaps a whole file in, so a reader sees either the old text or the
                // new, never half; Move is used when there is nothing to replace yet.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                Fault.Note("SeatFilesIo.WriteWhole — " + path, ex);
                return false;
            }
        }

        /// <summary>Create a file ONLY if nothing by that name is there. False when it
        /// already exists or could not be written.</summary>
        public static bool CreateNew(string path, string text)
        {
            try
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                var bytes = new UTF8Encoding(false).GetBytes(text ?? "");
                // CreateNew fails if the file exists, so only one seat can win the create; that
                // failure shows up as an IOException and returns false without a note.
                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    fs.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (IOException) { return false; }   // already there
            catch (Exception ex) { Fault.Note("SeatFilesIo.CreateNew — " + path, ex); return false; }
        }
    }
}
