using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// What may be written, and by whom: the seal a seat reading another seat's project carries,
    /// the refusal while another AutoCAD on this PC works on the project's copy, the guard on the
    /// stand-in project file, and the gate on making a new project file.
    /// </summary>
    public static partial class Db
    {
        // ---------------- a seat that only reads the project ----------------

        private static string _readingPid, _readingHolder, _readingWhy;

        /// <summary>
        /// Seals the project for this seat while another seat holds it (reading = true), or lifts
        /// the seal (reading = false; only the project it was set for lifts it). why is a reason
        /// of its own that wins over the holder sentence (an older build).
        /// </summary>
        public static void SetReading(string pid, bool reading, string holder, string why = null)
        {
            if (string.IsNullOrEmpty(pid)) return;
            if (reading)
            {
                _readingHolder = string.IsNullOrEmpty(holder) ? "another seat" : holder;
                _readingWhy = string.IsNullOrEmpty(why) ? null : why;
                _readingPid = pid;
                return;
            }
            if (!string.Equals(_readingPid, pid, StringComparison.Ordinal)) return;
            _readingPid = null;
            _readingHolder = null;
            _readingWhy = null;
        }

        /// <summary>True while this seat only reads its project.</summary>
        public static bool ReadingJob { get { return _readingPid != null; } }
        /// <summary>Who holds the project this seat reads; "" when none.</summary>
        public static string ReadingHolder { get { return _readingHolder ?? ""; } }
        /// <summary>A reason of its own for reading only, or null.</summary>
        public static string ReadingWhy { get { return _readingWhy; } }

        /// <summary>True when this seat may not write the project's own file.</summary>
        public static bool DeniesJobWrites(string pid)
        {
            return !string.IsNullOrEmpty(pid) && string.Equals(_readingPid, pid, StringComparison.Ordinal);
        }

        /// <summary>What a refused project write says.</summary>
        public static string ReadingRefusal
        {
            get
            {
                if (!string.IsNullOrEmpty(_readingWhy)) return _readingWhy;
                return ReadingHolder.Length == 0
                    ? "This project is only read here. Nothing was written."
                    : ReadingHolder + " holds this project, so it is only read here. Nothing was written.";
            }
        }

        /// <summary>
        /// Whether the open project may take a write now; a refusal is noted (and said once a
        /// minute) with what was not written.
        /// </summary>
        public static bool MayWriteProject(string what)
        {
            if (WritesRefused)
            {
                NoteOnce("Db.MayWriteProject — " + (what ?? "a change") + " not written: " + WriteRefusal,
                    new InvalidOperationException(WriteRefusal));
                return false;
            }
            string pid;
            try { pid = ScopeId(); } catch { return false; }
            if (pid.Length == 0 || !DeniesJobWrites(pid)) return true;
            NoteOnce("Db.MayWriteProject — " + (what ?? "a change") + " not written: " + ReadingRefusal,
                new InvalidOperationException(ReadingRefusal));
            SayReadingRefused();
            return false;
        }

        // ---------------- another AutoCAD on this PC ----------------

        private static string _otherAcadPid;

        /// <summary>Another live AutoCAD on this PC works on the project's copy: this one writes nothing.</summary>
        private static void SetOtherAcad(string pid, string code)
        {
            bool first = !string.Equals(_otherAcadPid, pid, StringComparison.Ordinal);
            _otherAcadPid = pid;
            _otherAcadWhy = OtherAcadSentence(string.IsNullOrEmpty(code) ? pid : code);
            if (first) Say(_otherAcadWhy, true);
        }

        private static void ClearOtherAcad(string pid)
        {
            if (!string.Equals(_otherAcadPid, pid, StringComparison.Ordinal)) return;
            _otherAcadPid = null;
            _otherAcadWhy = null;
        }

        private static string OtherAcadSentence(string code)
        {
            return (string.IsNullOrEmpty(code) ? "This project" : code)
                + " is open in another AutoCAD on this PC, which works on its copy; this AutoCAD only reads it"
                + " until that one closes it. Nothing was written here.";
        }

        /// <summary>True while this AutoCAD may write nothing at all.</summary>
        public static bool WritesRefused { get { return _otherAcadWhy != null; } }

        /// <summary>What a refused write says.</summary>
        public static string WriteRefusal
        {
            get { return _otherAcadWhy ?? "Nothing was written."; }
        }

        /// <summary>Every write goes through here first: none while writes are refused.</summary>
        private static void GuardWrite()
        {
            string why = _otherAcadWhy;
            if (why != null) throw new InvalidOperationException(why);
        }

        /// <summary>
        /// A connection is sealed to reads while this AutoCAD's writes are refused; the seal is
        /// lifted (on = false) while the connection settles which project it is on.
        /// </summary>
        private static void SetWriteSeal(SqliteConnection c, bool on)
        {
            try
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = on && WritesRefused ? "PRAGMA query_only=1;" : "PRAGMA query_only=0;";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { NoteOnce("Db.SetWriteSeal — the connection's write seal was not set", ex); }
        }

        /// <summary>A refused statement, told in words: null when the failure was not a refusal.</summary>
        private static Exception ReadingSpoken(SqliteException ex)
        {
            if (ex == null) return null;
            // SQLITE_AUTH: the project file's guard refused the write.
            if (ex.SqliteErrorCode == 23)
                return _readingPid != null
                    ? new InvalidOperationException(ReadingRefusal, ex)
                    : new InvalidOperationException("No project is open, so nothing is written into a project. Nothing was written.", ex);
            // SQLITE_READONLY on a sealed connection.
            if (ex.SqliteErrorCode == 8 && WritesRefused)
                return new InvalidOperationException(WriteRefusal, ex);
            return null;
        }

        /// <summary>
        /// The guard on the stand-in project file (no project open) and on a project this seat
        /// only reads: every change to the attached "proj" database is denied; reads and the
        /// library stay open.
        /// </summary>
        private static readonly SQLitePCL.strdelegate_authorizer ScratchAuthorizer = ScratchAuthorize;

        private static int ScratchAuthorize(object user, int action, string p0, string p1, string dbName, string view)
        {
            const int ok = 0, deny = 1;
            if (!string.Equals(dbName, "proj", StringComparison.OrdinalIgnoreCase)) return ok;
            switch (action)
            {
                case 1:  // CREATE_INDEX
                case 2:  // CREATE_TABLE
                case 7:  // CREATE_TRIGGER
                case 8:  // CREATE_VIEW
                case 9:  // DELETE
                case 10: // DROP_INDEX
                case 11: // DROP_TABLE
                case 16: // DROP_TRIGGER
                case 17: // DROP_VIEW
                case 18: // INSERT
                case 23: // UPDATE
                case 26: // ALTER_TABLE
                case 27: // REINDEX
                case 29: // CREATE_VTABLE
                case 30: // DROP_VTABLE
                    return deny;
                default:
                    return ok;
            }
        }

        // ---------------- making a new project file ----------------

        /// <summary>Marks the region in which a new project file may be made.</summary>
        private static IDisposable MintScope() { return new MintGate(); }

        /// <summary>
        /// Why a new project file may not be made at path, or null when it may: only the stand-in
        /// file, or inside a MintScope (a project made, split or moved) in a process a person works
        /// in; a file that went missing is never silently made again empty.
        /// </summary>
        private static string MintRefusal(string path)
        {
            bool scratch;
            try { scratch = IsScratchPath(path); } catch { scratch = false; }
            if (scratch) return null;
            if (StartProbe.ParentIsComLauncher() || StartProbe.NonInteractiveStation())
                return "this AutoCAD was started by another program with no one at it, and never makes a project file ("
                    + path + ")";
            if (_mintDepth <= 0)
                return "a project file is made only when a project is made or moved, and " + path + " is not there";
            return null;
        }

        // ---------------- the test session with no project ----------------

        /// <summary>Raised by a test session that runs with no project; the first switch into a real project ends it.</summary>
        internal static volatile bool NoProjectThisSession;

        private static void EndNoProjectSession()
        {
            NoProjectThisSession = false;
            lock (SessionGate) _sessionProject.Clear();
        }
    }
}
