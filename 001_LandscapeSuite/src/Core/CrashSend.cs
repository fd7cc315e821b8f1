using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Gathers what is known about a failure and makes it easy to send.  That means the
    /// fault report, this session's faults and the recent logs.  They go into one zip with
    /// the user's note in a <c>note.txt</c>.
    ///
    /// <para>The zip is named <c>LandscapeSuite-crash-MACHINE-yyyy-MM-dd-HHmm.zip</c>.  It
    /// goes to the Desktop first, then to the fault folder, then to the Temp folder.</para>
    ///
    /// <para>When Outlook is installed, a draft message with the zip attached is displayed
    /// and never sent.  Otherwise <see cref="MailText"/> gives the message as plain text.</para>
    /// </summary>
    public static class CrashSend
    {
        /// <summary>A database setting that overrides <see cref="DefaultAddress"/>.</summary>
        public const string AddressSetting = "support_email";

        /// <summary>Where crash reports go unless <see cref="AddressSetting"/> says otherwise.</summary>
        public const string DefaultAddress = "support@crashreports.example";

        /// <summary>A log bigger than this is not put in the zip.  It is listed among the
        /// skipped files instead.</summary>
        private const long CapBytes = 5L * 1024 * 1024;

        /// <summary>The overridden address, or else <see cref="DefaultAddress"/>.</summary>
        public static string AddressNow()
        {
            string mine = null;
            try { mine = Db.GetSetting(AddressSetting); }
            catch { /* no database open is normal */ }
            return string.IsNullOrWhiteSpace(mine) ? DefaultAddress : mine.Trim();
        }

        /// <summary>Whether <see cref="Outlook"/> would have anything to talk to.  It checks
        /// the ProgID and does not start Outlook.</summary>
        public static bool OutlookCanOpen()
        {
            try { return Type.GetTypeFromProgID("Outlook.Application") != null; }
            catch { return false; }
        }

        /// <summary>
        /// What <see cref="Zip(List{Item}, string, out string)"/> would put in the attachment:
        /// <list type="bullet">
        /// <item>the fault report;</item>
        /// <item>the session's fault file, when there is one;</item>
        /// <item>every <c>.log</c> and <c>.txt</c> in the fault folder, newest first.</item>
        /// </list>
        /// Files are deduplicated by full path.
        ///
        /// <para><b>Oversize is skipped and named</b> in <paramref name="skipped"/>, never
        /// swallowed.</para>
        /// </summary>
        public static List<Item> Gather(out List<string> skipped, out string why)
        {
            // why stays null unless the report could not be built or no fault folder exists; the
            // first reason found wins.
            var list = new List<Item>();  skipped = new List<string>();  why = null;
            // Paths are compared without case, matching Windows, so the report also found in the
            // folder is counted once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                string wrote;
                string report = FaultReport.Build(out wrote);
                if (report != null)
                    Add(list, seen, report, "the report — this machine, every log's tail", skipped);
                else
                    why = why ?? wrote;
            }
            catch (Exception ex) { Fault.Note("CrashSend.Gather report", ex); }

            try
            {
                string was;
                string f = Fault.WriteSessionFaults(out was);
                if (f != null) Add(list, seen, f, "what went wrong this session", skipped);
            }
            catch (Exception ex) { Fault.Note("CrashSend.Gather faults", ex); }

            try
            {
                string folder = Fault.Folder;
                if (folder != null && Directory.Exists(folder))
                {
                    var names = new List<string>(Directory.GetFiles(folder));
                    // Newest first.
                    names.Sort((a,b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                    foreach (string n in names)
                    {
                        string ext = Path.GetExtension(n).ToLowerInvariant();
                        // The extension is lowered first, so .LOG and .Txt are taken too.
                        if (ext != ".txt" && ext != ".log") continue;
                        Add(list, seen, n, LabelOf(Path.GetFileName(n)), skipped);
                    }
                }
                else if (why == null)
                {
                    why = "nowhere on this machine was writable, so nothing was recorded";
                }
            }
            catch (Exception ex) { Fault.Note("CrashSend.Gather folder", ex); }

            return list;
        }

        /// <summary>
        /// Writes the zip to the first of <see cref="Homes"/> that takes it.  The zip holds
        /// the items and a <c>note.txt</c> with the machine, the build and the note.  Returns
        /// the full path.  When no folder takes it, returns <c>null</c> and puts the reason in
        /// <paramref name="error"/>.
        /// </summary>
        public static string Zip(List<Item> items, string note, out string error)
        {
            return Zip(items, note, null, out error);
        }

        /// <summary>
        /// As <see cref="Zip(List{Item}, string, out string)"/>, with one difference.  When
        /// <paramref name="into"/> is not <c>null</c>, the zip is written only into that
        /// folder.  The file name is the same either way.
        /// </summary>
        public static string Zip(List<Item> items, string note, string into, out string error)
        {
            error = null;
            try
            {
                // The file name carries minutes but no seconds, so a second zip in the same minute
                // overwrites the first in whichever folder takes it.
                string name = "LandscapeSuite-crash-" + Safe(Environment.MachineName)
                            + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm",
                                        CultureInfo.InvariantCulture) + ".zip";
                string written = null;

                // Homes is lazy, so a later folder is only tried after an earlier one has thrown;
                // the break below stops the walk at the first success.
                foreach (string home in into == null ? Homes() : new[] { into })
                {
                    try
                    {
                        string path = Path.Combine(home, name);
                        // FileMode.Create truncates an existing zip of the same name, and
                        // FileShare.None keeps others out while it is half written.
                        using (var fs = new FileStream(path, FileMode.Create,
                                                       FileAccess.Write, FileShare.None))
                        using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
                        {
                            foreach (Item it in items)
                            {
                                // An item deleted between Gather and Zip is skipped silently and
                                // does not fail the zip.
                                if (it == null || !File.Exists(it.Path)) continue;
                                // Entries are named by file name alone, so two items with the same
                                // name in different folders become two entries with one name.
                                // Shared + ReadWrite: the file may still be written to by
                                // this session.  A file held open exclusively elsewhere is
                                // skipped the same way.
                                FileStream src;
                                try
                                {
                                    src = new FileStream(it.Path, FileMode.Open,
                                                         FileAccess.Read, FileShare.ReadWrite);
                                }
                                catch (IOException) { continue; }
                                var e = z.CreateEntry(Path.GetFileName(it.Path),
                                                      CompressionLevel.Optimal);
                                using (src)
                                using (var dst = e.Open()) src.CopyTo(dst);
                            }

                            // The note, machine and build go into the zip itself, so they
                            // survive whatever happens to the message body.
                            using (var wr = new StreamWriter(
                                       z.CreateEntry("note.txt", CompressionLevel.Optimal).Open(),
                                       new UTF8Encoding(true)))
                            {
                                wr.Write("LANDSCAPE SUITE — SENT BY THE USER\n"
                                       + "machine  " + Environment.MachineName + "\n"
                                       + "when     "
                                       + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                                             CultureInfo.InvariantCulture) + "\n");
                                try { wr.Write("build    " + BuildInfo.Stamp + "\n"); }
                                catch { /* build unknown; left out */ }
                                wr.Write("\nWhat they were doing:\n"
                                       + (string.IsNullOrEmpty(note) ? "(nothing written)" : note.Trim())
                                       + "\n");
                            }
                        }
                        written = path;
                        break;
                    }
                    catch { /* a place that rejects a write is the next place */ }
                }

                if (written == null) error = "nowhere writable to put the zip";
                return written;
            }
            catch (Exception ex)
            {
                // Only a failure outside the per-folder loop lands here, such as building the
                // name.
                error = ex.Message;
                Fault.Note("CrashSend.Zip", ex);
                return null;
            }
        }

        /// <summary>
        /// The subject and the body.  The body is the user's note followed by the machine,
        /// the build and what was collected.  The Outlook path uses the same text, so the
        /// two routes cannot say different things.
        /// </summary>
        public static string Subject()
        {
            // An unreadable version leaves the subject without its version part rather than
            // failing.
            string ver = "";
            try { ver = BuildInfo.Version; } catch { }
            return Brand.Product + " crash report · " + Environment.MachineName
                 + (string.IsNullOrEmpty(ver) ? "" : " · " + ver)
                 + " · " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        public static string Body(string note, List<Item> items)
        {
            var b = new StringBuilder();
            b.Append(string.IsNullOrEmpty(note) ? "(no note)" : note.Trim());
            b.Append("\n\n");
            b.Append("Attached: what " + Brand.Product + " recorded on ").Append(Environment.MachineName);
            b.Append(" — file names, counts and states; no drawing, no drawing text.\n");
            try { b.Append("Build: ").Append(BuildInfo.Stamp).Append('\n'); }
            catch { }
            // Distinct and Count are read at the time Body is called, so they can differ from what
            // the zip holds if faults arrive later.
            b.Append("Faults this session: ").Append(Fault.Distinct)
                              .Append(" distinct, ").Append(Fault.Count).Append(" total.\n");
            if (items != null)
            {
                b.Append("\nIn the zip:\n");
                foreach (Item it in items)
                    if (it != null) b.Append("  ").Append(Path.GetFileName(it.Path))
                                     .Append("  ").Append(Size(it.Bytes)).Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Drafts a message with the zip attached and <b>displays it</b>; it never sends it.
        /// The message is addressed to <paramref name="to"/>.  When that is empty, the user
        /// fills in the address.
        ///
        /// <para><b>Display, not Send</b>, so the person sees what they are sending before it
        /// goes.</para>
        /// </summary>
        public static bool Outlook(string zip, string to, string subject, string body,
                                   out string error)
        {
            error = null;
            // Both are released in finally, whichever step throws.
            object app = null, mail = null;
            try
            {
                Type t = Type.GetTypeFromProgID("Outlook.Application");
                if (t == null) { error = "Outlook is not installed here"; return false; }

                app  = Activator.CreateInstance(t);
                // CreateItem with 0 asks Outlook for a mail item.
                mail = t.InvokeMember("CreateItem", BindingFlags.InvokeMethod, null, app, new object[] { 0 });
                Type m = mail.GetType();
                if (!string.IsNullOrEmpty(to))
                    m.InvokeMember("To",      BindingFlags.SetProperty, null, mail, new object[] { to });
                m.InvokeMember("Subject", BindingFlags.SetProperty, null, mail, new object[] { subject ?? "" });
                m.InvokeMember("Body",    BindingFlags.SetProperty, null, mail, new object[] { body ?? "" });

                object atts = m.InvokeMember("Attachments", BindingFlags.GetProperty, null, mail, null);
                atts.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, atts,
                                            new object[] { zip });

                // Display(false) opens the draft without blocking this thread until it closes.
                m.InvokeMember("Display", BindingFlags.InvokeMethod, null, mail, new object[] { false });
                return true;
            }
            catch (Exception ex)
            {
                // Late-bound calls wrap COM errors in TargetInvocationException, so the inner
                // message is the useful one.
                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                Fault.Note("CrashSend.Outlook", ex);
                return false;
            }
            finally
            {
                try { if (mail != null) Marshal.ReleaseComObject(mail); } catch { }
                try { if (app  != null) Marshal.ReleaseComObject(app);  } catch { }
            }
        }

        /// <summary>The message as plain text — To, Subject and body — for when no mail
        /// client can be driven.</summary>
        public static string MailText(string to, string subject, string body)
        {
            return "To: " + to + "\nSubject: " + subject + "\n\n" + body;
        }

        /// <summary>How big, in the words the dialog uses.</summary>
        public static string Size(long bytes)
        {
            // Example: 1536 gives "2 KB" and 1572864 gives "1.5 MB"; KB is rounded to a whole
            // number.
            if (bytes < 1024)          return bytes + " B";
            if (bytes < 1024 * 1024)   return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        // ---- internals --------------------------------------------------

        private static void Add(List<Item> list, HashSet<string> seen,
                                string path, string label, List<string> skipped)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                // The full path is the key in seen, so relative and absolute forms of one file
                // count once.
                string p = Path.GetFullPath(path);
                if (!seen.Add(p)) return;
                long len = new FileInfo(p).Length;
                // The size check uses the length now; a log still growing may be bigger by the
                // time it is zipped.
                if (len > CapBytes) { skipped.Add(Path.GetFileName(p) + " (" + Size(len) + ")"); return; }
                list.Add(new Item { Path = p, Label = label, Bytes = len });
            }
            catch { /* a file that cannot be read is left out */ }
        }

        /// <summary>A plain-language name for what a log <i>is</i>, rather than its file
        /// name.</summary>
        private static string LabelOf(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            if (n == "report.log")              return "the fault log";
            if (n == "bootstrap.txt")           return "faults inside the fault handler";
            if (n == "undo-diag.log")           return "the undo diagnostics";
            if (n == "locks-outside.log")       return "the document locks taken outside a command (nameless Ctrl+Z steps, REDO lost)";
            // The prefix checks run after the exact names, so an exact name wins over a prefix.
            if (n.StartsWith("live-"))          return "breadcrumb — the last acts before a crash";
            if (n.StartsWith("crash-"))         return "a crash, as it was written";
            if (n.StartsWith("went-wrong-"))    return "what went wrong, an earlier session";
            if (n.StartsWith("landscapesuite-report-")) return "an earlier report";
            return "a log";
        }

        private static System.Collections.Generic.IEnumerable<string> Homes()
        {
            // Desktop first — see the class comment.
            string desk = null;
            try { desk = UserFolders.Desktop; } catch { }
            if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk)) yield return desk;

            string fault = Fault.Folder;
            if (!string.IsNullOrEmpty(fault) && Directory.Exists(fault)) yield return fault;

            // Temp is yielded without checking it exists; a write failure there ends the loop with
            // no zip.
            yield return Path.GetTempPath();
        }

        private static string Safe(string s)
        {
            var b = new StringBuilder();
            string x = s ?? "";
            for (int i = 0; i < x.Length; i++)
            {
                char c = x[i];
                b.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            // A machine name of only unusable characters keeps its underscores; only an empty name
            // gives "seat".
            return b.Length == 0 ? "seat" : b.ToString();
        }

        public sealed class Item { public string Path; public string Label; public long Bytes; }
    }
}
