/*
 * Keeps a per-PC working copy of a project's database file, then writes that copy back over the
 * project's home file. On attach, WorkCopyForAttach reuses the recorded copy when it is whole and
 * claimable. Otherwise it sets old or partial work aside and takes a fresh copy of the home file.
 * It then records four per-project settings: the work path, the home path, the base version and
 * the sync counter. WriteBack runs the write-back in order: permission, pre-write steps, a
 * WorkState snapshot of those settings, WriteBackByPath, then ApplyWriteBack, which stores the new
 * base and sync. _attachHit caches the last successful attach as pid, home, work path and owner.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Returns the copy to open, or null so the caller uses the home file where it is.
        /// ProjectHomeHeldException is the only exception that leaves this method.
        /// </summary>
        private static string WorkCopyForAttach(SqliteConnection c, string pid, string home)
        {
            if (!WorkOnCopy || string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(home)) return null;
            // The field is read once into a local, so a reset of _attachHit during the check
            // cannot mix two entries. Slots are pid, home, work path and owner, and every slot
            // must still match.
            string[] hit = _attachHit;
            if (hit != null && hit[0] == pid && hit[1] == home && hit[3] == SelfOwner() && File.Exists(hit[2]))
                return hit[2];
            // A cache entry for this pid that no longer fits is dropped, so the next call does not
            // trust it again.
            if (hit != null && hit[0] == pid) _attachHit = null;

            try
            {
                string work = WorkPath(SettingOn(c, KWork + pid));
                string homeSaid = SettingOn(c, KHome + pid);
                string local = Path.Combine(WorkDir, pid, Path.GetFileName(home));
                // Both the recorded copy and the path a fresh copy would take are checked, because
                // another live owner of either blocks this attach.
                string owner = string.IsNullOrEmpty(work) ? null : OtherLiveOwner(work);
                if (owner == null) owner = OtherLiveOwner(local);
                if (owner != null)
                {
                    SetOtherAcad(pid, CodeOn(c, pid));
                    return null;
                }

                // The recorded copy is reused only for the same home it was taken from.
                // CopyNotTheProjects returns null for a whole copy, or a reason text.
                if (!string.IsNullOrEmpty(work) && File.Exists(work) && SamePath(homeSaid, home))
                {
                    string notWhole = CopyNotTheProjects(work, pid, home);
                    // A whole copy that cannot be claimed is held by someone else, so the project
                    // is marked as open elsewhere.
                    if (notWhole == null && ClaimCopy(work))
                    {
                        ClearOtherAcad(pid);
                        _attachHit = new string[] { pid, home, work, SelfOwner() };
                        return work;
                    }
                    if (notWhole == null)
                    {
                        SetOtherAcad(pid, CodeOn(c, pid));
                        return null;
                    }
                    // A copy that is not whole is kept aside before it is deleted. If keeping it
                    // aside fails, returning null leaves the file untouched.
                    string kept = KeepAside(work, CodeOn(c, pid));
                    if (kept == null) return null;
                    Say(CodeOn(c, pid) + ": this PC's copy of the project was not a whole copy of it (" + notWhole
                        + "); it is kept at " + kept + " and a fresh copy is taken from " + home + ".", true);
                    // After the delete, control falls through to taking a fresh copy from home.
                    try { File.Delete(work); }
                    catch (Exception ex)
                    {
                        Fault.Note("Db.WorkCopy — the kept-aside copy stays in place", ex);
                        return null;
                    }
                }
                else if (!string.IsNullOrEmpty(work) && !File.Exists(work) && SamePath(homeSaid, home))
                {
                    Say(CodeOn(c, pid) + ": this PC's working copy of the project was gone; a fresh copy is taken from " + home + ".", true);
                }

                if (!File.Exists(home)) return null;

                // A work file that still exists here was taken from a different home, because
                // every same-home case above returned or deleted it. Edits since its last recorded
                // sync are kept aside first: a stored sync of 41 against a counter of 44 keeps it.
                // An unreadable stored sync counts as unsent.
                if (!string.IsNullOrEmpty(work) && File.Exists(work))
                {
                    int synced;
                    if (!int.TryParse(SettingOn(c, KSync + pid), NumberStyles.Integer, CultureInfo.InvariantCulture, out synced)
                        || ChangeCounter(work) != synced)
                    {
                        string unsent = KeepAside(work, CodeOn(c, pid));
                        if (unsent == null) return null;
                        Say(CodeOn(c, pid) + ": the work on this PC not yet written back to " + homeSaid
                            + " is kept whole at " + unsent + "; the project now reads " + home + ".", true);
                    }
                }

                // The local path is claimed before anything at it is replaced.
                if (!ClaimCopy(local))
                {
                    SetOtherAcad(pid, CodeOn(c, pid));
                    return null;
                }
                ClearOtherAcad(pid);
                long @base;
                // A missing or unparsable base leaves @base at 0, because TryParse sets its out
                // value to 0 on failure.
                long.TryParse(SettingOn(c, KBase + pid) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out @base);
                // A leftover ".copying" file from an earlier copy is handed to RescueCopying, with
                // the recorded base, before a new copy starts.
                RescueCopying(local + ".copying", pid, CodeOn(c, pid), @base);
                if (File.Exists(local))
                {
                    // A file at the local path that is not the recorded copy is kept aside, not
                    // overwritten. If it is the recorded copy, it was already dealt with above.
                    if (string.IsNullOrEmpty(work) || !SamePath(work, local))
                    {
                        if (KeepAside(local, CodeOn(c, pid)) == null) return null;
                    }
                }

                // Both the held check and a copy that misses HeldBudgetMs throw, and the catch
                // below rethrows this exception instead of returning null.
                if (StillHeld(pid)) throw new ProjectHomeHeldException(home);
                using (SwitchLog.Time("the project file copied to this PC (CopyHomeBounded)"))
                {
                    if (!CopyHomeBounded(pid, CodeOn(c, pid), home, local, HeldBudgetMs))
                        throw new ProjectHomeHeldException(home);
                }

                bool schemaClean = false;
                using (SwitchLog.Time("EnsureFileSchema on the copy"))
                {
                    try
                    {
                        // The schema counts as clean only if EnsureFileSchema neither threw nor
                        // raised either fault count.
                        int faults = Fault.Count;
                        int expected = Fault.ExpectedCount;
                        EnsureFileSchema(local);
                        schemaClean = Fault.Count == faults && Fault.ExpectedCount == expected;
                    }
                    catch (Exception ex) { Fault.Note("Db.WorkCopy — the copy's schema", ex); }
                }
                using (SwitchLog.Time("the copy's drawing paths re-rooted"))
                {
                    // Drawing paths in the copy are pointed at the home file's folder. A failure
                    // is noted and the copy is still used.
                    try { RerootDrawingPaths(local, Path.GetDirectoryName(Path.GetFullPath(home))); }
                    catch (Exception ex) { Fault.Note("Db.WorkCopy — drawing paths were not re-rooted", ex); }
                }
                if (schemaClean) NoteSchemaFresh(local);

                // The settings are written only after the schema and path changes. Because of
                // this, the sync counter already includes those edits, and they are not later
                // mistaken for unsent work.
                long version = FileVersion(home);
                RawSet(c, KWork + pid, local);
                RawSet(c, KHome + pid, home);
                // A negative version from FileVersion is stored as base 0.
                RawSet(c, KBase + pid, (version < 0L ? 0L : version).ToString(CultureInfo.InvariantCulture));
                RawSet(c, KSync + pid, ChangeCounter(local).ToString(CultureInfo.InvariantCulture));
                // With the many-seats setting on, a base copy of the fresh copy is kept for later
                // folds; otherwise any old base is removed.
                if (SettingOn(c, ManySeats.Key) == "1") KeepBase(local, local);
                else DropBase(local);
                _attachHit = new string[] { pid, home, local, SelfOwner() };
                return local;
            }
            catch (ProjectHomeHeldException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.WorkCopy — the working copy could not be made; the project file is used where it is: " + home, ex);
                return null;
            }
        }

        /// <summary>
        /// Each cache reset has its own try, so one failure does not skip the rest. ForgetOneFile
        /// is outside any try, so its exceptions reach the caller.
        /// </summary>
        private static void ForgetJobCaches()
        {
            try { InvalidateJobItemProps(); } catch { }
            try { InvalidateOwnColumns(); } catch { }
            try { InvalidateJobCopies(); } catch { }
            try { ForgetJobCopiesPass(); } catch { }
            try { if (ManySeats.On) DropProjSet(); } catch { }
            ForgetOneFile();
        }

        /// <summary>
        /// Forgets this PC's working copy of a project: its cache entry, its four settings rows,
        /// the file, its journal, its base and its owner lock. Nothing is done if another live
        /// owner holds the copy.
        /// </summary>
        private static void DiscardWorkCopy(string pid)
        {
            _attachHit = null;
            string work = WorkPath(GetSetting(KWork + pid));
            RealProfileGuard.Check(string.IsNullOrEmpty(work) ? WorkDir : work, "Db.DiscardWorkCopy");
            if (!string.IsNullOrEmpty(work))
            {
                string owner = OtherLiveOwner(work);
                if (owner != null)
                {
                    Fault.Note("Db.DiscardWorkCopy — refused: " + owner + " works on " + work + "; nothing deleted",
                        new InvalidOperationException("the copy is another live AutoCAD's"));
                    return;
                }
            }
            // Connections are released first so the settings delete and the file deletes below are
            // not blocked by open handles.
            ReleaseAllConnections();
            try
            {
                // A separate unpooled connection with a three-second timeout is used, so no pooled
                // handle keeps the database file open afterwards.
                using (SqliteConnection c = new SqliteConnection("Data Source=" + DbPath + ";Default Timeout=3;Pooling=False"))
                {
                    c.Open();
                    foreach (string key in new string[] { KWork, KHome, KBase, KSync })
                    {
                        using (SqliteCommand cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM settings WHERE key=$k;";
                            cmd.Parameters.AddWithValue("$k", key + pid);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.DiscardWorkCopy — the bookkeeping was not cleared", ex);
            }
            // The rows were deleted directly, so the settings cache must be invalidated or it
            // would still name the old copy.
            InvalidateSettings();
            if (!string.IsNullOrEmpty(work))
            {
                try
                {
                    if (File.Exists(work)) File.Delete(work);
                    // "-journal" is SQLite's rollback journal beside the database; a leftover one
                    // is removed with the copy.
                    if (File.Exists(work + "-journal")) File.Delete(work + "-journal");
                    DropBase(work);
                    DropOwnerLock(work);
                }
                catch (Exception ex)
                {
                    Fault.Note("Db.DiscardWorkCopy — the old working copy stays on disk (it is not used again): " + work, ex);
                }
            }
            ForgetJobCaches();
        }

        /// <summary>
        /// Copies a working copy whole into the unsent folder and returns the new path, or null
        /// when another live owner holds it or the copy fails. The source stays in place either
        /// way.
        /// </summary>
        private static string KeepAside(string local, string code)
        {
            string owner = OtherLiveOwner(local);
            if (owner != null)
            {
                Fault.Note("Db.KeepAside — refused: " + owner + " works on " + local,
                    new InvalidOperationException("the copy is another live AutoCAD's"));
                return null;
            }
            try
            {
                // The gate makes choosing a free name and copying to it one step, so two callers
                // cannot choose the same name.
                lock (KeepAsideGate)
                {
                    Directory.CreateDirectory(UnsentDir);
                    string dest = UnsentName(UnsentDir, code, local, SeatClock.Now);
                    if (dest == null) throw new IOException("no free name in " + UnsentDir);
                    CopyDbWhole(local, dest);
                    return dest;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.KeepAside — the unsent work could not be kept aside; it stays as the working copy", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a name "&lt;code&gt; yyyy-MM-dd HHmmss your work.ls", with invalid file-name
        /// characters in the code turned into '_'. If that name is taken, "(2)" through "(99)" are
        /// tried. A name counts as taken when the file or its ".copying" twin exists. Null after 99
        /// is turned into an IOException by KeepAside.
        /// </summary>
        internal static string UnsentName(string dir, string code, string local, DateTime when)
        {
            string name = string.IsNullOrEmpty(code) ? Path.GetFileNameWithoutExtension(local) : code;
            foreach (char bad in Path.GetInvalidFileNameChars())
                name = name.Replace(bad, '_');
            string first = Path.Combine(dir, name + " " + when.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + " your work.ls");
            if (!File.Exists(first) && !File.Exists(first + ".copying")) return first;
            for (int n = 2; n < 100; n++)
            {
                // Suffixed names come from the first name without ".ls", giving "… your work
                // (2).ls".
                string next = Path.Combine(dir, Path.GetFileNameWithoutExtension(first)
                    + " (" + n.ToString(CultureInfo.InvariantCulture) + ").ls");
                if (!File.Exists(next) && !File.Exists(next + ".copying")) return next;
            }
            return null;
        }

        /// <summary>
        /// Gives the project's code, else its name, else the pid itself; a failed project list also
        /// gives the pid.
        /// </summary>
        private static string CodeOf(string pid)
        {
            try
            {
                foreach (Project q in GetProjects())
                {
                    if (q == null || q.Id != pid) continue;
                    return string.IsNullOrEmpty(q.Code) ? q.Name : q.Code;
                }
            }
            catch { }
            return pid;
        }

        public static WorkState WorkStateOf(string pid)
        {
            return WorkStateOf(pid, true);
        }

        /// <summary>
        /// Builds the snapshot a write-back works from, or returns null when there is no copy or it
        /// cannot be claimed. mayAsk is passed only to BuildMark.MayRaise.
        /// </summary>
        public static WorkState WorkStateOf(string pid, bool mayAsk)
        {
            string local = WorkCopyOf(pid);
            if (local == null) return null;

            string baseTxt = null, syncTxt = null, homeSaid = null;
            try
            {
                // The four keys are read from the main settings rather than the cache, so a cache
                // pointing at another copy is caught below.
                Dictionary<string, string> s = RawMainSettings(
                    KWork + pid, KHome + pid, KBase + pid, KSync + pid);
                string work = WorkPath(s[KWork + pid]);
                if (string.IsNullOrEmpty(work) || !SamePath(work, local))
                {
                    // A mismatch means the cached copy path is stale. The cache is dropped and
                    // nothing is written back from the wrong file.
                    InvalidateSettings();
                    Fault.Note("Db.WorkStateOf — this PC's bookkeeping no longer names " + local
                        + "; nothing is written back from it", new InvalidOperationException("stale projwork_ cache"));
                    return null;
                }
                homeSaid = s[KHome + pid];
                baseTxt  = s[KBase + pid];
                syncTxt  = s[KSync + pid];
            }
            catch (Exception ex)
            {
                Fault.Note("Db.WorkStateOf — the bookkeeping was read from the cache", ex);
                // If the direct read throws, the cached values are used instead.
                homeSaid = GetSetting(KHome + pid);
                baseTxt  = GetSetting(KBase + pid);
                syncTxt  = GetSetting(KSync + pid);
            }
            if (!ClaimCopy(local)) return null;
            long @base;
            long.TryParse(baseTxt, NumberStyles.Integer, CultureInfo.InvariantCulture, out @base);
            int synced;
            // An unreadable sync becomes int.MinValue, so the copy's counter compares as changed
            // and is written back.
            if (!int.TryParse(syncTxt, NumberStyles.Integer, CultureInfo.InvariantCulture, out synced))
                synced = int.MinValue;

            string home = homeSaid;
            // Without a recorded home, the project's own file path is used.
            if (string.IsNullOrEmpty(home)) home = ProjectFileOf(pid);

            WorkState s2 = new WorkState { Pid = pid, Code = CodeOf(pid), Home = home, Local = local, Base = @base, Synced = synced };
            // Folding and build marks apply only with many seats on. RaiseOk decides whether this
            // build may write over a home stamped by an older build.
            if (ManySeats.On)
            {
                s2.Fold = true;
                s2.Mark = BuildMark.This;
                string held = string.IsNullOrEmpty(home) || !File.Exists(home) ? null : MetaByPath(home, "build_mark");
                s2.RaiseOk = BuildMark.MayRaise(pid, s2.Code, held, mayAsk);
            }
            return s2;
        }

        /// <summary>
        /// Runs the write-back for one snapshot and reports it in the outcome; settings are left to
        /// ApplyWriteBack. The checks run in a fixed order: owner, changes, home reachable, writing
        /// lock, claim, version, build, fold or refuse, sanity. Only a full write sets NewSync and
        /// NewBase here.
        /// </summary>
        public static WriteBackOutcome WriteBackByPath(WorkState s, string seatId, string label)
        {
            WriteBackOutcome o = new WriteBackOutcome { Result = WriteBackResult.Nothing };
            if (s == null || string.IsNullOrEmpty(s.Local) || !File.Exists(s.Local))
            {
                o.Result = WriteBackResult.NoCopy;
                return o;
            }
            RealProfileGuard.Check(s.Home, "Db.WriteBack (a project's home replaced)");

            if (OtherLiveOwner(s.Local) != null)
            {
                o.Result = WriteBackResult.Reading;
                o.Said = OtherAcadSentence(s.Code);
                return o;
            }
            int now = ChangeCounter(s.Local);
            // A counter equal to the last sync means nothing changed since the last write-back, so
            // the result stays Nothing.
            if (now == s.Synced) return o;

            // An empty home is Gone. A server marked away is Unreachable without touching the
            // path. An existing file is Fine. Anything else is left to LookAtHome.
            HomeLook look = HomeLook.Gone;
            if (!string.IsNullOrEmpty(s.Home))
                look = ServerAway(s.Pid) ? HomeLook.Unreachable
                    : File.Exists(s.Home) ? HomeLook.Fine : LookAtHome(s.Home);
            if (look == HomeLook.Unreachable)
            {
                o.Result = WriteBackResult.ServerAway;
                o.KeptAt = s.Local;
                o.Said = s.Code + " was not written back: the office server is not answering. Your work stays on this PC.";
                MarkServerAway(s.Pid, s.Home, s.Code);
                return o;
            }
            if (look == HomeLook.Gone)
            {
                o.Result = WriteBackResult.HomeMissing;
                o.KeptAt = s.Local;
                ForgetHomeSeen();
                return o;
            }

            string busyWho;
            // The writing lock lasts at most two minutes. The finally at the end releases it on
            // every return after this point.
            if (!JobSeats.TryTakeWriting(s.Home, seatId, label, TimeSpan.FromMinutes(2), out busyWho))
            {
                o.Result = WriteBackResult.Busy;
                o.Said = s.Code + " was not written back now: " + busyWho
                    + " is writing it. It is tried again at the next save or quiet minute.";
                return o;
            }
            try
            {
                // The claim is read again inside the lock, because another seat may have taken the
                // project since the earlier checks.
                string heldBy = ClaimedByOther(s.Home, seatId);
                if (heldBy != null)
                {
                    o.Result = WriteBackResult.Reading;
                    o.Said = s.Code + " was not written back: " + heldBy + " holds the project now"
                        + " (taken over a moment ago). Your work stays on this PC and is never written over theirs.";
                    return o;
                }
                string who = null, utc = null;
                // A missing home reads as version 0; a negative version means the file could not
                // be read.
                long onServer = File.Exists(s.Home) ? FileVersion(s.Home, out who, out utc) : 0L;
                o.ServerVersion = onServer;
                if (onServer < 0)
                {
                    o.Result = WriteBackResult.Busy;
                    if (HeldNow(s.Pid, s.Home, s.Code))
                        o.Said = s.Code + " was not written back now: " + HeldLine(s.Home) + ". Your work stays on this PC.";
                    else
                        o.Said = s.Code + " was not written back: its file on the server could not be read (" + s.Home + "). Your work stays on this PC and is tried again.";
                    return o;
                }
                if (s.Fold)
                {
                    string theirMark = MetaByPath(s.Home, "build_mark") ?? "";
                    // A home stamped by a newer build is never overwritten; the copy is kept aside
                    // instead.
                    if (BuildMark.Newer(theirMark, s.Mark))
                    {
                        o.Result = WriteBackResult.OlderBuild;
                        o.KeptAt = KeepAside(s.Local, s.Code);
                        o.Said = BuildMark.OlderSentence(s.Code, theirMark)
                            + " Your work is kept whole" + (o.KeptAt == null
                                ? " on this PC."
                                : " at " + o.KeptAt + ".");
                        return o;
                    }
                    // This build is newer but may not raise the home's mark, so the write is put
                    // off without a message.
                    if (BuildMark.Newer(s.Mark, theirMark) && !s.RaiseOk)
                    {
                        o.Result = WriteBackResult.NotNow;
                        return o;
                    }
                }
                string foldSaid = null, fold = null;
                // A server version above the base means someone wrote since the copy was taken,
                // for example base 7 against server 9. When folding, Rebase merges their work into
                // the copy, and the counter is reread because the merge changed the copy.
                if (onServer > s.Base && s.Fold)
                {
                    FoldOutcome fo = Rebase(s.Home, s.Local, s.Code, out fold);
                    if (fo != null)
                    {
                        o.Folded = true;
                        foldSaid = FoldSentence(s.Code, fo, who, fold);
                        now = ChangeCounter(s.Local);
                    }
                }
                // Unfolded newer work is never replaced: the copy is kept aside and the Newer
                // result stops the write.
                if (onServer > s.Base && !o.Folded)
                {
                    o.Result = WriteBackResult.Newer;
                    o.KeptAt = KeepAside(s.Local, s.Code);
                    o.Said = s.Code + " was newer on the server: " + (string.IsNullOrEmpty(who) ? "another seat" : who)
                        + " wrote it back" + (string.IsNullOrEmpty(utc) ? "" : " at " + LocalTime(utc)) + ", after your copy was taken."
                        + " Your copy was NOT written back, so nothing of theirs was replaced. Your work is kept whole"
                        + (o.KeptAt == null ? " on this PC" : " at " + o.KeptAt) + "; Projects ▸ Bring In From Another Project… takes its items.";
                    return o;
                }
                string refused = WriteBackSanity(s.Local, s.Home);
                if (refused != null) return RefuseWriteBack(s, o, refused, now);

                // The temp file sits in the JobSeats folder, or else beside the home, as
                // "<name>.writing.ls", so File.Replace stays on the same volume.
                string temp = Path.Combine(JobSeats.EnsureDir(s.Home) ?? Path.GetDirectoryName(Path.GetFullPath(s.Home)),
                                           Path.GetFileNameWithoutExtension(s.Home) + ".writing.ls");
                // The new version is one above the server's, so 9 becomes 10. The same stamp goes
                // into the home file and then the local copy.
                long v = onServer + 1;
                string when = SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                List<KeyValuePair<string, string>> marks = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("file_version", v.ToString(CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("file_version_by", label ?? ""),
                    new KeyValuePair<string, string>("file_version_seat", seatId ?? ""),
                    new KeyValuePair<string, string>("file_version_utc", when)
                };
                if (s.Fold && !string.IsNullOrEmpty(s.Mark))
                {
                    marks.Add(new KeyValuePair<string, string>("build_mark", s.Mark));
                    marks.Add(new KeyValuePair<string, string>("file_version_build", s.Mark));
                }
                KeyValuePair<string, string>[] stamp = marks.ToArray();
                // When folding, the stamped temp is also staged as the next base, so the base
                // matches exactly what was written. It is moved into place only after the replace
                // succeeds.
                string nextBase = s.Fold ? BaseOf(s.Local) + ".next" : null;
                try
                {
                    CopyDbWhole(s.Local, temp);
                    SetMetaByPath(temp, stamp);
                    if (nextBase != null)
                    {
                        try { File.Copy(temp, nextBase, true); }
                        catch (Exception ex) { nextBase = null; Fault.Note("Db.WriteBack — the next base was not kept", ex); }
                    }
                    SlowDisk();
                    // File.Replace needs an existing destination, so a home that vanished is
                    // reported as missing instead.
                    if (!File.Exists(s.Home))
                        throw new FileNotFoundException("the project's file is not there any more", s.Home);
                    File.Replace(temp, s.Home, null);
                }
                catch (Exception ex)
                {
                    // On failure, the staged base and temp are removed and Busy is returned, so
                    // the write is tried again later.
                    try { if (nextBase != null && File.Exists(nextBase)) File.Delete(nextBase); } catch { }
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                    Fault.Note("Db.WriteBack — " + s.Home, ex);
                    o.Result = WriteBackResult.Busy;
                    o.Said = s.Code + " was not written back now (" + ex.Message + "). Your work stays on this PC and is tried again.";
                    return o;
                }
                // Stamping the local copy makes it carry the new version, but it also moves its
                // change counter.
                try { SetMetaByPath(s.Local, stamp); }
                catch (Exception ex) { Fault.Note("Db.WriteBack — the copy's version stamp", ex); }
                if (nextBase != null)
                {
                    try
                    {
                        string baseFile = BaseOf(s.Local);
                        if (File.Exists(baseFile)) File.Delete(baseFile);
                        File.Move(nextBase, baseFile);
                    }
                    catch (Exception ex)
                    {
                        // A base that could not be replaced is deleted rather than left stale
                        // beside the new version.
                        Fault.Note("Db.WriteBack — the copy's new base was not put in place; the next fold falls back to Unsent", ex);
                        try { File.Delete(BaseOf(s.Local)); } catch { }
                    }
                }
                // If the counter rose by exactly one, that was the stamp, so the copy is in sync
                // at n: now 44 and n 45 gives 45. Any other rise keeps 44, so edits made meanwhile
                // are written next time.
                int n = ChangeCounter(s.Local);
                o.NewSync = n == now + 1 ? n : now;
                o.NewBase = v;
                o.Result = WriteBackResult.Written;
                o.Said = s.Code + " written back (version " + v + ").";
                if (o.Folded)
                {
                    // After a fold, KeptAt is the text Rebase handed back.
                    o.KeptAt = fold;
                    o.Said = foldSaid + " Written back (version " + v + ").";
                }
                return o;
            }
            finally
            {
                JobSeats.ReleaseWriting(s.Home, seatId);
            }
        }

        /// <summary>
        /// Shows a round-trip UTC stamp as local "d MMM HH:mm"; text that does not parse is
        /// returned unchanged.
        /// </summary>
        private static string LocalTime(string utc)
        {
            DateTime t;
            if (!DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
                return utc;
            return t.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stores the outcome's new base and sync in the settings.
        /// </summary>
        public static void ApplyWriteBack(WorkState s, WriteBackOutcome o)
        {
            if (s == null || o == null) return;
            if (o.NewBase >= 0)
                SetSetting(KBase + s.Pid, o.NewBase.ToString(CultureInfo.InvariantCulture));
            if (o.NewSync != int.MinValue)
                SetSetting(KSync + s.Pid, o.NewSync.ToString(CultureInfo.InvariantCulture));
            // Once the work is kept aside, the sync is moved to the current counter, so the same
            // edits are not kept aside again on every attempt.
            if ((o.Result == WriteBackResult.Newer || o.Result == WriteBackResult.OlderBuild)
                && o.KeptAt != null)
            {
                SetSetting(KSync + s.Pid, ChangeCounter(s.Local).ToString(CultureInfo.InvariantCulture));
            }
            if (o.Folded) ForgetFolded();
            // A refused copy whose work was kept aside is discarded, so the next attach takes a
            // fresh copy.
            if (o.Result == WriteBackResult.Refused && o.KeptAt != null)
            {
                try { DiscardWorkCopy(s.Pid); }
                catch (Exception ex) { Fault.Note("Db.ApplyWriteBack — the refused copy stays in use", ex); }
            }
        }

        /// <summary>
        /// A fold rewrote the copy's contents, so project settings, the settings cache and the job
        /// caches are all reset.
        /// </summary>
        private static void ForgetFolded()
        {
            try { DropProjSet(); } catch { }
            try { InvalidateSettings(); } catch { }
            ForgetJobCaches();
        }

        /// <summary>
        /// Outcomes where the user's work did not reach the server as is, or was set aside, are
        /// shown as warnings.
        /// </summary>
        public static bool IsWarning(WriteBackOutcome o)
        {
            return o != null && (o.Result == WriteBackResult.Newer || o.Result == WriteBackResult.OlderBuild
                || o.Result == WriteBackResult.Refused || (o.Folded && o.KeptAt != null));
        }

        private static bool MayWriteBack(string pid)
        {
            // DeniesJobWrites blocks outright; if the claim cannot be read, writing is allowed.
            if (DeniesJobWrites(pid)) return false;
            try { return ClaimLetsWrite(pid); } catch { return true; }
        }

        /// <summary>
        /// A stale claim by someone else is pulsed and read again. Writing is allowed when nobody
        /// holds the claim or it is this seat's.
        /// </summary>
        internal static bool ClaimLetsWrite(string pid)
        {
            ProjectClaim.Holder h = ProjectClaim.Read(pid);
            if (h.Held && !h.Mine && h.Stale) h = ProjectClaim.Pulse(pid);
            return !h.Held || h.Mine;
        }

        /// <summary>
        /// Returns who holds the home's writing claim when it is another seat. It returns null for
        /// no claim, for a missing seat id on either side, for this seat, or when the claim cannot
        /// be read.
        /// </summary>
        private static string ClaimedByOther(string home, string seatId)
        {
            try
            {
                JobSeats.Claim c = JobSeats.ReadClaim(home);
                if (c == null || string.IsNullOrEmpty(c.SeatId) || string.IsNullOrEmpty(seatId)) return null;
                return string.Equals(c.SeatId, seatId, StringComparison.Ordinal)
                    ? null : (string.IsNullOrEmpty(c.Label) ? "another seat" : c.Label);
            }
            catch { return null; }
        }

        /// <summary>
        /// Neither packing nor the BeforeWriteBack hook can stop the write-back. The hook is copied
        /// to a local first so the null check and the call see the same delegate.
        /// </summary>
        public static void RunBeforeWriteBack(string pid)
        {
            try { PackJobFiles(pid); }
            catch (Exception ex) { Fault.Note("Db.BeforeWriteBack — the project's files were not all packed; the write-back goes on", ex); }
            try { Action<string> f = BeforeWriteBack; if (f != null) f(pid); }
            catch (Exception ex) { Fault.Note("Db.BeforeWriteBack — a step before the write-back failed; the write-back goes on", ex); }
        }

        /// <summary>
        /// Checks permission before any step runs, and ApplyWriteBack runs before the message. A
        /// plain success is silent, while folds and every other result with a message are shown.
        /// </summary>
        public static WriteBackOutcome WriteBack(string pid, string why)
        {
            if (!WorkOnCopy || WorkCopyOf(pid) == null)
                return new WriteBackOutcome { Result = WriteBackResult.NoCopy };
            if (!MayWriteBack(pid))
                return new WriteBackOutcome { Result = WriteBackResult.Reading, Said = ReadingRefusal };
            RunBeforeWriteBack(pid);
            WorkState s = WorkStateOf(pid);
            WriteBackOutcome o = WriteBackByPath(s, Seat.Id, Seat.Label);
            ApplyWriteBack(s, o);
            if (o.Said != null && (o.Result != WriteBackResult.Written || o.Folded))
                Say(o.Said, IsWarning(o));
            return o;
        }

        /// <summary>
        /// Ends work on the project, passing false as the third argument.
        /// </summary>
        public static WriteBackOutcome EndWork(string pid, string why)
        {
            return EndWork(pid, why, false);
        }
    }
}
