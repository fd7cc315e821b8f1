namespace LandscapeSuite.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>“Timings of a project switch, to switch.log – one block per switch, the steps indented.”</summary>
public static class SwitchLog
{
    /// <summary>The log's file name.</summary>
    public const string FileName = "switch.log";

    /// <summary>Past this size the log is rolled over to a ".1" file.</summary>
    private const long MaxBytes = 1024 * 1024;

    /// <summary>Guards the open block.</summary>
    private static readonly object Gate = new object();

    /// <summary>“This switch's block, held until it is kept.”</summary>
    private static List<string> _buf;

    /// <summary>The managed thread that opened the block; only its marks land in it.</summary>
    private static int _thread;

    /// <summary>How many Begins on the block's thread are still open; only the outermost End closes it.</summary>
    private static int _nest;

    /// <summary>The depth of timed steps, for the indentation.</summary>
    private static int _depth;

    /// <summary>“Measures the whole switch, not the listing alone”</summary>
    private static Stopwatch _all;

    /// <summary>“The last block, kept in memory for the card's page; null when nothing has been recorded yet.”</summary>
    public static string LastBlock { get; private set; }

    /// <summary>“Whether this thread's marks would land in the open block – what an instrumented helper checks, so a pass in progress is never filled with another pass's work.”</summary>
    public static bool Active { get { return _buf != null && _thread == Thread.CurrentThread.ManagedThreadId; } }

    /// <summary>Opens a switch's block; a Begin inside an open block only nests on the same thread.</summary>
    public static void Begin(string header)
    {
        try
        {
            lock (Gate)
            {
                // A Begin from another thread while a block is open changes nothing: its marks
                // fail Active and never land in the block.
                if (_buf != null)
                {
                    // a nested pass - the outer start already opened the switch. Re-raising _thread here
                    // would make every mark inside that nested pass fail Active(), so it only nests.
                    if (_thread == Thread.CurrentThread.ManagedThreadId) _nest++;
                    return; // a worker's start inside a switch stitches its measures INTO that block
                }
                _buf = new List<string>(); _thread = Thread.CurrentThread.ManagedThreadId; _nest = 1; _depth = 0;
                _all = Stopwatch.StartNew();
                // a blank line, then the header
                _buf.Add("");
                _buf.Add("════════ project switch " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  ·  " + header);
            }
        }
        catch { }
    }

    /// <summary>Closes the block and keeps it with the given summary.</summary>
    public static void End(string summary) { End(delegate { return summary; }, true); }

    /// <summary>“The summary is built only for a KEPT block, and a broken summary cannot drop the block.”</summary>
    public static void End(Func<string> summary, bool keep)
    {
        List<string> buf = null; long ms = 0;
        try
        {
            lock (Gate)
            {
                // An End from a thread that did not open the block is ignored, so it cannot close
                // another thread's switch.
                if (_buf == null || _thread != Thread.CurrentThread.ManagedThreadId) return;
                // the outermost End writes the file - an inner End only closes its own level
                if (--_nest > 0) return;
                // The buffer is taken and cleared inside the lock; the summary and the file write
                // then run outside it.
                buf = _buf; _buf = null; _depth = 0;
                ms = _all.ElapsedMilliseconds;
            }
        }
        catch { return; }
        // With keep false the block is dropped and LastBlock stays as it was.
        if (buf == null || !keep) return;
        string tail = null;
        // A failing summary only loses its tail text, never the block.
        try { tail = summary == null ? null : summary(); } catch { tail = null; }
        buf.Add("  ▪ " + Ms(ms) + " in all" + (string.IsNullOrEmpty(tail) ? "" : "  ·  " + tail));
        // a step still open at the end has no line yet
        for (int i = 0; i < buf.Count; i++) if (buf[i] == null) buf[i] = "  " + "(unfinished)".PadLeft(10) + "  a step still running at the end";
        string text = string.Join(Environment.NewLine, buf.ToArray()) + Environment.NewLine;
        LastBlock = text; // before the file - the card's page needs no round trip to disk to have it

        try
        {
            string p = ThisPc.Log(FileName); if (string.IsNullOrEmpty(p)) return;
            string dir = Path.GetDirectoryName(p); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Rolling keeps at most one older file, so the log stays near twice MaxBytes at most.
            try { FileInfo fi = new FileInfo(p); if (fi.Exists && fi.Length > MaxBytes) { string old = p + ".1"; if (File.Exists(old)) File.Delete(old); File.Move(p, old); } }
            catch { }
            File.AppendAllText(p, text, Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>“ALWAYS dispose it - the using is not optional; End with the step half-open keeps the next Begin from writing into a block nobody will close.”</summary>
    public static IDisposable Time(string step)
    {
        // A thread that does not own the block gets null; a using statement on null is allowed, so
        // callers need no check.
        if (!Active) return null;
        try
        {
            lock (Gate)
            {
                if (_buf == null) return null;
                // A null placeholder reserves the step's line at its start position, so lines
                // added by sub-steps follow after it.
                Lap lap = new Lap(_buf, _buf.Count, _depth, step);
                _buf.Add(null); _depth++;
                return lap;
            }
        }
        catch { return null; }
    }

    /// <summary>“A count or a plain statement, as an indented line with no time of its own.”</summary>
    public static void Note(string what)
    {
        if (!Active) return;
        try
        {
            lock (Gate) { if (_buf != null) _buf.Add("  " + new string(' ', 10) + Indent(_depth) + "· " + what); }
        }
        catch { }
    }

    /// <summary>One timed line: the time, then the step indented to its depth.</summary>
    public static string LineFor(long ms, int depth, string step)
    {
        return "  " + Ms(ms).PadLeft(10) + "  " + Indent(depth) + step;
    }

    /// <summary>“A rail per level of nesting, so a helper's sub-steps sit under the line that called them.”</summary>
    private static string Indent(int depth) { return depth > 0 ? new string(' ', 3 * depth) + "└ " : ""; }

    /// <summary>Milliseconds with invariant thousands separators.</summary>
    private static string Ms(long ms) { return ms.ToString("N0", CultureInfo.InvariantCulture) + " ms"; }

    /// <summary>“Owns its place in the block, so a helper's own marks can be SPLICED in after its own top line — which is where they physically happen.”</summary>
    private sealed class Lap : IDisposable
    {
        private readonly List<string> _into;
        /// <summary>Where its line sits in the block, and its depth.</summary>
        private readonly int _at, _depth;
        private readonly string _step;
        private bool _done;
        private readonly Stopwatch _sw = Stopwatch.StartNew();

        public Lap(List<string> into, int at, int depth, string step) { _into = into; _at = at; _depth = depth; _step = step; }

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            try
            {
                // a finished block is never written into - a step still running past End would otherwise
                // write its line into the block a later switch is already filling
                lock (Gate) { if (!object.ReferenceEquals(_buf, _into)) return; if (_at < _into.Count) _into[_at] = LineFor(_sw.ElapsedMilliseconds, _depth, _step); if (_depth < SwitchLog._depth) SwitchLog._depth = _depth; }
            }
            catch { }
        }
    }
}
