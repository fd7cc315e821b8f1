/*
 * Registers project files, attaches the current project's file to a connection under the schema
 * name proj, and removes files a project no longer points at. RegisterProjectFromFile reads a
 * file's meta identity, adds a projects row when the id is new, then maps the file to the project
 * and makes it current. EnsureProjAttached turns the current project's settings into a file path,
 * minting one when needed and otherwise falling back to ScratchProjPath, then attaches it. When
 * the scratch file is attached, or DeniesJobWrites says so, GuardScratch installs an authorizer
 * that refuses writes into proj. NoteSchemaFresh and SchemaStillFresh share one locked bookmark
 * that lets the next attach of an unchanged file skip EnsureFileSchema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Deletes the file a project used to point at, once it has been
        /// pointed somewhere else. The file is removed only if all of these
        /// are true: it lies under DefaultProjDir, it belongs to this project
        /// or names no project, and none of its tables hold rows. A file that
        /// cannot be read is left alone. A file that cannot be deleted is
        /// marked instead.
        /// </summary>
        private static void TidyReplacedProjectFile(string pid, string prev, string now)
        {
            // No previous file means nothing to tidy. Each path step below returns quietly on
            // failure, so a malformed path leaves every file untouched instead of throwing to the
            // caller.
            if (string.IsNullOrEmpty(prev)) return;
            string oldFull;
            try { oldFull = Path.GetFullPath(prev); } catch { return; }
            string newFull;
            try { newFull = Path.GetFullPath(now); } catch { return; }
            // The comparison ignores case, so C:\P\a.lsproj and c:\p\A.lsproj count as one file,
            // and the file now in use is left alone.
            if (string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase)) return;
            if (!File.Exists(oldFull)) return;
            string projDir;
            try { projDir = Path.GetFullPath(DefaultProjDir); } catch { return; }
            // A file is a candidate only when its full path begins with the project folder's full
            // path.
            if (!oldFull.StartsWith(projDir, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                // Pooling is off, so this handle closes fully on dispose and does not keep the
                // file open for the delete below.
                using (var c = new SqliteConnection(
                    "Data Source=" + oldFull + ";Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    // An empty or absent project_id counts as unowned and may be removed; an id
                    // naming another project, compared without case, keeps the file.
                    string owner = ScalarText(c, "SELECT value FROM meta WHERE key='project_id';");
                    if (!string.IsNullOrEmpty(owner) &&
                        !string.Equals(owner, pid, StringComparison.OrdinalIgnoreCase))
                        return;
                    // The project tables plus four more are counted, and one row in any of them
                    // keeps the file. A missing table throws into the catch below, which also
                    // keeps the file.
                    var tables = new List<string>(ProjTables);
                    tables.AddRange(new[] { "drawing_scans", "drawing_counts", "drawing_styles", "settings" });
                    foreach (var table in tables)
                    {
                        int rows;
                        if (int.TryParse(ScalarText(c, "SELECT COUNT(*) FROM " + table + ";"), out rows) && rows > 0)
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.TidyReplacedProjectFile — the replaced file could not be READ, so it was left alone: not deleted, not marked. " + oldFull, ex);
                return;
            }

            try
            {
                // Other pooled connections may still hold the file open, so every pool is cleared
                // first; a failure here is ignored because File.Delete reports the real outcome.
                try { SqliteConnection.ClearAllPools(); } catch { }
                File.Delete(oldFull);
                // The removed path is recorded under a per-project key only after the delete has
                // succeeded.
                SetSetting("projfile_tidied_" + pid, oldFull);
            }
            catch (Exception ex)
            {
                // Marking is best effort; its own failure is swallowed so that the note below is
                // still written.
                try { MarkJobFileDeleted(oldFull); } catch { }
                Fault.Note("Db.TidyReplacedProjectFile — the replaced file could not be removed; it is marked so the project scan ignores it: " + oldFull, ex);
            }
        }

        /// <summary>
        /// Makes the project file at path a known project and sets it as the
        /// current one. The file's id, code and name come from its own meta
        /// table. If they are missing, the code is the file name, the name is
        /// the code and a new id is made.
        /// </summary>
        public static Project RegisterProjectFromFile(string path)
        {
            // The main database must exist before GetProjects and the insert below can run.
            EnsureCreated();
            string id = null;
            string code = null;
            string name = null;
            // A failed read is not fatal: the fallbacks below then supply the code, name and id.
            try
            {
                using (var c = new SqliteConnection(
                    "Data Source=" + path + ";Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT key, value FROM meta;";
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string key = r.GetString(0);
                                // A NULL value becomes an empty string, which the fallbacks treat
                                // like a missing key; other keys are skipped, and a repeated key
                                // keeps the last value read.
                                string value = r.IsDBNull(1) ? "" : r.GetString(1);
                                if (key == "project_id") id = value;
                                else if (key == "project_code") code = value;
                                else if (key == "project_name") name = value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.RegisterProjectFromFile — the file's identity could not be read; a NEW project id is about to be invented for it", ex);
            }

            // Example: for D:\Jobs\oak-park.lsproj with no meta rows, code becomes OAK-PARK, name
            // becomes OAK-PARK and id a fresh Guid, so each such call registers another new
            // project.
            if (string.IsNullOrEmpty(code))
                code = Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
            if (string.IsNullOrEmpty(name))
                name = code;
            if (string.IsNullOrEmpty(id))
                id = Guid.NewGuid().ToString();

            Project existing = null;
            // Ids match by exact ordinal comparison. A known id keeps its stored code and name,
            // because only a new id is inserted.
            foreach (var p in GetProjects())
            {
                if (string.Equals(p.Id, id, StringComparison.Ordinal))
                {
                    existing = p;
                    break;
                }
            }
            if (existing == null)
            {
                using (var c = Open())
                {
                    ExecParam(c, @"INSERT INTO projects(id,code,name,status,created_utc)
                                   VALUES($i,$c,$n,'Active',$t);",
                        new[] { "$i", id, "$c", code, "$n", name, "$t", DateTime.UtcNow.ToString("o") });
                }
            }

            // New and existing projects alike get the file mapping first, then become current, and
            // then DropProjSet runs.
            SetProjectFile(id, path);
            SetCurrentProject(id);
            DropProjSet();
            // The list is read again to return the stored row; null comes back only when the id is
            // not listed even after the insert.
            foreach (var p in GetProjects())
            {
                if (string.Equals(p.Id, id, StringComparison.Ordinal))
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Attaches the current project's file to the connection as `proj`.
        /// The scratch file is used instead when there is no project file.
        /// wanted receives the file that was asked for.
        /// </summary>
        private static void EnsureProjAttached(SqliteConnection c, out string wanted)
        {
            // wanted is set to the chosen path before the existence checks below, so it names that
            // file even when one of them throws.
            wanted = null;
            string pid = SettingOn(c, CurrentProjectKey) ?? "";
            string file = pid.Length == 0 ? null : SettingOn(c, "projfile_" + pid);
            // mapped records that a projfile_ setting already existed; only a mapped file is
            // required to exist on disk further down.
            bool mapped = !string.IsNullOrEmpty(file);
            bool minted = false;

            // Until projsplit_done is "1", a project without a file mapping gets no file of its
            // own and falls through to the scratch file.
            if (pid.Length > 0 && string.IsNullOrEmpty(file) && SettingOn(c, "projsplit_done") != "1")
            {
                file = null;
            }
            else if (pid.Length > 0 && string.IsNullOrEmpty(file))
            {
                // With no mapping yet, a file name is minted from the project's code, or from its
                // id when the code is blank or cannot be read.
                string code = null;
                try
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT code FROM projects WHERE id=$i;";
                        cmd.Parameters.AddWithValue("$i", pid);
                        code = cmd.ExecuteScalar() as string;
                    }
                }
                catch { }
                if (string.IsNullOrWhiteSpace(code))
                    code = pid;
                minted = true;
                // Characters that file names may not contain become underscores; on Windows, for
                // example, A/B becomes A_B.
                foreach (char bad in Path.GetInvalidFileNameChars())
                    code = code.Replace(bad, '_');
                // The code is cut to what remains of 240 characters after the folder, the
                // extension and one separator, with a floor of 8. Example: a 100-character folder
                // and a 7-character extension leave 132.
                int room = 240 - DefaultProjDir.Length - ProjExt.Length - 1;
                if (room < 8) room = 8;
                if (code.Length > room)
                    code = code.Substring(0, room);

                string legacyPath = Path.Combine(DefaultProjDir, code + ProjExtLegacy);
                string currentPath = Path.Combine(DefaultProjDir, code + ProjExt);
                // A legacy-extension file for this code is adopted instead of starting a new one;
                // when both extensions exist, the legacy file is used and the clash is only noted.
                if (File.Exists(legacyPath))
                {
                    if (File.Exists(currentPath))
                    {
                        file = legacyPath;
                        Fault.Note("Db.EnsureProjAttached — both " + code + ".ls and " + code + ".lsproj exist; using the legacy file",
                            new IOException(currentPath));
                    }
                    else
                    {
                        try
                        {
                            // The -wal and -shm side files move with the database so that its
                            // write-ahead content stays beside it. A failed side move is ignored,
                            // while a failed main move keeps the legacy path.
                            File.Move(legacyPath, currentPath);
                            foreach (var side in new[] { "-wal", "-shm" })
                            {
                                try
                                {
                                    if (File.Exists(legacyPath + side))
                                        File.Move(legacyPath + side, currentPath + side);
                                }
                                catch { }
                            }
                            file = currentPath;
                        }
                        catch
                        {
                            file = legacyPath;
                        }
                    }
                }
                else
                {
                    // With no legacy file, an unused name is found by adding a suffix: if CODE
                    // plus ProjExt exists, CODE_2 is tried, then CODE_3, and so on.
                    file = currentPath;
                    int n = 2;
                    while (File.Exists(file))
                    {
                        file = Path.Combine(DefaultProjDir, code + "_" + n.ToString() + ProjExt);
                        n++;
                    }
                }

                // The mapping is written on this same connection and into the settings cache under
                // SettingsLock, so later reads see it without a reload; a failure is only noted.
                try
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = @"INSERT INTO settings(key,value) VALUES($k,$v)
                                            ON CONFLICT(key) DO UPDATE SET value=$v;";
                        cmd.Parameters.AddWithValue("$k", "projfile_" + pid);
                        cmd.Parameters.AddWithValue("$v", file);
                        cmd.ExecuteNonQuery();
                    }
                    lock (SettingsLock)
                    {
                        SettingsLocked()["projfile_" + pid] = file;
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("Db.EnsureProjAttached — the projfile_ mapping was not saved; next session may start a SECOND file for this project", ex);
                }
            }

            if (pid.Length > 0 && !string.IsNullOrEmpty(file))
            {
                // When WorkCopyForAttach returns a copy, the copy is attached instead of the home
                // file. A mapped home that HomeLookNow reports as Gone still raises
                // ProjectFileMissingException first.
                string home = file;
                string copy = WorkCopyForAttach(c, pid, file);
                if (copy != null)
                {
                    if (mapped && HomeLookNow(pid, home, CodeOn(c, pid)) == HomeLook.Gone)
                        throw new ProjectFileMissingException(home);
                    file = copy;
                    // Clearing mapped keeps the existence check below from applying to the copy.
                    mapped = false;
                }
            }

            // A project with no file, or no current project at all, attaches ScratchProjPath.
            if (string.IsNullOrEmpty(file))
                file = ScratchProjPath;
            wanted = file;

            // A mapped file that is absent throws ProjectServerAwayException unless HomeLookNow
            // reports Gone, in which case it throws ProjectFileMissingException.
            if (mapped && !File.Exists(file))
            {
                if (pid.Length > 0 && HomeLookNow(pid, file, CodeOn(c, pid)) != HomeLook.Gone)
                    throw new ProjectServerAwayException(file);
                throw new ProjectFileMissingException(file);
            }

            string attachedFile = null;
            bool attached = false;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT file FROM pragma_database_list WHERE name='proj';";
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        attached = true;
                        attachedFile = r.IsDBNull(0) ? "" : r.GetString(0);
                    }
                }
            }

            bool isScratch = string.Equals(Path.GetFullPath(file), Path.GetFullPath(ScratchProjPath),
                StringComparison.OrdinalIgnoreCase);
            // When the wanted file is already attached, comparing full paths without case, only
            // the write guard is set again, with no detach, schema check or attach.
            if (attached &&
                string.Equals(Path.GetFullPath(string.IsNullOrEmpty(attachedFile) ? ScratchProjPath : attachedFile),
                    Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
            {
                GuardScratch(c, isScratch || DeniesJobWrites(pid));
                return;
            }

            // A different file is attached, so it is detached first; SQLite rejects an ATTACH
            // under a schema name that is already in use.
            if (attached)
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "DETACH DATABASE proj;";
                    cmd.ExecuteNonQuery();
                }
            }

            using (SwitchLog.Time("EnsureFileSchema on the attached file"))
            {
                // SchemaStillFresh consumes the bookmark, so at most one attach is skipped per
                // NoteSchemaFresh; when the path was minted in this call, EnsureFileSchema runs
                // inside MintScope.
                if (SchemaStillFresh(file))
                {
                    SwitchLog.Note("the copy was brought up to date as it was taken: not run again");
                }
                else
                {
                    using (minted ? MintScope() : null)
                    {
                        EnsureFileSchema(file);
                    }
                }
            }

            using (SwitchLog.Time("ATTACH " + Path.GetFileName(file)))
            using (var cmd = c.CreateCommand())
            {
                // The path is bound as a parameter, so quotes or spaces in it need no escaping.
                cmd.CommandText = "ATTACH DATABASE $f AS proj;";
                cmd.Parameters.AddWithValue("$f", file);
                cmd.ExecuteNonQuery();
            }

            ProjSetFollowsAttach(file);
            // The guard is applied after ATTACH: it turns on write denial for the scratch file or
            // when DeniesJobWrites(pid) is true, and clears any earlier guard otherwise.
            GuardScratch(c, isScratch || DeniesJobWrites(pid));
        }

        /// <summary>
        /// Authorizer used on guarded connections: INSERT, UPDATE and DELETE aimed at the proj
        /// schema get SQLITE_DENY, while writes to other schemas and all other actions pass. An
        /// exception while reading the schema name allows the action instead of failing the
        /// statement.
        /// </summary>
        private static int ScratchAuth(object ud, int action, SQLitePCL.utf8z p0,
                                       SQLitePCL.utf8z p1, SQLitePCL.utf8z dbName,
                                       SQLitePCL.utf8z trigger)
        {
            try
            {
                switch (action)
                {
                    case 18:  // INSERT
                    case 23:  // UPDATE
                    case 9:   // DELETE
                        return string.Equals(dbName.utf8_to_string(), "proj",
                            StringComparison.Ordinal) ? SQLitePCL.raw.SQLITE_DENY
                                                      : SQLitePCL.raw.SQLITE_OK;
                    default:
                        return SQLitePCL.raw.SQLITE_OK;
                }
            }
            catch
            {
                return SQLitePCL.raw.SQLITE_OK;
            }
        }

        internal static SqliteConnection OpenForTest() => Open();

        internal static void ExecForTest(SqliteConnection c, string sql) => Exec(c, sql);

        private static void GuardScratch(SqliteConnection c, bool isScratch)
        {
            try
            {
                // A connection with no native handle has nothing to guard, so nothing is set.
                var h = c.Handle;
                if (h == null) return;
                // Passing a null authorizer removes a guard left by an earlier scratch attach on
                // this connection, so a real project file becomes writable again.
                if (isScratch)
                    SQLitePCL.raw.sqlite3_set_authorizer(h, ScratchAuthorizer, null);
                else
                    SQLitePCL.raw.sqlite3_set_authorizer(h, (SQLitePCL.delegate_authorizer)null, null);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.GuardScratch — the stand-in's write guard was not set", ex);
            }
        }

        /// <summary>
        /// Reads one value from the MAIN database only, using a separate
        /// connection. It deliberately does NOT go through Get() or Open().
        /// </summary>
        private static string RawMainSetting(string key)
        {
            bool ignored;
            return RawMainSetting(key, out ignored);
        }

        private static string RawMainSetting(string key, out bool noSettingsYet)
        {
            // noSettingsYet tells a database that lacks the settings table apart from other
            // failures. Both return null, as does a key with no row.
            noSettingsYet = false;
            try
            {
                // Pooling is off, so this short read leaves no handle open on DbPath afterward.
                using (var c = new SqliteConnection(
                    "Data Source=" + DbPath + ";Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT value FROM settings WHERE key=$k;";
                        cmd.Parameters.AddWithValue("$k", key);
                        return cmd.ExecuteScalar() as string;
                    }
                }
            }
            catch (Exception ex)
            {
                if (Fault.IsNoSettingsTableYet(ex))
                {
                    noSettingsYet = true;
                    Fault.Expected("Db.RawMainSetting(" + key + ")", ex,
                        "a fresh database before its settings table; EnsureCreated gives the scratch file its tables after Migrate");
                }
                else
                {
                    Fault.Note("Db.RawMainSetting(" + key + ") — a project file may be built without this table", ex);
                }
                return null;
            }
        }

		/// <summary>
		/// Records that the project file at path has just been brought up to
		/// date. The record holds the file's full path, size and write time.
		/// The next attach of an unchanged file can then skip EnsureFileSchema.
		/// </summary>
		internal static void NoteSchemaFresh(string path)
		{
			// Stamped from the file's own size AND timestamp, read in the same
			// moment as the test: a write that changes either no longer
			// matches, whichever process made it.
			try
			{
				var fi = new FileInfo(path);
				lock (SchemaFreshLock)
				{
					// A missing file clears the bookmark instead of stamping it.
					if (!fi.Exists) { _schemaFreshPath = null; return; }
					_schemaFreshPath = Path.GetFullPath(path);
					_schemaFreshLen = fi.Length;
					_schemaFreshTicks = fi.LastWriteTimeUtc.Ticks;
				}
				return;
			}
			catch { }
			// Any failure also clears the bookmark, so an older stamp cannot later match.
			lock (SchemaFreshLock) { _schemaFreshPath = null; }
		}

		internal static bool SchemaStillFresh(string path)
		{
			try
			{
				lock (SchemaFreshLock)
				{
					// Only a bookmark for the same full path, compared without case, can match.
					// Example: a stamp for C:\P\A.lsproj at 4096 bytes answers true once for
					// c:\p\a.lsproj if the file still has 4096 bytes and the same write time.
					if (_schemaFreshPath == null || string.IsNullOrEmpty(path))
						return false;
					if (!string.Equals(_schemaFreshPath, Path.GetFullPath(path),
						StringComparison.OrdinalIgnoreCase))
						return false;
					var fi = new FileInfo(path);
					// ONE read, of one bookmark: taken, and dropped — a second
					// open of a file wants the schema checked once, not twice.
					bool still = fi.Exists && fi.Length == _schemaFreshLen &&
						fi.LastWriteTimeUtc.Ticks == _schemaFreshTicks;
					_schemaFreshPath = null;
					return still;
				}
			}
			catch { return false; }
		}
    }
}
