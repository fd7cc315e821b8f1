using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core.SendOut
{
    /// <summary>A PDF is worth making only once it is finished.</summary>
    public static class PdfFinish
    {
        /// <summary>Unchanged this long and no longer held open, the PDF counts as stable.</summary>
        public static readonly TimeSpan Still = TimeSpan.FromSeconds(1.5);
        /// <summary>A PDF still unfinished after this is given up on: no issue is recorded.</summary>
        public static readonly TimeSpan Limit = TimeSpan.FromMinutes(20);
        /// <summary>A PDF dated this far before the send began was not this send's (a clock shift, a leftover file).</summary>
        public static readonly TimeSpan Slack = TimeSpan.FromSeconds(2);
        /// <summary>How long after the command ended the publish process may stay unseen, with no PDF written, before
        ///  PUBLISH is taken to have refused its input and the send is recorded as a failure.</summary>
        public static readonly TimeSpan Refused = TimeSpan.FromSeconds(60);

        /// <summary>Everything about the PDF on disk at one look.</summary>
        public sealed class Seen
        {
            public bool Exists;
            public bool Alone;
            public bool Whole;
            public long Size;
            public int Pages;
            public DateTime WrittenUtc;
        }

        /// <summary>What is known about one send between looks at its PDF.</summary>
        public sealed class Watch
        {
            public DateTime StartedUtc;          // the send's clock — see Slack
            public int Expected;                 // the sheets PUBLISH was given
            public long LastSize = -1;
            public DateTime LastChangeUtc;

            public bool PublishEnded;                // PUBLISH reported done for this source
            public bool PublishFailed;
            public DateTime FailedUtc;               // when PUBLISH was cancelled or reported failed
            public bool CommandEnded;                // and now back at the AutoCAD prompt
            public bool PublishBegan;                // the publish process has shown itself
            public DateTime CommandEndedUtc;         // when the command gave control back
        }

        public static Seen Look(string pdf)
        {
            var s = new Seen();
            try
            {
                if (string.IsNullOrEmpty(pdf) || !File.Exists(pdf)) return s;
                s.Exists = true;
                var fi = new FileInfo(pdf);
                s.Size = fi.Length;
                s.WrittenUtc = fi.LastWriteTimeUtc;

                byte[] bytes = null;
                try
                {
                    // FileShare.None succeeds only if no other process holds the file, which
                    // doubles as the test that the writer has let go.
                    using (var fs = new FileStream(pdf, FileMode.Open, FileAccess.Read, FileShare.None))
                    { s.Alone = true; bytes = ReadAll(fs); }
                }
                catch { s.Alone = false; /* AutoCAD holds the PDF — still writing it */ }
                if (bytes != null && bytes.Length > 0)
                {
                    s.Whole = EndsWithEof(bytes);
                    s.Pages = Pages(bytes);
                }
            }
            catch { /* unreadable now — the next look decides */ }
            return s;
        }

        /// <summary>The verdict: Waiting while AutoCAD writes, Finished when the file is whole, and Failed when it is
        ///  not coming — PUBLISH stopped without finishing, or too much time has passed.</summary>
        public static Verdict Judge(Seen s, Watch w, DateTime nowUtc, out string why)
        {
            why = "";
            if (w == null) { why = "no watch"; return Verdict.Failed; }

            // A file dated before the send began, less Slack, is a leftover and counts as absent,
            // so its size never feeds the watch.
            bool this_send = s != null && s.Exists && s.WrittenUtc >= w.StartedUtc - Slack;
            if (this_send)
            {
                // A size change restarts the stillness clock; LastSize starts at -1 so the first
                // look always counts as a change, even at size 0.
                if (s.Size != w.LastSize)
                {
                    w.LastSize = s.Size;
                    w.LastChangeUtc = nowUtc;
                }
                if (!s.Alone)
                    w.LastChangeUtc = nowUtc;   // still held open by AutoCAD — definitely not final
            }
            bool stable = this_send && s.Size > 0 && s.Alone && nowUtc - w.LastChangeUtc >= Still;

            // Expected is raised to at least 1, so a watch with Expected 0 still needs one page
            // before a PDF counts as finished.
            if (stable && s.Whole && s.Pages >= Math.Max(1, w.Expected))
            {
                why = s.Pages + " page" + (s.Pages == 1 ? "" : "s");
                return Verdict.Finished;
            }
            // A PDF short of its sheets is final — and wrong — once PUBLISH has been stopped.
            if (stable && s.Whole && (w.PublishEnded || w.PublishFailed) && s.Pages < w.Expected)
            {
                why = "the PDF holds " + s.Pages + " of its " + w.Expected + " pages";
                return Verdict.Failed;
            }

            // The command ended but the publish process never began and no PDF of this send appeared.
            //  After Refused has passed, PUBLISH is taken to have refused the sheet list.
            if (w.CommandEnded && !w.PublishBegan && !w.PublishEnded && !w.PublishFailed && !this_send &&
                nowUtc - w.CommandEndedUtc >= Refused)
            {
                why = "PUBLISH refused the sheet list: the command ended and AutoCAD's Publisher never began";
                return Verdict.Failed;
            }

            // PUBLISH was stopped with nothing this send wrote — a stale PDF from an earlier send is not this send's,
            // so there is no finished file to find. Give the abort its few seconds, then stop.
            if (w.PublishFailed && !this_send && nowUtc - w.FailedUtc >= TimeSpan.FromSeconds(3))
            {
                why = "PUBLISH was cancelled or failed";
                return Verdict.Failed;
            }
            // PUBLISH was stopped with this send's PDF half written. Grant it a little longer to release a file
            // that was in the middle of being written.
            if (w.PublishFailed && this_send && !s.Whole && nowUtc - w.FailedUtc >= TimeSpan.FromSeconds(10))
            {
                why = "PUBLISH was cancelled or failed and left the PDF unfinished";
                return Verdict.Failed;
            }

            // The Limit check comes last, so a definite verdict found above takes precedence over
            // the generic timeout.
            if (nowUtc - w.StartedUtc > Limit)
            {
                why = "the PDF was not finished in " + (int)Limit.TotalMinutes + " minutes";
                return Verdict.Failed;
            }

            why = this_send ? "being written" : "not there yet";
            return Verdict.Waiting;
        }

        /// <summary>A page count: the larger of the page objects found and the largest declared page-tree count.</summary>
        public static int Pages(byte[] pdf)
        {
            if (pdf == null || pdf.Length == 0) return 0;
            // Code page 28591 maps each byte to one char, so binary stream data cannot break
            // decoding and the patterns match the raw bytes.
            var text = System.Text.Encoding.GetEncoding(28591).GetString(pdf);
            // The lookahead skips "/Pages" and longer names, so only page objects are counted,
            // e.g. "/Type /Page/Parent" counts once.
            int n = System.Text.RegularExpressions.Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count;
            int declared = 0;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"/Type\s*/Pages[^>]*?/Count\s+(\d+)"))
            {
                int c;
                if (int.TryParse(m.Groups[1].Value, out c) && c > declared) declared = c;
            }
            // The larger count is used because either may miss pages: objects in compressed
            // streams go uncounted, and a tree Count may be absent.
            return Math.Max(n, declared);
        }

        /// <summary>A finished PDF ends with "%%EOF" (trailing whitespace and nulls aside); a file mid-write does not.</summary>
        public static bool EndsWithEof(byte[] pdf)
        {
            if (pdf == null || pdf.Length < 5) return false;
            int end = pdf.Length - 1;
            while (end >= 0 && (pdf[end] == '\n' || pdf[end] == '\r' || pdf[end] == ' ' || pdf[end] == '\0')) end--;
            const string eof = "%%EOF";
            if (end + 1 < eof.Length) return false;
            for (int i = 0; i < eof.Length; i++)
                if (pdf[end - eof.Length + 1 + i] != eof[i]) return false;
            return true;
        }

        private static byte[] ReadAll(Stream s)
        {
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        public enum Verdict { Waiting, Finished, Failed }

        // ---- after the send: the Issue Record is written with the evidence, so it waits for the PDF ----

        /// <summary>When the send's Issue Record goes down relative to its PDF.</summary>
        public enum RecordWhen { Now, AfterThePdf, Never }

        /// <summary>Now when the send has no PDF; AfterThePdf when there is one to wait for; Never when publishing
        ///  it was refused — the sheets were issued but not published.</summary>
        public static RecordWhen When(bool hasPdf, string publishRefusal)
        {
            if (!hasPdf) return RecordWhen.Now;
            return publishRefusal == null ? RecordWhen.AfterThePdf : RecordWhen.Never;
        }

        /// <summary>The project log's line once a send's Issue Record really is written.</summary>
        public static string FinishedLine(string what, string pdfFile, string pages)
            => what + " · " + pdfFile + " finished (" + pages + ") · the Issue Record written";

        /// <summary>The project log once a send's PDF was not finished and its Issue Record was not written.</summary>
        public static string FailedLine(string what, string pdfFile, string why)
            => what + " · its PDF " + pdfFile + " was not finished (" + why +
                "): the Issue Record was not written. PUBLISH the sheets again, then Project Health ▸ Write the Issue Record once the PDF is there.";

        /// <summary>The project log when a send's PDF was never published at all — apart from the watch's
        ///  FailedLine, which is about a PDF that existed and went un-finished.</summary>
        public static string NotStartedLine(string what, string why)
            => what + " is issued, but its PDF was not published: " + why +
                " — the Issue Record was not written. PUBLISH the sheets by hand, then Project Health ▸ Write the Issue Record.";
    }
}
