using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The one path by which a project drawing is written.
    ///
    /// Database.SaveAs writes a DWG in place, so a save that fails part-way leaves a damaged drawing behind.
    /// Here SaveAs writes to a temp beside the real file, the temp is checked to read as a DWG and not to
    /// have shrunk, and only then is it moved in, keeping the replaced file aside until the swap is done.
    /// Every refusal leaves the existing drawing untouched.
    /// </summary>
    public static class SafeDwg
    {
        /// <summary>
        /// This must match the tail of HeldWords and NotWritableWords word for word. NothingWritten
        /// recognises those messages only by finding this substring.
        /// </summary>
        private const string NothingWrittenTail = ": nothing was written, the file is as it was.";

        /// <summary>Set by the host to say whether a path is open as a document in this AutoCAD.</summary>
        public static System.Func<string, bool> OpenHere;
        /// <summary>The people the project has already introduced, for naming whoever holds a project drawing open.</summary>
        public static System.Func<List<People.Person>> PeopleNow;

        /// <summary>Write <paramref name="db"/> over <paramref name="path"/> by SaveAs to a temp and a checked move.
        /// True only if <paramref name="path"/> now holds the new content.</summary>
        public static bool SaveOver(Database db, string path, out string error)
        {
            // By default a written file under half the existing size is refused.
            return SaveOver(db, path, false, out error);
        }
        /// <summary>As above; with <paramref name="newContent"/> set, a written file smaller than half the
        /// existing one is not refused.</summary>
        public static bool SaveOver(Database db, string path, bool newContent, out string error)
        {
            error = null;
            if (db == null) { error = "no database"; return false; }
            if (string.IsNullOrEmpty(path)) { error = "no path"; return false; }

            string tmp = null;
            string keep = null;
            try
            {
                string dir = Path.GetDirectoryName(path);
                string stem = Path.GetFileNameWithoutExtension(path);
                tmp = TempFor(path);

                // Where the replaced file is held during the swap.
                keep = Path.Combine(dir, stem + "_lsprev.tmp.bak");
                // Clears a holding file left by an earlier interrupted save before the swap uses
                // this name again.
                Del(keep);

                long oldSize = 0;
                long newSize;
                if (File.Exists(path))
                {
                    // If the size cannot be read, nothing has been touched yet, so only the temp
                    // and holding names are cleared.
                    try { oldSize = new FileInfo(path).Length; }
                    catch (Exception qe)
                    {
                        error = "could not read the current size of " + Path.GetFileName(path) + " (" + qe.Message
                            + ") — refused rather than overwrite a file we cannot check; your drawing was left untouched";
                        return Fail(tmp, keep);
                    }
                    // An existing file of 0 bytes is refused outright. Left through, oldSize would
                    // be 0 and the shrink check below would silently pass anything.
                    if (oldSize <= 0)
                    {
                        error = "the existing " + Path.GetFileName(path) + " reads as 0 bytes — refused, because a damaged file "
                            + "gives nothing to compare the new one against; your drawing was left untouched";
                        return Fail(tmp, keep);
                    }
                }
                db.SaveAs(tmp, DwgVersion.Current);
                if (!File.Exists(tmp))
                {
                    error = "nothing was written";
                    return Fail(tmp, keep);
                }
                // The size is read before the DWG check so the refusal message can report it.
                newSize = new FileInfo(tmp).Length;
                if (!LooksLikeDwg(tmp))
                {
                    error = "the written file is not a readable DWG (" + newSize.ToString() + " bytes) — your drawing was left untouched";
                    return Fail(tmp, keep);
                }
                // The check uses integer halving. With an old size of 1,001 bytes the floor is
                // 500, so 499 bytes is refused and 500 passes. With newContent set this check is
                // skipped.
                if (!newContent && oldSize > 0 && newSize < oldSize / 2)
                {
                    error = "the written file shrank from " + oldSize.ToString() + " to "
                        + newSize.ToString() + " bytes — refused, your drawing was left untouched";
                    return Fail(tmp, keep);
                }
            }
            catch (Exception e)
            {
                Fault.Note("SafeDwg.SaveOver", e);
                error = e.Message;
                // Any exception before the swap leaves the drawing untouched, so only the temp and
                // holding file need removing.
                Del(tmp);
                Del(keep);
                return false;
            }
            // This runs outside the try above, so its own error message reaches the caller and is
            // not replaced by a generic one.
            return PutInPlace(tmp, path, keep, out error);
        }

        /// <summary>The final act of a save: move the verified temp in at <paramref name="path"/>, keeping the
        /// replaced file at <paramref name="keep"/> during the swap. Where File.Replace is refused, the temp's bytes
        /// are copied over the file instead; where the file cannot be opened for writing either, nothing is written.</summary>
        public static bool PutInPlace(string tmp, string path, string keep, out string error)
        {
            error = null;
            bool partial = false;
            try
            {
                // With no drawing to replace, a plain move is enough and there is no replaced file
                // to hold.
                if (!File.Exists(path)) { File.Move(tmp, path); Del(keep); CleanLeftovers(path, tmp); return true; }

                // The replaced drawing goes to keep, and metadata errors are ignored. When the
                // swap is refused entirely, the catch falls back to copying bytes in place.
                try { File.Replace(tmp, path, keep, true); }
                catch (Exception rep)
                {
                    FileStream src = null;
                    FileStream dst = null;
                    try
                    {
                        src = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // Opening with FileShare.None fails while anything else has the drawing
                        // open. That failure is what lets this path write nothing rather than copy
                        // under another program.
                        try { dst = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None); }
                        catch (Exception open)
                        {
                            // A drawing something else has open is told apart from one that cannot be written at all.
                            bool held = IsHeldError(open);
                            Fault.Note(held
                                ? "SafeDwg.SaveOver/File.Replace refused — held by another program, nothing written"
                                : "SafeDwg.SaveOver/File.Replace refused — not opened for writing, nothing written", open);
                            error = held ? HeldWords(path) : NotWritableWords(path, open);
                            // The source stream opened the temp with FileShare.Read only, so it
                            // must be closed before Del(tmp) can remove the temp.
                            src.Dispose();
                            src = null;
                            Del(tmp);
                            Del(keep);
                            return false;
                        }
                        Fault.Note("SafeDwg.SaveOver/File.Replace refused — copied instead", rep);
                        // From here until the flush completes, a failure can leave the drawing
                        // half-overwritten. The outer catch reads this flag to keep the temp
                        // instead of deleting it.
                        partial = true;
                        src.CopyTo(dst);
                        // Truncates the drawing to the temp's length. Copying over an existing
                        // file leaves the old file's tail in place, so a 10,000-byte drawing
                        // overwritten by an 8,000-byte temp would keep 2,000 stale bytes at its
                        // end.
                        dst.SetLength(src.Length);
                        // Flushes through to disk before the flag is cleared, so "not partial"
                        // means the bytes are really written.
                        dst.Flush(true);
                        dst.Dispose();
                        dst = null;
                        partial = false;
                    }
                    finally
                    {
                        if (dst != null) dst.Dispose();
                        if (src != null) src.Dispose();
                    }
                }
                // The holding file is dropped only after the new content is in place.
                Del(keep);
                Del(tmp);
                CleanLeftovers(path, tmp);
                return true;
            }
            catch (Exception e)
            {
                Fault.Note("SafeDwg.SaveOver", e);
                if (partial)
                {
                    // The copy broke off part-way: the temp is the good version and is left where it is.
                    error = "your drawing was damaged while it was being replaced. The good version is at " + tmp
                        + " — copy it back over " + path + " before opening it. (" + e.Message + ")";
                    // The temp is deliberately not deleted here, because it is the only whole copy
                    // of the new content.
                    Del(keep);
                    return false;
                }
                error = e.Message; Del(tmp); Del(keep); return false;
            }
        }

        /// <summary>The message for a drawing that is held open elsewhere: who holds it where that can be told,
        /// that nothing was written, and what to do.</summary>
        public static string HeldWords(string path)
        {
            string name;
            try { name = Path.GetFileName(path) ?? ""; } catch { name = path ?? ""; }
            if (name.Length == 0) name = "The drawing";

            bool yours;
            string who = Holder(path, out yours);
            string said = yours
                ? " is open in your AutoCAD"
                : !string.IsNullOrEmpty(who)
                    ? " is open by " + who + " (their AutoCAD has it)"
                    : " is open in another program (another seat or AutoCAD has it)";
            // This tail must stay identical to NothingWrittenTail, or NothingWritten will stop
            // recognising the message.
            return name + said + ": nothing was written, the file is as it was. Close it there and try again.";
        }

        /// <summary>The message for a file that could not be opened for writing for some other reason.</summary>
        private static string NotWritableWords(string path, Exception ex)
        {
            string name;
            try { name = Path.GetFileName(path) ?? ""; } catch { name = path ?? ""; }
            string said = ex == null ? "" : ex.Message.Trim().TrimEnd('.');
            return name + " could not be opened for writing (" + said + "): nothing was written, the file is as it was.";
        }

        /// <summary>True when <paramref name="error"/> is one of the messages that say nothing was written.</summary>
        public static bool NothingWritten(string error)
        {
            return !string.IsNullOrEmpty(error) && error.IndexOf(NothingWrittenTail, StringComparison.Ordinal) >= 0;
        }

        /// <summary>Is the drawing file at <paramref name="path"/> held by another process right now?
        /// False for a file that is not there.</summary>
        public static bool HeldNow(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                // Asks for exclusive access. Any other handle on the file makes this throw, and
                // the throw is classified below.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                return false;
            }
            catch (Exception ex)
            {
                // Other failures, such as access denied, give false, so "held" means only a
                // sharing or lock violation.
                return IsHeldError(ex);
            }
        }

        /// <summary>Is this refusal a sharing violation (32) or lock violation (33)?</summary>
        private static bool IsHeldError(Exception ex)
        {
            if (!(ex is IOException io) || ex is FileNotFoundException || ex is DirectoryNotFoundException) return false;
            int hr = io.HResult;
            // Only a Win32 error wrapped as an HRESULT (upper half 0x8007) is looked at. The low
            // 16 bits are the Win32 code, so 0x80070020 gives 32.
            if ((hr & unchecked((int)0xFFFF0000)) != unchecked((int)0x80070000)) return false;
            int code = hr & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>Who holds this drawing: this AutoCAD (<paramref name="you"/>), otherwise the person named
        /// for the login in its lock file, otherwise null.</summary>
        private static string Holder(string path, out bool you)
        {
            you = false;
            try
            {
                // The own-document check comes first, so this session's own lock file is never
                // reported as someone else's.
                if (OpenHereNow(path)) { you = true; return null; }
                if (!HeldElsewhere(path)) return null;

                string login, machine;
                if (!LockFileNames(path, out login, out machine)) return null;

                // The current user on this machine is not named.
                if (string.Equals(login, People.Login, StringComparison.OrdinalIgnoreCase)
                    && (machine.Length == 0 || string.Equals(machine, People.Machine, StringComparison.OrdinalIgnoreCase)))
                    return null;

                List<People.Person> who = null;
                // A failing PeopleNow is treated like an unset one, and the name is then looked up
                // with no list.
                try { who = PeopleNow == null ? null : PeopleNow(); } catch { who = null; }
                return People.NameFor(who, login, machine);
            }
            catch { return null; }
        }

        /// <summary>True when this process has the drawing open as a document, asked through
        /// <see cref="OpenHere"/> where set.</summary>
        private static bool OpenHereNow(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // The delegate is copied to a local, so a host clearing OpenHere between the null
                // test and the call cannot cause a null call.
                Func<string, bool> test = OpenHere;
                return test != null ? test(path) : OpenAsDocument(path);
            }
            catch { return false; }
        }

        /// <summary>
        /// Kept as a separate, non-inlined method so DrawingFactsReader is only reached when
        /// OpenHere is unset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool OpenAsDocument(string path)
        {
            return DrawingFactsReader.OpenDocFor(path) != null;
        }

        /// <summary>The login and machine named in the drawing's lock file; "" where the file offers none.
        /// False where there is no lock file or nothing in it.</summary>
        public static bool LockFileNames(string dwgPath, out string login, out string machine)
        {
            login = "";
            machine = "";
            string raw = LockFileText(LockFileOnDisk(dwgPath));
            if (string.IsNullOrEmpty(raw)) return false;

            var names = new List<string>();
            foreach (string ln in raw.Split('\n'))
            {
                // Control characters and '|' are stripped from each line.
                var chars = new System.Text.StringBuilder();
                foreach (char c in ln)
                    if (c >= ' ' && c != '|') chars.Append(c);
                string name = chars.ToString().Trim();
                if (name.Length > 0) names.Add(name);
                // Only the first two non-empty lines are used, the login first and the machine
                // second. Any further lines are ignored.
                if (names.Count >= 2) break;
            }
            if (names.Count == 0) return false;
            login = names[0];
            if (names.Count > 1) machine = names[1];
            return true;
        }

        /// <summary>The lock file's text, read with shared access; null where it cannot be read.</summary>
        public static string LockFileText(string lockFile)
        {
            if (string.IsNullOrEmpty(lockFile)) return null;
            try
            {
                // Wide sharing lets the lock file be read while its owning session still has it
                // open for writing.
                using (var fs = new FileStream(lockFile, FileMode.Open, FileAccess.Read,
                                               FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var sr = new StreamReader(fs))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

        /// <summary>A temp name in the drawing's own folder that no existing file has.</summary>
        public static string TempFor(string path)
        {
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            string temp = Path.Combine(dir, stem + "_lswrite.tmp.dwg");
            // Numbering starts at 2 because the unnumbered name counts as the first. The loop only
            // skips names that already exist; it reserves nothing.
            for (int n = 2; File.Exists(temp); n++)
                temp = Path.Combine(dir, stem + "_lswrite-" + n.ToString() + ".tmp.dwg");
            return temp;
        }

        /// <summary>Is <paramref name="name"/> one of the temps <see cref="TempFor"/> makes for the drawing <paramref name="stem"/>?</summary>
        private static bool IsTempOf(string stem, string name)
        {
            if (string.IsNullOrEmpty(stem) || string.IsNullOrEmpty(name)) return false;
            if (string.Equals(name, stem + "_lswrite.tmp.dwg", StringComparison.OrdinalIgnoreCase)) return true;

            string mid = stem + "_lswrite-";
            if (!name.StartsWith(mid, StringComparison.OrdinalIgnoreCase)
                || !name.EndsWith(".tmp.dwg", StringComparison.OrdinalIgnoreCase)) return false;
            // This takes the number between the stem and the extension. For
            // "Plan_lswrite-12.tmp.dwg" with the stem "Plan", that number is "12", and only digits
            // are accepted.
            string n = name.Substring(mid.Length, name.Length - mid.Length - ".tmp.dwg".Length);
            if (n.Length == 0) return false;
            foreach (char c in n) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>Removes temps earlier writes of this drawing left behind: only those older than the drawing
        /// itself, not <paramref name="mine"/>, and not any still open. Returns how many were removed.</summary>
        private static int CleanLeftovers(string path, string mine)
        {
            int n = 0;
            try
            {
                string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem) || !Directory.Exists(dir)) return 0;
                DateTime floor = File.GetLastWriteTimeUtc(path);
                foreach (string f in Directory.GetFiles(dir, stem + "_lswrite*.tmp.dwg"))
                {
                    try
                    {
                        // The wildcard also matches names such as "Plan_lswriteX.tmp.dwg". Only
                        // the exact patterns TempFor produces go on to be deleted.
                        if (!IsTempOf(stem, Path.GetFileName(f))) continue;
                        if (!string.IsNullOrEmpty(mine) && string.Equals(f, mine, StringComparison.OrdinalIgnoreCase)) continue;
                        // floor is the drawing's write time taken after this save's swap. A temp
                        // of the same age or newer may belong to a write still under way, so it is
                        // kept.
                        if (File.GetLastWriteTimeUtc(f) >= floor) continue;   // only temps older than the drawing
                        // The exclusive open throws for a temp some other write still holds, so
                        // that temp is skipped, not deleted.
                        using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                        File.Delete(f);
                        n++;
                    }
                    catch { }   // one stubborn temp costs nothing
                }
            }
            catch { }
            return n;
        }

        /// <summary>Is this drawing held by an AutoCAD session? True where its .dwl or .dwl2 lock file exists
        /// and cannot be opened exclusively, or where that cannot be checked.</summary>
        public static bool HeldElsewhere(string dwgPath)
        {
            if (string.IsNullOrEmpty(dwgPath)) return false;
            foreach (string ext in new[] { ".dwl", ".dwl2" })
            {
                string lockFile;
                try { lockFile = Path.ChangeExtension(dwgPath, ext); }
                catch { return true; }
                bool there;
                try { there = File.Exists(lockFile); }
                catch { return true; }
                if (!there) continue;
                try
                {
                    using (new FileStream(lockFile, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                }
                catch (IOException) { return true; }                    // open in another process
                catch (UnauthorizedAccessException) { return true; }   // present and not clearable: presume held
                catch (Exception) { return true; }
            }
            return false;
        }

        /// <summary>The drawing's .dwl lock file, or null where there is none.</summary>
        public static string LockFileOnDisk(string dwgPath)
        {
            if (string.IsNullOrEmpty(dwgPath)) return null;
            string lockFile;
            try { lockFile = Path.ChangeExtension(dwgPath, ".dwl"); }
            catch { return null; }
            try { return File.Exists(lockFile) ? lockFile : null; }
            catch { return null; }
        }

        /// <summary>The file name of a document open in this AutoCAD with the same folder and name as
        /// <paramref name="dwgPath"/> but a different path, or null.</summary>
        public static string SiblingHoldingLock(string dwgPath)
        {
            if (string.IsNullOrEmpty(dwgPath)) return null;
            try
            {
                string dir = Path.GetDirectoryName(dwgPath) ?? "";
                string stem = Path.GetFileNameWithoutExtension(dwgPath) ?? "";
                if (stem.Length == 0) return null;
                foreach (Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    string f; try { f = d.Name ?? ""; } catch { continue; }
                    if (f.Length == 0 || DrawingPath.Same(f, dwgPath)) continue;
                    string fd, fs;
                    try { fd = Path.GetDirectoryName(f) ?? ""; fs = Path.GetFileNameWithoutExtension(f) ?? ""; }
                    catch { continue; }
                    // The same appended name on both sides means the folders are compared through
                    // DrawingPath.Same in matching form.
                    if (string.Equals(fs, stem, StringComparison.OrdinalIgnoreCase) && DrawingPath.Same(fd + "\\x", dir + "\\x"))
                        return Path.GetFileName(f);
                }
            }
            catch { }
            return null;
        }

        /// <summary>Could this file be a drawing? A .dxf is checked as DXF, anything else as DWG.</summary>
        public static bool LooksLikeDrawing(string file)
        {
            return (file ?? "").EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)
                ? LooksLikeDxf(file) : LooksLikeDwg(file);
        }

        public static bool IsRecoveryCopy(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string name; try { name = Path.GetFileName(path) ?? ""; } catch { name = path; }
            return name.EndsWith(".sv$", StringComparison.OrdinalIgnoreCase)   // autosave
                || name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)   // the drawing as of the last save
                || name.EndsWith("_recover.dwg", StringComparison.OrdinalIgnoreCase);  // a recovered drawing
        }

        /// <summary>The note for a file skipped as one of AutoCAD's recovery copies.</summary>
        public static string RecoveryCopyNote(string path)
        {
            string name; try { name = Path.GetFileName(path) ?? ""; } catch { name = path ?? ""; }
            string which = name.EndsWith(".sv$", StringComparison.OrdinalIgnoreCase) ? "AutoCAD's autosave"
                : name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) ? "AutoCAD's backup copy"
                : "AutoCAD's recovery copy";
            return "skipped " + name + " — " + which + ", not a drawing of this project";
        }

        /// <summary>True for a file of at least 1024 bytes whose header starts with "AC1" and a digit or later character.</summary>
        public static bool LooksLikeDwg(string file)
        {
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                                               FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Anything under 1,024 bytes is rejected before the header is read.
                    if (fs.Length < 1024) return false;   // too small to be a drawing
                    byte[] h = new byte[6];
                    if (fs.Read(h, 0, 6) != 6) return false;
                    // Only the first four of the six bytes read are tested. The fourth must be '0'
                    // or any byte above it.
                    return h[0] == 0x41 && h[1] == 0x43 && h[2] == 0x31 && h[3] >= 0x30;  // "AC1"
                }
            }
            catch { return false; }
        }

        /// <summary>A binary DXF sentinel, or ASCII starting with group code 0 or 999.</summary>
        public static bool LooksLikeDxf(string file)
        {
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                                               FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Files under 16 bytes cannot hold a group code line plus its value, so they
                    // are rejected.
                    if (fs.Length < 16) return false;
                    byte[] head = new byte[64];
                    int n = fs.Read(head, 0, head.Length);
                    const string sentinel = "AutoCAD Binary DXF";
                    // The binary form is recognised by its leading sentinel alone.
                    if (n >= sentinel.Length && System.Text.Encoding.ASCII.GetString(head, 0, sentinel.Length) == sentinel)
                        return true;
                    int i = 0;
                    if (n >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) i = 3;  // a BOM some tools put first
                    while (i < n && (head[i] == ' ' || head[i] == '\t' || head[i] == '\r' || head[i] == '\n')) i++;
                    int g0 = i;
                    while (i < n && head[i] >= '0' && head[i] <= '9') i++;
                    // A group code must end at a line break or space. For example, "
                    // 0\r\nSECTION" gives "0". With no digits, num is empty and the check fails.
                    if (i >= n || (head[i] != '\r' && head[i] != '\n' && head[i] != ' ')) return false;
                    string num = System.Text.Encoding.ASCII.GetString(head, g0, i - g0);
                    return num == "0" || num == "999";
                }
            }
            catch { return false; }
        }

        /// <summary>A backup path in <paramref name="dir"/> named after the drawing and the current time,
        /// numbered where that name is taken.</summary>
        public static string UniqueBackupPath(string dir, string path)
        {
            string name = Path.GetFileNameWithoutExtension(path)
                + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string p = Path.Combine(dir, name + ".dwg");
            for (int n = 2; File.Exists(p); n++)                 // two writes in the same second
                p = Path.Combine(dir, name + "-" + n.ToString() + ".dwg");
            return p;
        }

        /// <summary>Writes a drawing that does not exist yet: SaveAs to a temp beside the target, checked to
        /// read as a DWG, then moved into place. False if the file is already there, appears meanwhile, or
        /// its lock file is held.</summary>
        public static bool SaveNew(Database db, string path, out string error)
        {
            error = null;
            if (db == null) { error = "no database"; return false; }
            if (string.IsNullOrEmpty(path)) { error = "no path"; return false; }
            string tmp = null;
            try
            {
                if (File.Exists(path))
                { error = System.IO.Path.GetFileName(path) + " is already there — a new file is never written over a drawing"; return false; }
                // A lock file held without the drawing itself being present is enough to refuse.
                if (HeldElsewhere(path))
                { error = System.IO.Path.GetFileName(path) + " is held by an AutoCAD session (its lock file is open) — not written"; return false; }
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // This fixed temp name is cleared before use, unlike TempFor, which picks a free
                // name.
                tmp = Path.Combine(dir ?? "", Path.GetFileNameWithoutExtension(path) + "_lsnew.tmp.dwg");
                Del(tmp);
                db.SaveAs(tmp, DwgVersion.Current);
                if (!File.Exists(tmp))
                { error = "nothing was written"; Del(tmp); return false; }
                if (!LooksLikeDwg(tmp))
                { error = "the written file is not a readable DWG — nothing was put at " + System.IO.Path.GetFileName(path); Del(tmp); return false; }
                // This is checked again because another process may create the file while SaveAs
                // runs. File.Move would also throw if the destination exists, and the catch would
                // then drop the temp.
                if (File.Exists(path))
                { error = System.IO.Path.GetFileName(path) + " appeared while it was being written — left as it is"; Del(tmp); return false; }
                File.Move(tmp, path);
                return true;
            }
            catch (Exception e) { Fault.Note("SafeDwg.SaveNew", e); error = e.Message; Del(tmp); return false; }
        }

        /// <summary>Puts a drawing file on disk from its snapshot copy (<paramref name="copy"/>), without opening it
        /// in this AutoCAD. The copy goes in beside the real drawing, is checked to read as a DWG and to match the
        /// snapshot's size, and only then replaces it.</summary>
        public static bool ReplaceFromCopy(string copy, string path, bool openHere, out string error)
        {
            error = null;
            string tmp = null;
            string held = null;
            try
            {
                if (string.IsNullOrEmpty(copy) || !File.Exists(copy)) { error = "the snapshot's copy is not there"; return false; }
                if (!LooksLikeDwg(copy))
                { error = "the snapshot's copy does not read as a drawing — nothing was put back"; return false; }
                // The open-here refusal comes only after the snapshot copy has been checked, so a
                // bad copy is reported first.
                if (openHere)
                { error = System.IO.Path.GetFileName(path) + " is open in this AutoCAD — close it first; a drawing is never replaced while it is open"; return false; }
                if (File.Exists(path))
                {
                    if (HeldElsewhere(path))
                    { error = System.IO.Path.GetFileName(path) + " is open in another session — it is put back once it is closed there"; return false; }
                    // Refused here, before anything is written, rather than leaving File.Replace
                    // to fail part-way.
                    if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                    { error = System.IO.Path.GetFileName(path) + " is read-only — nothing was put back"; return false; }
                }
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string stem = Path.GetFileNameWithoutExtension(path);
                tmp = Path.Combine(dir ?? "", stem + "_lsrestore.tmp.dwg");
                held = Path.Combine(dir ?? "", stem + "_lsprev.tmp.bak");
                Del(tmp);
                Del(held);
                using (var src = new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    src.CopyTo(dst);
                long size = new FileInfo(copy).Length;
                // A copy that reads as a DWG but differs in length from the snapshot is treated as
                // cut short.
                if (!LooksLikeDwg(tmp) || new FileInfo(tmp).Length != size)
                { error = "the copy did not come through whole — the drawing was left untouched"; return Fail(tmp, held); }

                // Replace is used where a drawing exists, so the previous file sits at held until
                // the swap completes. Otherwise a plain move puts the copy in place.
                if (File.Exists(path)) File.Replace(tmp, path, held, true);
                else File.Move(tmp, path);
                Del(held);
                Del(tmp);
                return true;
            }
            catch (Exception e)
            { Fault.Note("SafeDwg.ReplaceFromCopy", e); error = e.Message + " — the drawing was left as it was"; Del(tmp); Del(held); return false; }
        }

        /// <summary>Drops the temp and the holding file and reports failure.</summary>
        private static bool Fail(string tmp, string keep) { Del(tmp); Del(keep); return false; }

        private static void Del(string f)
        {
            // Delete failures are swallowed so a leftover file never replaces the error already
            // set by the caller.
            try { if (f != null && File.Exists(f)) File.Delete(f); }
            catch { /* leftovers are safe; never mask the real error */ }
        }
    }
}
