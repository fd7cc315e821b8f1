/*
 * Drives the snapshot commands from the palette. Take builds a dialog where the user picks
 * drawings, a date form and a required reason, then hands the choice to SnapshotTake. Open shows
 * the snapshots browser and may queue LSSNAP once it closes. MakeSheets runs the sheet-file window
 * and reports what it made. Restore confirms a restore, then either starts SnapshotRestoreRun for
 * drawings open here or takes a snapshot of now and replaces the files directly. All reports go
 * through Line. NextDrawing is consumed by the next Open, and RunStarted is cleared by each
 * Restore and set only when the queued run began.
 */
namespace LandscapeSuite.UI
{
    // << Snapshots >> — takes and restores, off the palette.

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using LandscapeSuite.Core;
    using LandscapeSuite.Data;

    public static class SnapshotUi
    {
        /// <summary>A drawing for the next Open to show, used once.</summary>
        public static string NextDrawing = null;

        /// <summary>Set when the last Restore started the queued run.</summary>
        internal static bool RunStarted;

        // Owned by AutoCAD's main window.
        internal static void OwnByAutoCad(System.Windows.Window w)
        {
            if (w == null) return;
            // A null window is ignored. Otherwise the dialog is owned by AutoCAD's main window
            // handle, and any failure while getting or setting that handle leaves the window
            // unowned without interrupting the caller.
            try { new System.Windows.Interop.WindowInteropHelper(w)
                .Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
        }

        /// <summary>
        /// Reduces a path to its bare file name, with no folder or extension; for example
        /// Plans\Site.dwg gives Site. A null path gives an empty string rather than null, so the
        /// result can be joined into messages directly.
        /// </summary>
        private static string Nm(string p) { return System.IO.Path.GetFileNameWithoutExtension(p ?? "") ?? ""; }

        // The name of the project's snapshot folder, for the folder line.
        private static string SnapFolderWord(string folder, string pname)
        {
            try
            {
                // Snapshots.RootOf gets the project file's full path, and only the last folder
                // name of the root it returns is shown. An empty root or any exception falls back
                // to the word Snapshots, so the folder line always starts with a folder word.
                string r = Snapshots.RootOf(System.IO.Path.Combine(folder ?? "", pname ?? ""));
                return string.IsNullOrEmpty(r) ? "Snapshots" : System.IO.Path.GetFileName(r);
            }
            catch { return "Snapshots"; }
        }

        // The project's listed drawings, saved and present.
        private static List<ProjectDrawing> Drawings()
        {
            try
            {
                // Drops null entries, entries without a path and those flagged Missing, so every
                // checkbox and path comparison later in Take has a listed file behind it.
                return Db.GetProjectDrawings(Db.CurrentProjectId())
                    .Where(d => d != null && !string.IsNullOrEmpty(d.Path) && !d.Missing).ToList();
            }
            catch (Exception x)
            {
                // A failed lookup is recorded and turned into an empty list, so Take reports that
                // the project has no drawings instead of throwing.
                Fault.Note("SnapshotUi.Drawings", x);
                return new System.Collections.Generic.List<ProjectDrawing>();
            }
        }

        // The active drawing's saved path, or null.
        private static string ActivePath()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // DrawingPath.Saved turns the active document's name into its saved path. If no
                // document is open, or anything fails, the result is null, and a null path matches
                // no listed drawing.
                return doc == null ? null : DrawingPath.Saved(doc.Name);
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes one message to the active drawing's command line after the brand prefix, and also
        /// records it through Fault.Act. The two steps are guarded separately, so the record is
        /// still made when no document is open.
        /// </summary>
        private static void Line(string s)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n");
            }
            catch { }
            try { Fault.Act("snapshots › " + s); } catch { }
        }

        // ------------------------------- Take a Snapshot ------------------------

