using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        private static string LastIssueRecord()
        {
            try
            {
                var p = Db.GetCurrentProject();
                // Any failure, including no project, gives an empty string rather than an
                // exception.
                return ProjectHomes.NewestRecord(ProjectHomes.ReadPlaces("Issues"),
                    ProjectHomes.Word(p), "Issue Record");
            }
            catch { return ""; }
        }

        // Each card's picture is looked up once.
        private string HealthPictureOf(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            string cached;
            if (_healthPics.TryGetValue(itemId, out cached)) return cached;

            string path = null;
            try
            {
                LandscapeSuite.Data.BlockDef def = null;
                foreach (LandscapeSuite.Data.BlockDef d in CountBlocks())
                {
                    if (d != null && d.Id == itemId) { def = d; break; }
                }
                if (def == null)
                {
                    // The project's own blocks are searched first. Only then is the database
                    // asked, and a failure there means no picture.
                    try { def = Db.BlockJobFirst(itemId); } catch { def = null; }
                }
                if (def != null)
                {
                    path = ProjectItemsWindow.SelfPicturePath(def, ProjectItemsWindow.LiveSymbolOf(def));
                    if (string.IsNullOrEmpty(path)) path = ThumbPeek.BestPicture(def);
                }
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.HealthPictureOf", ex); }

            // A null result is cached too, so a card with no picture is not looked up again.
            _healthPics[itemId] = path;             // remembered even when there is no picture — don't go back for it
            return path;
        }

        // Health in the jobs list wears the drawing's tab colour, so the two read as one thing.
        private void ReadHealthCats(Project p)
        {
            var m = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            if (p != null)
            {
                try
                {
                    CatContext ctx = TabColours.Context();
                    foreach (ProjectDrawing d in Db.GetProjectDrawings(p.Id))
                    {
                        if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                        TabCat tab = TabColours.Resolve(d.Category, d.FileName, ctx);
                        if (tab == null || tab.Cat == null) continue;
                        string key;
                        // Keys are full paths on an ignore-case dictionary, so differently written
                        // or cased paths to one drawing meet. A path that cannot be resolved is
                        // used as it stands.
                        try { key = Path.GetFullPath(d.Path); } catch { key = d.Path; }
                        m[key] = new[] { TabColours.Mix(tab.Cat.Colour, "#383838", 0.85), tab.Cat.Name };
                    }
                }
                catch (Exception ex) { Fault.Note("SuitePalette.ReadHealthCats", ex); }
            }
            // A fresh dictionary replaces the old one whole. A null project or a failed read
            // leaves an empty map, so every lookup says no category.
            _healthCats = m;
        }

        // Null when the drawing carries no category.
        private string[] HealthCategoryOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key;
            try { key = Path.GetFullPath(path); } catch { key = path; }
            string[] hit;
            return _healthCats.TryGetValue(key, out hit) ? hit : null;
        }

        // The findings as last built, or null when none are kept.
        internal System.Collections.Generic.List<LandscapeSuite.Core.Problem> KeptHealth()
        {
            LandscapeSuite.Core.ProblemList l = _problems;
            if (l == null) return null;
            // A copy is returned, so callers cannot change the kept list. A failure reads as none
            // kept.
            try { return new System.Collections.Generic.List<LandscapeSuite.Core.Problem>(l.All()); }
            catch { return null; }
        }

        // One-off: anyone who hid a project before this version keeps it hidden.
        private static void AdoptOldHiddenJobs(System.Collections.Generic.HashSet<string> set)
        {
            try
            {
                string old = (LandscapeSuite.Data.Db.GetSetting("pj_hidden_jobs") ?? "").Trim();
                if (old.Length == 0) return;
                foreach (string id in old.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    set.Add(id.Trim());
                LandscapeSuite.Data.Db.SetSetting(HiddenJobsKey, string.Join("|", new System.Collections.Generic.List<string>(set)));
                // Cleared only after the merged set is written, so a failed write leaves the old
                // ids to be adopted next time.
                LandscapeSuite.Data.Db.SetSetting("pj_hidden_jobs", "");
            }
            catch { }
        }

        // ---------- hiding a job (never the data) ----------

        private static System.Collections.Generic.HashSet<string> HiddenJobs()
        {
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            try
            {
                string s = LandscapeSuite.Data.Db.GetSetting(HiddenJobsKey) ?? "";
                foreach (string id in s.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) set.Add(id.Trim());
                // Runs on every read, folding any ids under the old key into this set and then
                // emptying that key. Once it is empty, the method returns at once.
                AdoptOldHiddenJobs(set);
            }
            catch (Exception ex)
            {
                // A failed read returns an empty set, so every project shows rather than some
                // going missing.
                Fault.Note("SuitePalette — the hidden-project list was not read", ex);   // Fail safe: an empty set shows everything.
            }
            return set;
        }

        private static void SetHiddenJobs(System.Collections.Generic.IEnumerable<string> ids)
        {
            var keep = new System.Collections.Generic.List<string>();
            // Empty ids are dropped, so the stored string never holds "||" gaps.
            foreach (string id in ids) if (!string.IsNullOrEmpty(id)) keep.Add(id);
            LandscapeSuite.Data.Db.SetSetting(HiddenJobsKey, string.Join("|", keep));
        }

        // The jobs the list draws: the whole library, minus the ones
        // that have been taken off it — but never the one in force.
        internal System.Collections.Generic.List<LandscapeSuite.Data.Project> ListedJobs()
        {
            var list = new System.Collections.Generic.List<LandscapeSuite.Data.Project>();
            try
            {
                var hidden = HiddenJobs();
                Project current = LandscapeSuite.Data.Db.GetCurrentProject();
                foreach (Project p in LandscapeSuite.Data.Db.GetProjects())
                {
                    if (p == null) continue;
                    // A hidden project still shows while it is the one in force, so the list never
                    // loses the project that is loaded.
                    if (hidden.Contains(p.Id) && !(current != null && current.Id == p.Id)) continue;
                    list.Add(p);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the project list was not filtered", ex);
            }
            return list;
        }

        // How many are off the list right now — for the filter's own
        // label, so it never says "show all" when nothing is there.
        internal int HiddenJobCount()
        {
            try
            {
                var hidden = HiddenJobs();
                if (hidden.Count == 0) return 0;
                int n = 0;
                // Only ids still in the library are counted, so leftover ids of deleted projects
                // do not make the label offer "show all" for nothing.
                foreach (Project p in LandscapeSuite.Data.Db.GetProjects()) if (hidden.Contains(p.Id)) n++;
                return n;
            }
            catch { return 0; }
        }

        internal void HideJob(LandscapeSuite.Data.Project p)
        {
            if (p == null) return;
            try
            {
                var hidden = HiddenJobs();
                // Hiding an already hidden project returns without writing, logging or refreshing.
                if (!hidden.Add(p.Id)) return;
                SetHiddenJobs(hidden);
                Log("project › \"" + p.Code + "\" is off the list — its data is untouched. Bring it back from the pill's \"Show hidden\".");
                RefreshProjectPill(false);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the project was not hidden", ex);
                Log("project › " + ex.Message);
            }
        }

        internal void UnhideAllJobs()
        {
            try
            {
                SetHiddenJobs(new System.Collections.Generic.List<string>());
                Log("project › every hidden project is back on the list.");
                RefreshProjectPill(false);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the hidden projects were not restored", ex);
            }
        }

        // Removes the project and everything recorded under it. Never touches
        // a DWG — those stay wherever the project pointed at them. The one
        // hard gate lives here because the permanence lives here: a caller
        // that forgets to ask gets a no.
        internal bool DeleteJob(LandscapeSuite.Data.Project p) { return DeleteJob(p, null); }

        // owner — the Projects window asks, so the gate lands over THAT window, not the palette behind it.
        internal bool DeleteJob(LandscapeSuite.Data.Project p, Window owner)
        {
            if (p == null) return false;
            try
            {
                // What goes is counted before anything is removed — once it's gone there is nothing left to count.
                var gate = DeleteGate(p);
                if (owner != null)
                {
                    // Pinned over the caller, so the gate does not land behind it.
                    try { gate.Owner = owner; gate.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
                    catch { }
                }
                // A closed or cancelled gate is a no, since a null result counts as false.
                if (!gate.ShowDialog().GetValueOrDefault()) return false;

                // Taking it off the list instead keeps everything.
                if (gate.Kept) { HideJob(p); return false; }
                // The typed code is checked again here with a case-insensitive compare. Any
                // mismatch deletes nothing.
                if (!string.Equals(gate.Value, p.Code, StringComparison.OrdinalIgnoreCase))
                {
                    Log("project › the code didn't match — nothing deleted.");
                    return false;
                }

                Project was = LandscapeSuite.Data.Db.GetCurrentProject();
                // The project in force is closed first, so no window or cache goes on reading a
                // project whose rows are about to go.
                if (was != null && was.Id == p.Id) CloseCurrentJob();

                LandscapeSuite.Data.Db.DeleteProject(p.Id);

                var hidden = HiddenJobs();
                // The deleted id comes off the hidden list, so HiddenJobCount does not hold a dead
                // entry.
                if (hidden.Remove(p.Id)) SetHiddenJobs(hidden);

                RefreshProjectPill(false);
                // Refreshes after a delete are best-effort. A failure here still reports the
                // delete as done, because the rows are already gone.
                try { AfterJobChanged(); } catch { }
                // The library and the counters were left showing a job that no longer exists.
                try { ReloadLibrary(); RunCount(false); RefreshSchedulesNow(); } catch { }
                Log("project › \"" + p.Code + "\" deleted.");
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the project was not deleted", ex);
                Log("project › " + ex.Message);
                return false;
            }
        }

        // The gate lists what goes with the project and asks for its code.
        private static TextPromptWindow DeleteGate(LandscapeSuite.Data.Project p)
        {
            int sheets = 0, revs = 0, drw = 0, fields = 0, values = 0;
            // Each count fails on its own to 0, so the gate still opens when one table cannot be
            // read.
            try { sheets = LandscapeSuite.Data.Db.GetSheets(p.Id).Count; } catch { }
            try { revs = LandscapeSuite.Data.Db.GetRevisions(p.Id).Count; } catch { }
            try { drw = LandscapeSuite.Data.Db.GetProjectDrawings(p.Id).Count; } catch { }
            // The extra Properties — the value count tells a freshly added, empty column apart from one with work in it.
            try { LandscapeSuite.Data.Db.CountProjectFields(p.Id, out fields, out values); } catch { }

            var listing = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            listing.Add(new System.Collections.Generic.KeyValuePair<string, string>("Sheets", sheets + " sheet" + (sheets == 1 ? "" : "s") + " · " + revs + " revision" + (revs == 1 ? "" : "s")));
            listing.Add(new System.Collections.Generic.KeyValuePair<string, string>("Drawings", drw + " registered drawing" + (drw == 1 ? "" : "s") + " · the DWG files stay"));
            listing.Add(new System.Collections.Generic.KeyValuePair<string, string>("Its Data", "BOQ rates · its standards · its hatch allocations"));
            // The Card Properties line appears only when the project added fields. The value part
            // is added only when something was typed in them.
            if (fields > 0) listing.Add(new System.Collections.Generic.KeyValuePair<string, string>("Card Properties", fields + " this project added" + (values > 0 ? " · " + values + " value" + (values == 1 ? "" : "s") + " typed in them" : "")));

            return new TextPromptWindow("Delete " + p.Code, "Delete " + p.Code + " · " + p.Name + "?", "",
                "There is no undo. Archive & Handover first keeps a copy of everything.")
                .Listing("Gone With It", listing)
                .Keeping("Only want it off the list? That keeps everything.", "Take Off the List")
                .Gate(p.Code, "Type the project code to delete it", "Delete " + p.Code);
        }

        internal void AddJobActs(System.Windows.Controls.MenuItem row, LandscapeSuite.Data.Project p)
        {
            var hide = new System.Windows.Controls.MenuItem { Header = "⊘  Take Off the List" };
            hide.ToolTip = "Stops showing here. Nothing is deleted, and \"Show hidden\" brings it back.";
            var pp = p; hide.Click += (s, a) => HideJob(pp);

            var del = new System.Windows.Controls.MenuItem { Header = "🗑  Delete This Project…" };
            del.ToolTip = "Removes the project and everything in it. Asks once, with the code typed. The DWG files are never touched.";
            del.Click += (s, a) => DeleteJob(pp);

            row.Items.Add(hide);
            row.Items.Add(del);
        }

        // ---------- The Jobs window ----------
        //
        // The project list as what matters about them instead of a list to click through: which one you are in, which are held, which file is missing.

        internal System.Collections.Generic.List<JobRow> JobRows()
        {
            var rows = new System.Collections.Generic.List<JobRow>();
            try
            {
                Project cur = LandscapeSuite.Data.Db.GetCurrentProject();
                var hidden = HiddenJobs();
                var recent = new System.Collections.Generic.List<string>(
                    (LandscapeSuite.Data.Db.GetSetting(RecentProjKey) ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));

                foreach (Project p in LandscapeSuite.Data.Db.GetProjects())
                {
                    if (p == null) continue;
                    var row = new JobRow { P = p };
                    row.Current = cur != null && cur.Id == p.Id;
                    row.Hidden = hidden.Contains(p.Id);
                    // Recent is the 1-based position in the recent list, and 0 means never recent.
                    // The sort maps 0 to int.MaxValue so that never-recent rows go after every
                    // recent one, then by code.
                    int r = recent.IndexOf(p.Id);
                    row.Recent = r < 0 ? 0 : r + 1;
                    try { row.File = LandscapeSuite.Data.Db.ProjectFileOf(p.Id) ?? ""; } catch { row.File = ""; }
                    // The row is our own, so a file that has gone says so —
                    // empty always meant "kept in the database", and now it
                    // has to mean that the file really isn't there.
                    row.Missing = row.File.Length > 0 && !File.Exists(row.File);
                    try
                    {
                        Db.JobFacts f = Db.FactsOf(p.Id);
                        row.Stage = f.Stage ?? ""; row.TouchedBy = f.TouchedBy ?? "";
                        row.Touched = WhenText(f.TouchedUtc);
                        row.Rev = f.Rev ?? ""; row.Sheets = f.Sheets; row.Drawings = f.Drawings;
                        row.Items = f.Items;
                        row.Health = f.Health ?? ""; row.HealthWords = f.HealthWords ?? "";
                    }
                    catch { /* opens over an older table that has none of these */ }
                    // A row is for finding a job to open, and a live lock is
                    // exactly that — so say "held" here, not the raw status.
                    try
                    {
                        ProjectClaim.Holder h = ProjectClaim.Read(p.Id);
                        // Only a live claim by someone else marks the row held. The holder's own
                        // claim and a stale one both leave it openable.
                        if (h != null && h.Held && !h.Mine && !h.Stale)
                        {
                            row.Held = true;
                            row.HeldBy = string.IsNullOrEmpty(h.Label) ? "another person" : People.Say(h.Label);
                            row.HeldSeen = h.Beat.HasValue
                                ? (h.Quiet <= 1 ? "seen just now" : "seen " + h.Quiet + " min ago")
                                : "never seen";
                        }
                    }
                    catch { }
                    rows.Add(row);
                }
                // The ones asked for recently first, then the alphabet.
                rows.Sort(delegate (JobRow a, JobRow b)
                {
                    int ar = a.Recent == 0 ? int.MaxValue : a.Recent;
                    int br = b.Recent == 0 ? int.MaxValue : b.Recent;
                    if (ar != br) return ar.CompareTo(br);
                    return string.Compare(a.P.Code ?? "", b.P.Code ?? "", StringComparison.OrdinalIgnoreCase);
                });
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.JobRows", ex);
            }
            return rows;
        }

        // A stored UTC stamp as something you read before deciding — "today 09:42" rather than "2026-04-30T09:42Z".
        private static string WhenText(string utc)
        {
            DateTime t;
            // Read as invariant and round-trip, so a trailing Z is read as UTC before ToLocalTime.
            // A blank or unparsable stamp shows nothing.
            if (string.IsNullOrWhiteSpace(utc)
                || !DateTime.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out t))
                return "";
            DateTime local = t.ToLocalTime();
            DateTime today = DateTime.Now.Date;
            if (local.Date == today) return "today " + local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            if (local.Date == today.AddDays(-1)) return "yesterday";
            // Older stamps show a month and day, with the year added only when it is not the
            // current year.
            return local.ToString(local.Year == today.Year ? "MMM d" : "MMM d yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Opens a project and is done.
        internal void OpenJob(LandscapeSuite.Data.Project p)
        {
            if (p == null) return;
            try                                     // opening it is the own way back onto the list
            {
                var hidden = HiddenJobs();
                // Opening a hidden project takes it off the hidden list, and a failure there does
                // not stop the switch.
                if (hidden.Remove(p.Id)) SetHiddenJobs(hidden);
            }
            catch { }
            SwitchProject(p.Id, p.Code);
        }

        internal void UnhideJob(LandscapeSuite.Data.Project p)
        {
            if (p == null) return;
            try
            {
                var hidden = HiddenJobs();
                // Unhiding a project that was not hidden writes and logs nothing.
                if (!hidden.Remove(p.Id)) return;
                SetHiddenJobs(hidden);
                Log("project › \"" + p.Code + "\" is back on the list.");
                RefreshProjectPill(false);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the project was not unhidden", ex);
                Log("project › " + ex.Message);
            }
        }

        // The Projects menu's own commands — the Jobs window (a separate class) calls them by name instead of reaching for the private handlers.
        internal void NewProject() { BtnNewProject_Click(null, null); }
        internal void LoadProjectFile() { LoadProjectFile_Click(null, null); }

        // ---------- The Projects window's closing act ----------
        internal void CloseJob() { CloseCurrentJob(); }

        // The stamp id the drawing was locked against, or null when nothing is locked.
        internal string WrongJobStampId
        {
            get { return _wasLocked ? _wrongJobStamp : null; }
        }

        // show the one Projects window (bring it forward)
        internal void ShowJobsWindow() { JobsWindow.Open(this, null, null); }

        internal void ShowJobsWindow(string askedBy, string resumeCommand) { JobsWindow.Open(this, askedBy, resumeCommand); }

        // Open a job, then carry on with the command that was asking.
        internal void OpenJobThen(LandscapeSuite.Data.Project p, string resumeCommand)
        {
            if (p == null) return;
            OpenJob(p);
            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                if (!string.IsNullOrEmpty(resumeCommand))
                {
                    Document doc = dm.MdiActiveDocument;
                    // Without an active drawing, the project still opens but the command is not
                    // resumed.
                    if (doc == null) { Log("project › " + resumeCommand + " needs a drawing open — open one and press it again."); return; }
                    QueuedCommand.Mark();
                    // The two ^C characters cancel any command in progress before the resumed one
                    // is queued. The "_." prefix asks for the global, non-redefined command name,
                    // and the trailing space submits it.
                    doc.SendStringToExecute("\x03\x03_." + resumeCommand + " ", true, false, false);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.OpenJobThen", ex);
                Log("project › " + ex.Message);
            }
        }

        // The drawing is the record of its project, so the suite says when the project in force is not the drawing's. Never guess — an unknown id switches nothing.
        private void SyncProjectToDrawing(Database db)
        {
            try
            {
                string stamped;
                ProjectStamp.Verdict v = ProjectStamp.Reconcile(db, out stamped);
                switch (v)
                {
                    case ProjectStamp.Verdict.Matches:
                        // Already the project in force — just recognise it.
                        return;

                    case ProjectStamp.Verdict.Other:
                        // A stamp is a pointer, never an answer, and a drawing copied from
                        // one suite's folder into another points at ids that project never had.
                        if (LandscapeSuite.Data.Db.GetCurrentProject() == null
                            && LandscapeSuite.Data.Db.SayIfProjectFileGone(stamped))
                            return;
                        else
                        {
                            // Name the one it is, and where THIS suite stood — the code alone reads as a switch that did not happen.
                            string theirs = stamped; Project mine;
                            // Falls back to the raw stamped id when no project in the library has
                            // it.
                            try { foreach (Project a in LandscapeSuite.Data.Db.GetProjects()) { if (a != null && a.Id == stamped) { theirs = a.Code; break; } } } catch { }
                            mine = LandscapeSuite.Data.Db.GetCurrentProject();
                            Log("project › this drawing is \"" + theirs + "\"'s" + (mine != null ? ", not " + mine.Code + "'s" : " — no project is loaded") + ". Open it from Projects.");
                        }
                        return;

                    case ProjectStamp.Verdict.Unknown:
                        // An id this machine's library does not have — fail SAFE, never guess another project's code or revision list.
                        Log("project › this drawing is stamped for a project this library does not have (" + stamped + "). Nothing was switched — assign it from the project menu if it belongs here.");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log("project › " + ex.Message);
            }
            finally
            {
                // Whatever happened above, the active drawing is recognised again.
                try { RecogniseActive(); }
                catch (Exception fx) { Fault.Note("RecogniseActive", fx); }
                // Runs after every verdict, including Matches and a throw, since the early returns
                // still pass through finally.
                HealStampFromRegister();
            }
        }

        // Close the current project and return to the no-project state.
        private void CloseCurrentJob()
        {
            try
            {
                // The empty id is what "no project" means to the library. It is cleared first, so
                // the refreshes that follow all read the no-project state.
                LandscapeSuite.Data.Db.SetCurrentProject("");
                // Everything depending on a live project — its windows and its caches — goes when it leaves.
                CloseJobWindows("the project closed");
                try { InvalidateJobCaches(); } catch { }
                RefreshProjectPill(false);
                AfterJobChanged();
                try { ReloadLibrary(); RunCount(false); RefreshSchedulesNow(); } catch { }
                Log("project › closed — no project is loaded.");
            }
            catch (Exception ex)
            {
                Log("project › " + ex.Message);
            }
        }

        // The project's file did not open. When the project was dropped, clear what a closed project must clear: its windows, its caches and the views that read it; say the note when asked to.
        private void ProjectFileWentMissing(LandscapeSuite.Data.Db.MissingProject m)
        {
            if (m == null) return;
            try
            {
                // Windows and caches are cleared only when the project was dropped. The note is
                // printed on its own flag, so it can show in either case.
                if (m.Dropped)
                {
                    CloseJobWindows("the project's file is missing");
                    try { InvalidateJobCaches(); } catch { }
                    RefreshProjectPill(false);
                    AfterJobChanged();
                    try { ReloadLibrary(); RunCount(false); RefreshSchedulesNow(); } catch { }
                }
                if (m.Say) Log("project › " + m.Line);
            }
            catch (Exception ex) { Log("project › " + ex.Message); }
        }

        // Is THIS project the current one in the library's setting.
        private static bool BecameCurrent(string id)
        {
            // A failed read of the setting counts as "became current", so callers go on as if the
            // switch took.
            try { return string.Equals(Db.GetSetting("current_project") ?? "", id ?? "", StringComparison.Ordinal); }
            catch { return true; }
        }

        // A job was opened from its own file — everything that reads the current project is made to read it again.
        private void JobLoaded(string what)
        {
            CloseJobCards("the project switched");
            RefreshProjectPill(false);
            AfterJobChanged();
            try { ReloadLibrary(); RunCount(false); RefreshSchedulesNow(); } catch { }
            Log("project › " + what);
        }

        // Register a project from its project file on this machine.
        private void LoadProjectFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Load a Project File",
                    Filter = LandscapeSuite.Core.Brand.Product + " project (*.ls;*.lsproj)|*.ls;*.lsproj"
                };
                DialogStart.At(dlg, DialogStart.ProjectFolder() ?? DialogStart.Existing(Db.DefaultProjDir));
                if (ShowOwned(dlg) != true) return;

                // A project that already has a live file asks before another file takes over from it.
                string existingId = Db.PeekJobFileId(dlg.FileName);
                if (!string.IsNullOrEmpty(existingId))
                {
                    string had = Db.ProjectFileOf(existingId);
                    // The user is asked only when the existing file is still on disk and is a
                    // different path. The paths are compared in full form and case-insensitively,
                    // as Windows paths are. A missing or identical file takes over without asking.
                    if (!string.IsNullOrEmpty(had) && File.Exists(had)
                        && !string.Equals(Path.GetFullPath(had), Path.GetFullPath(dlg.FileName), StringComparison.OrdinalIgnoreCase)
                        && MessageBox.Show(
                            "This project already has a live file:\n\n    " + had + "\n\nOpen this other file for it instead?\n\n    " + dlg.FileName + "\n\nFrom then on its sheets, revisions, RFIs and rates are read from the file you are opening, and the current one is left on disk untouched.",
                            Brand.Product + " — open a project file", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
                    { Log("project › left " + Path.GetFileName(had) + " as the project's file."); return; }
                }

                Project proj = Db.RegisterProjectFromFile(dlg.FileName);
                // A null from registering means the file was not opened, and nothing is reloaded.
                if (proj == null) { Log("project › couldn't open that file."); return; }
                JobLoaded("opened " + proj.Code + " from its file.");
            }
            catch (Exception ex)
            {
                Log("project › " + ex.Message);
            }
        }

        // Project files were found in the projects folder — redraw the pill and say how many.
        private void OnJobsIndexed(int seen)
        {
            // A count of zero or less says nothing and redraws nothing.
            if (seen <= 0) return;
            try
            {
                // Indexing may report from another thread, so the pill is redrawn through the
                // dispatcher.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        RefreshProjectPill(false);
                        Log("projects › " + seen + " project file(s) found in " + LandscapeSuite.Data.Db.JobsFolder);
                    }
                    catch { }
                }));
            }
            catch { }
        }
        // After the current project changed: note it as recent, refresh the lock, the schedule marks and the Projects window.
        private void RefreshProjectPill(bool firstLoad)
        {
            // Being in a project is exactly what makes it a recent one.
            try { var cur = LandscapeSuite.Data.Db.GetCurrentProject(); if (cur != null) NoteRecentProject(cur.Id); } catch { }
            // Must come before LoadScheduleMarks and the Jobs window refresh.
            RefreshWrongJobLock();     // a lock on another project must come off before we draw lighter chrome
            LoadScheduleMarks(false);
            // The Projects window is a dockable, not a palette child — the pill only tells it.
            try { JobsWindow.RefreshIfOpen(); } catch { }
        }

        // The newest first, eight at most; written only when it changed.
        private static void NoteRecentProject(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                string old = LandscapeSuite.Data.Db.GetSetting(RecentProjKey) ?? "";
                var ids = new System.Collections.Generic.List<string>(old.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                // Remove then Insert(0) keeps an id once and moves it to the front. With "a|b|c",
                // noting "c" gives "c|a|b". Past eight, the oldest at the end drops off.
                ids.Remove(id);
                ids.Insert(0, id);
                while (ids.Count > 8) ids.RemoveAt(ids.Count - 1);
                string now = string.Join("|", ids);
                // Comparing to the stored string skips a write when the same project is noted
                // again and is already first.
                if (now != old) LandscapeSuite.Data.Db.SetSetting(RecentProjKey, now);
            }
            catch { }
        }

        // Switch to another project — nothing when it is already the current one.
        private void SwitchProject(string id, string code)
        {
            LandscapeSuite.Data.Project was = null;
            try { was = LandscapeSuite.Data.Db.GetCurrentProject(); }
            catch (Exception ex) { Log("project › " + ex.Message); return; }

            // Switching to the project already in force does nothing: no switch-log record and no
            // reload.
            if (was != null && was.Id == id) return;     // already current

            // One switch-log record for the whole switch.
            SwitchLog.Begin((was == null ? "(no project)" : string.IsNullOrEmpty(was.Code) ? was.Name : was.Code) + " → " + (code ?? id));
            try { SwitchProjectTimed(id, code); }
            finally { SwitchLog.End("the switch from the Projects menu"); }
        }

        // The schedules for the newly current project, run at idle. Never more than once pending.
        internal bool SchedulesPendingAfterSwitch { get { return _schedAfterSwitchPending; } }

        private void QueueSchedulesAfterSwitch()
        {
            // Set before anything is queued, so SchedulesPendingAfterSwitch reads true from the
            // moment the switch asks for it.
            _schedAfterSwitchPending = true;
            // Say it is coming.
            try { if (_schedWin != null) SchedFoot("Counting…"); } catch { }
            try
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    (Action)RunSchedulesAfterSwitch);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the schedules after the switch could not be queued; rebuilt now", ex);
                // When the dispatcher will not take the work, the schedules are rebuilt on this
                // thread rather than skipped.
                RunSchedulesAfterSwitch();
            }
        }

        private void RunSchedulesAfterSwitch()
        {
            // The flag is the guard against running twice. A second queued call finds it false and
            // returns. The finally clears it even when the refresh throws, so a failed run never
            // blocks the next switch.
            if (!_schedAfterSwitchPending) return;
            SwitchLog.Begin("the schedules after the switch (on Idle)");
            try { using (SwitchLog.Time("the schedules refreshed (RefreshSchedulesNow)")) RefreshSchedulesNow(); }
            catch (Exception ex) { Fault.Note("SuitePalette — the schedules after the switch", ex); }
            finally
            {
                _schedAfterSwitchPending = false;
                SwitchLog.End("the schedules rebuilt after the switch");
            }
        }

        // After a switch: forget what belonged to the previous project, and collect the findings at idle.
        private void AfterJobChangedSoon(string id)
        {
            try { Core.CountEngineProject.Forget(); } catch { }
            RestoreLiveTick();
            // Cleared before the idle pass is queued, so KeptHealth returns null in the gap rather
            // than the old project's findings.
            _problems = null;                   // corrected against the PREVIOUS project's file — re-read rather than reported under this one's name

            try
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                {
                    try
                    {
                        // Superseded by a later switch — its work is that one's now.
                        if (!SwitchFindingsDue(id, Db.CurrentProjectId())) return;
                        LandscapeSuite.Data.Project p0 = Db.GetCurrentProject();
                        if (p0 != null) RefreshNeeds(p0);
                    }
                    catch (Exception ex) { Fault.Note("SuitePalette — the findings after the switch", ex); }
                }));
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the findings after the switch were not queued; collected now", ex);
                // When queuing fails, the findings are collected at once rather than left undone.
                AfterJobChanged();
            }
        }

        // Is this deferred pass still owed — only while the project it was queued for is still the one in force.
        internal static bool SwitchFindingsDue(string switchedTo, string currentNow)
        {
            // Only an exact ordinal match with the project in force counts. Null current compares
            // as "", so a queued pass for "A" is dropped once "B" or no project is current. An
            // empty switchedTo is never due, even when nothing is current.
            if (!string.IsNullOrEmpty(switchedTo)) return string.Equals(switchedTo, currentNow ?? "", StringComparison.Ordinal);
            return false;
        }
    }
}