        public static void Take(ResourceDictionary kit)
        {
            var dwgs = Drawings();
            string active = ActivePath();
            // activeListed is the project drawing whose path matches the active one. It is null
            // when the active drawing is unsaved or not in the project, and in that case the
            // dialog starts on The Whole Set.
            var activeListed = dwgs.FirstOrDefault(d => XrefPaths.SamePath(d.Path, active));

            string folder, page, cuts, pname;
            // The project folder and file name come from SnapshotTake.Project. Both refusals here
            // end before any window is built.
            if (!SnapshotTake.Project(out folder, out page, out cuts, out pname))
            { Line("Take a Snapshot: the project has no file of its own yet — Projects ▸ Load a Project File."); return; }
            if (dwgs.Count == 0) { Line("Take a Snapshot: the project has no drawings yet."); return; }

            var w = new AskWindow(kit, "Take a Snapshot",
                "Nothing is opened and nothing is written into any drawing.",
                "Take the Snapshot");
            OwnByAutoCad(w);
            w.Para("A copy of the saved files, kept beside the project.");

            // form indexes SnapshotNames.DateForms, starting at the date form remembered from the
            // last Take.
            int form = SnapshotNames.FormIndex(SnapshotTake.DateForm());
            // what is 0 for This Drawing, 1 for Picked… and 2 for The Whole Set, matching the
            // segment labels below.
            int what = activeListed != null ? 0 : 2;
            // Paths are compared without regard to case. The active listed drawing starts ticked,
            // so switching to Picked… already includes it.
            var picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (activeListed != null) picked.Add(activeListed.Path);
            // projTick follows the project-file checkbox. Sync restores the box from it whenever a
            // mode other than the whole set is chosen.
            bool projTick = false;

            var form1 = Hn.Table(w, 80);

            // What the folder will be called, typed or not.
            var nameText = new TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
                Foreground = Hn.Br(w, "HnInk"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            Hn.RowCell(w, form1, "Name", nameText);

            // Choosing a date form updates the local index and stores it with SetDateForm, so the
            // next Take opens with the same form.
            var date = Hn.Seg(w, SnapshotNames.DateFormLabels, form, i =>
            {
                form = i;
                SnapshotTake.SetDateForm(i);
            });
            date.Margin = new System.Windows.Thickness(0, 2, 0, 2);
            Hn.RowCell(w, form1, "Date As", date);

            var reasonCell = new StackPanel();
            // The reason box shows a hint through Hn.Placeholder. Sync and ByHand read it through
            // Hn.RealText, not Text.
            var reason = Hn.Box(w, "", null);
            reason.Height = 22;
            Hn.Placeholder(w, reason, "type why: required");
            reasonCell.Children.Add(reason);

            // The reasons used lately are one click away.
            var recent = SnapshotTake.Recent();
            if (recent.Count > 0)
            {
                var rb = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
                rb.Children.Add(new TextBlock { Text = "recent:", FontSize = 11, Foreground = Hn.Br(w, "HnInk3"),
                    Margin = new System.Windows.Thickness(0, 2, 6, 0) });
                foreach (var rr in recent)
                {
                    // rx is this button's own copy of the recent reason. Pressing the button fills
                    // the box and sets the normal ink colour, and the text change re-runs sync
                    // through the TextChanged handler.
                    string rx = rr;
                    var b = Hn.BtnSmall(w, rx, () =>
                    {
                        reason.Text = rx;
                        reason.Foreground = Hn.Br(w, "HnInk");
                    });
                    b.Margin = new System.Windows.Thickness(0, 0, 4, 4);
                    rb.Children.Add(b);
                }
                reasonCell.Children.Add(rb);
            }
            Hn.RowCell(w, form1, "Reason", reasonCell);

            var whatCell = new StackPanel();
            var listPanel = new StackPanel();
            var listBox = new System.Windows.Controls.Border
            {
                Height = 110,
                BorderBrush = Hn.Br(w, "HnEdge"),
                BorderThickness = new System.Windows.Thickness(1),
                Background = Hn.Br(w, "HnSunken"),
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                Child = new ScrollViewer { Content = listPanel,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Focusable = false }
            };
            // The label names the project file so the user sees exactly which file the tick adds.
            var projBox = new CheckBox
            {
                Content = "The project file too (" + pname + ")",
                Foreground = Hn.Br(w, "HnInk"),
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            var info = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            // Where the snapshot will land, on its own line, updated as the reason and date form change.
            var folderLine = new TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11,
                Foreground = Hn.Br(w, "HnInk3"),
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };

            // Second action, shown only while the active drawing has unsaved changes.
            var second = w.AddSecond("Take the Last Save", false);

            // Sync is declared here so the checkbox and segment handlers below can capture it.
            // They test it for null because it is only assigned further down.
            Action sync = null;

            foreach (var d in dwgs)
            {
                // drw is this checkbox's drawing. Ticking adds its path to picked and unticking
                // removes it, then sync refreshes the preview and the gate.
                var drw = d;
                var c = new CheckBox
                {
                    Content = drw.FileName,
                    Foreground = Hn.Br(w, "HnInk"),
                    Margin = new System.Windows.Thickness(6, 2, 6, 2),
                    IsChecked = picked.Contains(drw.Path)
                };
                c.Checked += (a, e) => { picked.Add(drw.Path); if (sync != null) sync(); };
                c.Unchecked += (a, e) => { picked.Remove(drw.Path); if (sync != null) sync(); };
                listPanel.Children.Add(c);
            }

            // The segment index is stored in what, so its label order must stay This Drawing,
            // Picked…, The Whole Set to match chosen and sync.
            var whatSeg = Hn.Seg(w,
                new[] { "This Drawing", "Picked…", "The Whole Set" }, what,
                i => { what = i; if (sync != null) sync(); });
            whatSeg.Margin = new System.Windows.Thickness(0, 2, 0, 0);
            whatCell.Children.Add(whatSeg);
            whatCell.Children.Add(listBox);
            whatCell.Children.Add(projBox);
            Hn.RowCell(w, form1, "What", whatCell);

            w.Body.Children.Add(form1);
            w.Body.Children.Add(info);
            w.Body.Children.Add(folderLine);

            // These handlers keep projTick in step with the checkbox. ByHand reads it for every
            // mode except the whole set, where the project file is always included.
            projBox.Checked += (a, e) => projTick = true;
            projBox.Unchecked += (a, e) => projTick = false;

            // Turns the mode into file paths. The whole set gives every listed drawing. This
            // Drawing gives the active listed one or nothing. Picked… keeps project order,
            // filtered by the ticks. The last two can be empty, and an empty list keeps Go gated.
            Func<List<string>> chosen = () =>
            {
                if (what == 2) return dwgs.Select(d => d.Path).ToList();
                if (what == 0) return activeListed != null
                    ? new List<string> { activeListed.Path }
                    : new List<string>();
                return dwgs.Where(d => picked.Contains(d.Path)).Select(d => d.Path).ToList();
            };

            bool activeChanged = false;
            // Recomputes everything that depends on the mode, ticks, reason and date form: list
            // enablement, the project box, the name and folder line, the state summary, Go's
            // wording, the second action and the gate.
            sync = () =>
            {
                var paths = chosen();
                // The drawing list can only be used in Picked… mode and is dimmed to half opacity
                // otherwise.
                listBox.IsEnabled = what == 1;
                listBox.Opacity = what == 1 ? 1.0 : 0.5;

                // The whole set always takes the project file, so the box is ticked and locked.
                // Other modes unlock it and put back the user's tick.
                if (what == 2) { projBox.IsChecked = true; projBox.IsEnabled = false; }
                else { projBox.IsEnabled = true; projBox.IsChecked = projTick; }

                // A folder will not be called " - ", whatever was typed.
                string rname = Hn.RealText(reason).Trim();
                // With no reason typed, an ellipsis stands in for the reason in the name preview
                // only. The folder name is built from the current time, the chosen date form and
                // the trimmed reason.
                string folderNow = SnapshotNames.FolderName(DateTime.Now, SnapshotNames.DateForms[form],
                    rname.Length == 0 ? "…" : rname);

                nameText.Text = folderNow ?? "";

                // The folder line is the snapshot root word, then either the full folder name or,
                // while no reason is typed, just the date part and an ellipsis, with a trailing
                // backslash.
                folderLine.Text = SnapFolderWord(folder, pname) + "\\"
                    + (rname.Length == 0
                        ? SnapshotNames.DatePart(DateTime.Now, SnapshotNames.DateForms[form]) + " …"
                        : folderNow) + "\\";

                // States gives each chosen file's size, save time, and whether it is active, open
                // here, changed or held by another seat. activeChanged lives outside sync because
                // the code after the dialog uses it to decide whether to save.
                var states = SnapshotTake.States(paths);
                var act = states.FirstOrDefault(s => s.Active);
                activeChanged = act != null && act.Changed;
                long total = states.Sum(s => s.Bytes);

                string line;
                // A single file gets its name, size and save time, formatted as HH:mm in invariant
                // culture; if no state came back, only the name is shown. A second line notes
                // unsaved changes here or another seat holding the file, and unsaved changes here
                // take precedence.
                if (paths.Count == 1)
                {
                    var s = states.Count > 0 ? states[0] : null;
                    line = (s == null ? Path.GetFileName(paths[0])
                            : Path.GetFileName(s.Path) + " · " + SnapshotNames.Size(s.Bytes)
                              + " · saved " + s.Saved.ToString("HH:mm", Ci))
                        + (activeChanged
                            ? "\nopen here with changes since " + (s == null ? "its last save" : s.Saved.ToString("HH:mm", Ci))
                            : s != null && s.HeldBy.Length > 0
                                ? "\nopen by " + s.HeldBy + ": its last save is taken"
                                : "");
                }
                else
                {
                    // Several files get a count and total size, plus up to three notes: the active
                    // drawing has changes, another tab holds one, or another seat holds one. In
                    // the last two cases the saved copy is what gets taken.
                    line = paths.Count + " drawings · " + SnapshotNames.Size(total)
                        + (activeChanged ? "\n" + Nm(act.Path) + " is open here with changes" : "")
                        + (states.Any(s => s.OpenHere && !s.Active) ? "\nopen in another tab: taken as last saved" : "")
                        + (states.Any(s => s.HeldBy.Length > 0) ? "\nheld by another seat: taken as last saved" : "");
                }
                info.Text = line;
                info.Foreground = activeChanged ? Hn.Br(w, "HnAmber") : Hn.Br(w, "HnInk2");

                // When the active drawing has unsaved changes, Go becomes Save & Take the Snapshot
                // and the second action appears, offering the last save instead.
                w.Go.Content = activeChanged ? "Save & Take the Snapshot" : "Take the Snapshot";
                second.Visibility = activeChanged ? System.Windows.Visibility.Visible
                                                  : System.Windows.Visibility.Collapsed;

                // Go is enabled only with a non-empty reason and at least one path. When both are
                // missing, the message asks for the reason first.
                w.Gate(rname.Length > 0 && paths.Count > 0,
                    rname.Length == 0 ? "A snapshot needs a reason — type why, or press a recent one."
                                      : "Pick at least one drawing.");
            };
            // Typing re-runs sync so the name, folder line and gate follow the reason as it is
            // entered.
            reason.TextChanged += (a, e) => sync();

            // One sync before showing fills the preview and sets the gate for the starting mode.
            sync();
            reason.Focus();

            if (!w.ShowDialog().GetValueOrDefault())
            { Line("Take a Snapshot: cancelled — nothing taken."); return; }

            // Paths are resolved again from the mode and ticks as they stood when the dialog was
            // confirmed.
            var paths2 = chosen();
            bool saved = false;
            // The active drawing is saved only when it had changes and the main action was chosen;
            // the second action skips the save. A failed save is reported but the take still goes
            // ahead with the last save, and saved tells ByHand which happened.
            if (activeChanged && !w.Second)
                { saved = SnapshotTake.SaveActive(); if (!saved) Line("Save & Take: " + Nm(active) + " was not saved — its last save is taken."); }

            string why;
            // ByHand gets the whole-set flag, whether the project file is included (always true
            // for the whole set), the reason as typed and the save result. A null snapshot means
            // nothing was taken, and why carries the explanation.
            var snap = SnapshotTake.ByHand(paths2, what == 2, what == 2 || projTick, Hn.RealText(reason), saved, out why);
            if (snap == null) { Line("Take a Snapshot: not taken — " + why); return; }

            // The report gives the snapshot's shown name, the item count with its plural, the
            // total size, and for each item whose TakenAs begins with "as saved" its name followed
            // by that note.
            Line("Snapshot taken: " + snap.Shown + " · " + snap.Items.Count + " file"
                + (snap.Items.Count == 1 ? "" : "s") + " · " + SnapshotNames.Size(snap.Bytes)
                + (snap.Items.Any(i => i.TakenAs != null && i.TakenAs.StartsWith("as saved"))
                    ? " · " + string.Join(", ", snap.Items.Where(i => i.TakenAs != null && i.TakenAs.StartsWith("as saved"))
                        .Select(i => Nm(i.Original) + " " + i.TakenAs).ToArray())
                    : ""));
        }

        // ------------------------------- Open (the browser) ---------------------

        public static void Open(ResourceDictionary kit, string drawing, bool restoreFirst)
        {
            string folder, page, cuts, pname;
            if (!SnapshotTake.Project(out folder, out page, out cuts, out pname))
                { Line("Snapshots: the project has no file of its own yet — Projects ▸ Load a Project File."); return; }

            // NextDrawing is read and cleared together, so a handed-over drawing is shown by one
            // Open only. An explicit drawing argument takes precedence over it, and the active
            // drawing is the last fallback.
            string drw = NextDrawing; NextDrawing = null;
            var w = new SnapshotsWindow(kit, Path.Combine(folder, pname), drawing ?? drw ?? ActivePath(), restoreFirst);
            OwnByAutoCad(w);
            w.ShowDialog();
            // When the browser asks for a take after closing, LSSNAP is sent to the active
            // document, preceded by two Ctrl+C characters to cancel any running command, and only
            // if QueuedCommand.Marked agrees. A failure is recorded, not thrown.
            if (w.TakeAfter)
            {
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null && QueuedCommand.Marked())
                        doc.SendStringToExecute("\x03\x03_.LSSNAP ", true, false, true);
                }
                catch (Exception x) { Fault.Note("SnapshotUi — LSSNAP after the window", x); }
            }
        }

        // ------------------------------- Make the Sheet Files -------------------

        /// <summary>
        /// << Sheets > Make the Sheet Files >> — makes the sheet files for the key plan's cuts
        /// through the Make Their Files window and reports what was made on the command line.
        /// </summary>
        public static void MakeSheets(ResourceDictionary kit)
        {
            var p = Db.GetCurrentProject();
            // With no current project, the command ends without a message. A missing project file
            // or a key plan without cuts is reported on the command line instead.
            if (p == null) return;
            string folder, page, cuts, pname;
            if (!SnapshotTake.Project(out folder, out page, out cuts, out pname))
                { Line("Make the Sheet Files: the project has no file of its own yet — Projects ▸ Load a Project File."); return; }
            if (SheetSet.Frames(SheetSet.LoadKeyPlan()).Count == 0)
                { Line("Make the Sheet Files: the key plan has no cuts yet — Sheets ▸ How the Set Is Made ▸ How the Site Is Cut lays them."); return; }
            // The caller's decided plan, if it handed one over; else asked now.
            string forPlan = MakeTheirFilesWindow.AskedPlan;
            List<int> forCuts = MakeTheirFilesWindow.AskedCuts;
            MakeTheirFilesWindow.AskedPlan = null; MakeTheirFilesWindow.AskedCuts = null;
            var w = new MakeTheirFilesWindow(kit, p, folder, forPlan, forCuts);
            OwnByAutoCad(w);
            // A cancelled window, or one with no Made result, is reported as nothing made.
            if (!w.ShowDialog().GetValueOrDefault() || w.Made == null)
                { Line("Make the Sheet Files: nothing made."); return; }

            var made = w.Made;
            // The report gives the count of new files with their names, the items left unmade with
            // their reasons joined by semicolons, and the notes with duplicates removed.
            Line("Make the Sheet Files › " + made.Made.Count + " new sheet file"
                + (made.Made.Count == 1 ? "" : "s") + " in Sheets\\"
                + (made.Made.Count > 0
                    ? " (" + string.Join(", ", made.Made.Select(Path.GetFileName).ToArray()) + ")" : "")
                + (made.Left.Count > 0
                    ? " · not made: " + string.Join("; ", made.Left.ToArray()) : "")
                + (made.Notes.Count > 0
                    ? " · " + string.Join(" · ", made.Notes.Distinct().ToArray()) : ""));
        }

        /// <summary>
        /// Invariant culture keeps the times and dates in dialogs and messages the same whatever
        /// the machine's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Ci =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// << Snapshots > Restore >> — the destructive restore, confirmed first and always
        /// preceded by a snapshot of now. A drawing open by another seat is never replaced.
        /// Drawings open here go through the queued run; otherwise the files are replaced
        /// directly. Returns the line that says what happened.
        /// </summary>
        internal static string Restore(System.Windows.Window owner, Snapshots.Snap snap, List<Snapshots.Item> items)
        {
            // Cleared first, so a caller reading RunStarted after any return sees true only when
            // this call started the queued run.
            RunStarted = false;
            // A missing snapshot or an empty pick returns at once, before any window or state
            // lookup.
            if (snap == null || items == null || items.Count == 0) return "nothing to restore";
            // Already running, refuse.
            if (SnapshotRestoreRun.Busy)
                return "a restore is already under way — the command line says when it is done";

            // Each item's original path gets a restore state. From these states come the drawings
            // held by another seat, those open here, those unsaved, and the Go button's wording.
            var dwgs0 = SnapshotTake.RestoreStates(items.Select(i => i.Original));
            var blocked0 = SnapshotRestore.Blocked(dwgs0);
            var open0 = SnapshotRestore.OpenHere(dwgs0);
            var unsaved0 = SnapshotRestore.Unsaved(dwgs0);
            string names = string.Join(", ", items.Select(i => Nm(i.Original)).ToArray());

            var w = new AskWindow(owner, items.Count == 1 ? "Restore " + Nm(items[0].Original)
                    : "Restore " + items.Count + " Drawings",
                "Destructive, so confirmed — and always with a way back: the snapshot of now.",
                SnapshotRestore.GoWords(dwgs0));
            // Names every drawing and gives the snapshot's local date, in day, short month and
            // year, followed by its reason.
            w.Para("*" + names + "* will be put back as " + (items.Count == 1 ? "it was" : "they were")
                + " on " + snap.TakenUtc.ToLocalTime().ToString("d MMM yyyy", Ci)
                + ", " + snap.Reason + ".");
            w.Para("Ctrl+Z cannot bring today's back; the snapshot below can.");
            var t0 = Hn.Table(w, 70);
            // The table lays out the steps in order. Save appears only when some drawings are
            // unsaved. First shows the would-be folder of the snapshot of now. Close and Reopen
            // appear only for drawings open here, and Then, Needs and After always appear.
            if (unsaved0.Count > 0)
                Hn.Row(w, t0, "Save", string.Join(", ", unsaved0.Select(u => u.Name).ToArray())
                    + " with AutoCAD's own save — on Save & Restore only");
            Hn.Row(w, t0, "First", "Snapshot of now: "
                + SnapshotNames.FolderName(DateTime.Now, SnapshotTake.DateForm(),
                    SnapshotNames.ActReason("Restoring " + snap.Name)));
            if (open0.Count > 0)
                Hn.Row(w, t0, "Close", string.Join(", ", open0.Select(o => o.Name).ToArray())
                    + " closed in this AutoCAD — never replaced while open");
            Hn.Row(w, t0, "Then", (items.Count == 1 ? Nm(items[0].Original) : items.Count
                + " drawings") + " replaced, the SafeDwg way (temp, proof, rename)");
            if (open0.Count > 0)
                Hn.Row(w, t0, "Reopen", string.Join(", ", open0.Select(o => o.Name).ToArray())
                    + " opened again, as put back");
            Hn.Row(w, t0, "Needs", SnapshotRestore.NeedsLine(dwgs0));
            Hn.Row(w, t0, "After", "counted again when the watcher next reads "
                + (items.Count == 1 ? "it" : "them") + "; Health and the tags follow on open");
            w.Body.Children.Add(t0);

            // The unsaved line, when there is one.
            string unsavedLine = SnapshotRestore.UnsavedLine(dwgs0);
            if (unsavedLine != null)
                w.Para(unsavedLine).Margin = new System.Windows.Thickness(0, 6, 0, 0);

            // What changes back, from the counts kept.
            var states = new System.Collections.Generic.List<string>();
            // Today's counts for each item are compared with the counts stored in the snapshot, in
            // that drawing's unit. A failed count lookup counts as empty. Only the first four
            // differences are shown: Changed and Moved put the name first, the rest put the words
            // first.
            foreach (var it in items)
            {
                int n;
                List<Data.DrawingCountRow> tday;
                try { tday = SnapshotTake.CountsFor(it.Original, true); }
                catch { tday = new List<Data.DrawingCountRow>(); }
                var diff = Snapshots.Compare(tday, it.Counts, out n, BillUnits.UnitOfPath(it.Original));
                if (diff.Count > 0)
                    states.Add(Nm(it.Original) + ": "
                        + string.Join(" · ", diff.Take(4).Select(d =>
                            d.Kind == "Changed" || d.Kind == "Moved" ? d.Name + " " + d.Words
                                : d.Words + " " + d.Name).ToArray()));
            }
            if (states.Count > 0)
                w.Para("What changes back (from the counts kept): " + string.Join("  ·  ", states.ToArray()))
                    .Margin = new System.Windows.Thickness(0, 6, 0, 0);

            // Drawings in this snapshot that are not being restored: "is" for one, "are" for several.
            var extra = snap.Items.Where(i => !i.ProjectFile && !items.Contains(i)).ToList();
            if (extra.Count > 0)
                w.Para(string.Join(", ", extra.Select(o => Nm(o.Original)).ToArray())
                    + (extra.Count == 1 ? " is" : " are") + " in this snapshot too; not restored unless picked.");

            w.Danger();
            // The second Go ("Discard Changes & Restore") only appears when there are unsaved drawings.
            var second = unsaved0.Count > 0
                ? w.AddSecond("Discard Changes & Restore", true) : null;

            // A drawing held by another seat gates the main action and disables the discard
            // action, both with the same reason. Otherwise a refusal from SaveRefused disables
            // only Go, leaving Discard Changes & Restore available.
            string refused = SnapshotRestore.SaveRefused(dwgs0);
            if (blocked0.Count > 0)
            {
                string wy = "A drawing open by another seat is never replaced: "
                    + string.Join(" · ", blocked0.Select(b => b.Name).ToArray());
                w.Gate(false, wy);
                if (second != null) { second.IsEnabled = false; second.ToolTip = wy; }
            }
            else if (refused != null)
            {
                w.Go.IsEnabled = false; w.Go.Opacity = 0.4; w.Go.ToolTip = refused;
            }

            OwnByAutoCad(w);
            if (!w.ShowDialog().GetValueOrDefault())
                return "Restore cancelled — nothing changed.";

            // Drawings open here: the queued run closes, takes the snapshot of now, puts back and
            // opens again; a refusal changed nothing.
            if (open0.Count > 0)
            {
                string refusal;
                // w.Second is the discard choice, so !w.Second asks the run to save first. A
                // refusal returns at once with RunStarted still false.
                if (!SnapshotRestoreRun.Start(snap, items, dwgs0, !w.Second, out refusal))
                    return "Restore did not start — " + refusal + "; nothing changed.";
                RunStarted = true;
                return "Restoring " + names + " — " + (w.Second ? "changes not saved given up, "
                    : unsaved0.Count > 0 ? "saved first, " : "") + "a snapshot of now, then closed, put back and opened again; the command line says when it is done.";
            }

            // None open here: the snapshot of now first, then each file replaced directly.
            string auto = null;
            // With nothing open here, an automatic snapshot of the same originals is taken first.
            // If it fails, nothing is replaced, and auto may carry the reason.
            var fresh = SnapshotTake.Automatic(
                items.Select(i => i.Original), "Restoring " + snap.Name, out auto);
            if (fresh == null)
                return "Restore stopped — the snapshot of now could not be taken"
                    + (auto != null ? " (" + auto + ")" : "") + "; nothing was replaced.";

            var done = new List<string>();
            var could = new List<string>();
            foreach (var it in items)
            {
                bool was_open = false;
                // If looking up an open document throws, the file is treated as open when it is
                // passed to ReplaceFromCopy.
                try { was_open = DrawingFactsReader.OpenDocFor(it.Original) != null; } catch { was_open = true; }
                string err;
                // Each file is replaced from the snapshot folder plus its relative path. On
                // success its name is listed and SheetFiles.Forget is called for it; on failure it
                // is listed with its error, and the loop goes on to the rest.
                if (SafeDwg.ReplaceFromCopy(Path.Combine(snap.Folder, it.Rel), it.Original, was_open, out err))
                    { done.Add(Nm(it.Original)); SheetFiles.Forget(it.Original); }
                else could.Add(Nm(it.Original) + " (" + err + ")");
            }
            // The result line names the restored drawings, or says nothing was restored, then
            // gives the snapshot of now and any failures. It is written to the command line and
            // also returned to the caller.
            string line = (done.Count > 0 ? "Restored " + string.Join(", ", done.ToArray()) + " from " + snap.Name : "Nothing restored")
                + " · the snapshot of now is " + fresh.Shown
                + (could.Count > 0 ? " · not restored: " + string.Join("; ", could.ToArray()) : "");
            Line(line);
            return line;
        }
    }
}
