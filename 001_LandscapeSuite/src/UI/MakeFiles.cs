using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using SD = System.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>The words and the pure decisions of Make files: which sheets
    /// get a file, which already have one, and the lines the panel shows.</summary>
    public static class MakeFiles
    {
        /// <summary>The line that says how many work files are attached as
        /// overlay, or that the category holds none.</summary>
        public static string WorkLine(int work, string category)
        {
            // A zero or negative count both read as the category holding none; a blank category
            // name falls back to the generic words.
            if (work <= 0)
                return "no work file is in " + (string.IsNullOrWhiteSpace(category) ? "this category".Trim() : category.Trim()) + ": nothing to attach";
            return work == 1
                ? "its work file attached as Overlay"
                : "its " + work + " work files attached as Overlay";
        }

        /// <summary>The line under the title, in words the rest of the panel
        /// already uses.</summary>
        public static string TopLine(int sheets, int files, string where)
        {
            // Only zero sheets gives the short line; a negative count falls through and is printed
            // as it stands.
            if (sheets == 0) return "No sheet here needs a file";
            return sheets + (sheets == 1 ? " sheet, " : " sheets, ") + files
                + (files == 1 ? " new file in " : " new files in ") + where;
        }

        /// <summary>
        /// The sheets that already have a file, joined by commas, or None for a null or empty list;
        /// «anyway» only changes the closing words.
        /// </summary>
        public static string HaveLine(System.Collections.Generic.IList<string> numbers, bool anyway)
        {
            if (numbers == null || numbers.Count == 0) return "None";
            return string.Join(", ", numbers.ToArray())
                + (anyway ? " · made again as copies" : " · not made again");
        }

        /// <summary>What Make Another Anyway did, in one line: the sheets made
        /// again as copies, the ones whose file already stands where the copy
        /// would go, and the ones that wait in Needs a Look.</summary>
        public static string AnywayLine(System.Collections.Generic.IList<string> kept, int copies, int lost)
        {
            // Each clause is added only when it has something to say, so the line grows from
            // copies to kept to lost in that fixed order.
            var parts = new System.Collections.Generic.List<string>();
            if (copies > 0)
                parts.Add(copies + (copies == 1 ? " sheet made again as a copy" : " sheets made again as copies"));
            if (kept != null && kept.Count > 0)
                parts.Add(string.Join(", ", kept.ToArray()) + " · "
                    + (kept.Count == 1 ? "its file already stands" : "their files already stand")
                    + " where the copy would go — never written over");
            if (lost > 0)
                parts.Add(lost + (lost == 1 ? " waits" : " wait") + " in Needs a Look (lost " + (lost == 1 ? "its" : "their") + " piece)");
            // With no copies, no kept sheets and nothing lost, the line reads None rather than
            // empty.
            return parts.Count == 0 ? "None" : string.Join(" · ", parts.ToArray());
        }

        /// <summary>The plan to Make files in, and only a cut one: an empty
        /// category, or one the test says is not cut, gives null.</summary>
        public static string PlanOf(string category, Func<string, bool> isCut)
        {
            // A null category is treated as empty, and the name is trimmed before both the empty
            // check and the cut test.
            var c = (category ?? "").Trim();
            if (c.Length == 0) return null;
            // A null test lets every non-empty category through as cut.
            if (isCut != null && !isCut(c)) return null;
            return c;
        }

        /// <summary>The sheets that already have a file, followed by how many
        /// wait in Needs a Look; with no such sheets, the waiting count alone.</summary>
        public static string HaveLine(System.Collections.Generic.IList<string> numbers,
                                      bool anyway, int lost)
        {
            // The lost clause is worded here the same as in AnywayLine, so both lines read alike.
            string gone = lost > 0
                ? lost + (lost == 1 ? " waits" : " wait") + " in Needs a Look (lost "
                    + (lost == 1 ? "its" : "their") + " piece)"
                : "";
            // With no sheets listed, the waiting count stands alone, and None only when that is
            // zero too.
            if (numbers == null || numbers.Count == 0)
                return gone.Length > 0 ? gone : "None";
            return HaveLine(numbers, anyway) + (gone.Length > 0 ? " · " + gone : "");
        }

        /// <summary>How many sheets' files were not found and are made anew
        /// here; empty when there are none.</summary>
        public static string NotFoundLine(int n)
        {
            // Zero or negative gives an empty string, so the caller can hide the line by its
            // length.
            return n <= 0 ? "" : n + (n == 1 ? " sheet's file" : " sheets' files")
                + " not found: made anew here, or Sheets ▸ Find Them…";
        }

        /// <summary>The line that says the files are being made and AutoCAD
        /// answers again once they are written.</summary>
        public static string MakingLine(int files, string first)
        {
            // The first file's name is shown only for exactly one file with a name; otherwise the
            // count is spelled out, e.g. 3 gives "3 files".
            string one = files == 1 && !string.IsNullOrEmpty(first) ? "1 file (" + first + ")" : files + (files == 1 ? " file" : " files");
            return "Making " + one + "… AutoCAD answers again when " + (files == 1 ? "it is" : "they are") + " written";
        }

        /// <summary>A file name nobody has: the path itself when it is free,
        /// else the first free "name (n)" from 2 up, checked both against the
        /// names already claimed in this pass and against what exists; a
        /// check that fails counts as taken.</summary>
        public static string FreeName(string path, Func<string, bool> exists, System.Collections.Generic.ICollection<string> claimed)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // A name counts as taken when it is claimed in this pass or exists on disk, so two
            // sheets in one pass never get the same name even before either is written.
            Func<string, bool> taken = (p) =>
            {
                if (claimed != null && claimed.Contains(p)) return true;
                // An exists check that throws is read as taken, so a doubtful name is skipped
                // rather than written over.
                try { return exists != null && exists(p); } catch { return true; }
            };
            // A free path is returned as is and is not added to «claimed»; recording it is left to
            // the caller.
            if (!taken(path)) return path;
            // A path with no directory yields an empty dir, so the candidates stay bare names,
            // e.g. "Plan.dwg" then "Plan (2).dwg".
            string dir = Path.GetDirectoryName(path) ?? "", name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            // Tries "name (2)" up to "name (999)", the first untaken one winning.
            for (int n = 2; n < 1000; n++)
            {
                string cand = Path.Combine(dir, name + " (" + n + ")" + ext);
                if (!taken(cand)) return cand;
            }
            // When all 998 numbered names are taken, six hex characters of a new GUID make the
            // name; this one is not checked against «taken».
            return Path.Combine(dir, name + " " + Guid.NewGuid().ToString("N").Substring(0, 6) + ext);
        }

        /// <summary>And the owner's word when a sheet's own card answers for
        /// a different file than its Sheets row does: it is said, not done —
        /// the row's file is never written over.</summary>
        public static string FreeNameLine(IList<string> taken)
        {
            // Empty means nothing to say, so the caller can drop the line.
            if (taken == null || taken.Count == 0) return "";
            // Past one name, only the first is shown, followed by the count, e.g. "3 names stand
            // in Sheets, not the sheets' files (A-101...)".
            return (taken.Count == 1
                    ? taken[0] + " stands in Sheets, not the sheet's file"
                    : taken.Count + " names stand in Sheets, not the sheets' files (" + taken[0] + "...)")
                + ": never written over, made under the next free name";
        }

        /// <summary>The Make button shows only when there are files to make.</summary>
        public static bool ShowMake(int toMake)
        {
            return toMake > 0;
        }

        /// <summary>When there is nothing to make, the box says why — and when
        /// every file is already there and the owner is not making copies, it
        /// offers the way out of the button.</summary>
        public static string NothingLine(int haveFiles, int lost, bool anyway)
        {
            // Lost sheets explain the empty box only when no sheet has a file; once any has, the
            // file wording wins.
            if (lost > 0 && haveFiles == 0)
                return "Nothing to make · " + (lost == 1
                    ? "the sheet here lost its piece: see it in Sheets ▸ Needs a Look"
                    : "the sheets here lost their pieces: see them in Sheets ▸ Needs a Look");
            if (haveFiles > 0)
            {
                // With «anyway» on and still nothing to make, every copy's place is already taken,
                // so only Close is offered.
                return anyway
                    ? "Nothing to make · every copy would land on a file already there · Close"
                    : "Nothing to make · " + (haveFiles == 1
                        ? "the sheet here already has its file · Make Another Anyway… for a copy, or Close"
                        : "every sheet here already has its file · Make Another Anyway… for a copy, or Close");
            }
            // Reached with no files and nothing lost: the plan has no sheets to make.
            return "Nothing to make · this plan has no sheets yet: cut the site in Sheets ▸ How the Site Is Cut";
        }

        /// <summary>
        /// «inPlans» does not change the words.
        /// </summary>
        public static string MakeWords(int files, bool inPlans) { return "Make " + files + (files == 1 ? " File" : " Files"); }

        public sealed class SplitResult { public List<SheetMakerPlan.Row> Go = new List<SheetMakerPlan.Row>(), Have = new List<SheetMakerPlan.Row>(); }

        /// <summary>One plan's files to make against: «inSheetFile» is the hook
        /// for "the sheet's own record points at a file that exists", which one
        /// plan does not know on its own. A sheet whose file exists, or that has
        /// lost its piece, is never made anew; one already in a sheet file is
        /// made again only when «anyway».</summary>
        public static SplitResult Split(IEnumerable<SheetMakerPlan.Row> rows, Func<SheetMakerPlan.Row, bool> inSheetFile, bool anyway)
        {
            var r = new SplitResult();
            foreach (var row in rows ?? Enumerable.Empty<SheetMakerPlan.Row>())
            {
                // «already» covers both a file found on disk and one the sheet's own record points
                // at.
                bool already = row.Exists || (inSheetFile != null && inSheetFile(row));
                // Exists and Lost always land in Have whatever «anyway» says; only the
                // sheet-record case gives way to «anyway».
                if (row.Exists || row.Lost || (already && !anyway)) r.Have.Add(row);
                else r.Go.Add(row);
            }
            return r;
        }
    }

    /// <summary>The selector of hardscape materials.</summary>
    internal static class MaterialPick
    {
        /// <summary>Not in Lists ▸ Hardscape Materials · Drawn As: typed before
        /// the list existed, pasted or carried over. It is kept, not cleared
        /// (the word the owner already holds is never thrown away), and named
        /// here with a line of its own so the owner can see it has no colour
        /// yet and can pick an entry or add it.</summary>
        private const string NotInList = "  (not in the list)";
        private const string None = "None";
        private const string Lists = "Edit the Lists…";

        /// <summary>One selector of materials: the lists' own, by name, with
        /// None first and the lists' door last. «value» is the word in hand,
        /// which may be a name the lists no longer have.</summary>
        public static System.Windows.Controls.ComboBox Make(
            System.Windows.FrameworkElement owner, string value,
            Action<string> picked, Action afterLists)
        {
            var box = new System.Windows.Controls.ComboBox
            {
                FontSize = 11.5, Height = 22, MinWidth = 180,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // The stored word is matched through HardscapeMaterials.Find; the selection below is
            // matched ordinally against the found entry's own name.
            var mats = Db.GetHardscapeMaterials();
            var have = (value ?? "").Trim();
            var hit = LandscapeSuite.Core.HardscapeMaterials.Find(mats, have);
            // None carries an empty Tag so that picking it hands "" to «picked».
            box.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = None, Tag = "" });
            // An unmatched word gets its own amber row so it stays selectable and is not replaced
            // by None.
            if (hit == null && have.Length > 0)
                box.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = have + NotInList, Tag = have,
                    Foreground = Hn.Br(owner, "HnAmber"),
                    ToolTip = "Typed before the list, or taken off it: kept as it is. Pick an entry, or add it in Edit the Lists."
                });
            foreach (var m in mats)
                box.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = m.Name, Tag = m.Name,
                    ToolTip = string.IsNullOrEmpty(m.DrawnAs)
                        ? "Not drawn yet: Presentation shows its colour plain"
                        : "Drawn as " + m.DrawnAs
                });
            // A null Tag marks the lists' door; the handler tells it apart from every real entry
            // by that alone.
            box.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = Lists, Tag = null,
                FontStyle = System.Windows.FontStyles.Italic,
                ToolTip = "Edit the Lists ▸ Hardscape Materials"
            });
            string want = hit != null ? hit.Name : have;
            // When nothing matches, for example an empty word, the selection falls back to None at
            // index 0.
            box.SelectedItem = box.Items.Cast<System.Windows.Controls.ComboBoxItem>()
                .FirstOrDefault(it => it.Tag is string s && string.Equals(s, want, StringComparison.Ordinal))
                ?? box.Items[0];
            box.ToolTip = hit == null && have.Length > 0
                ? have + " is not in Hardscape Materials — pick an entry, or add it in Edit the Lists"
                : "Picked from Edit the Lists ▸ Hardscape Materials";

            // The last real pick, so opening the lists can put the selection back where it was.
            object last = box.SelectedItem;
            bool back = false;
            box.SelectionChanged += (s, e) =>
            {
                // Guards against the re-selection below raising this handler again and reporting a
                // pick.
                if (back) return;
                var sel = box.SelectedItem as System.Windows.Controls.ComboBoxItem; if (sel == null) return;
                if (sel.Tag == null)
                {
                    // The selection is reset before the dialog opens, so the door row never stays
                    // selected and «picked» is not called for it.
                    back = true; box.SelectedItem = last; back = false;
                    // Failing to set the owner window is ignored; the dialog still opens without
                    // one.
                    try { var win = new EditListsWindow("materials"); try { win.Owner = System.Windows.Window.GetWindow(owner); } catch { } win.ShowDialog(); }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("MaterialPick — Edit the Lists did not open", ex); }
                    // Runs even when the dialog failed to open, so the caller can rebuild the
                    // selector from the lists as they now are.
                    if (afterLists != null) afterLists();
                    return;
                }
                last = sel;
                if (picked != null) picked((string)sel.Tag);
            };
            return box;
        }
    }

    /// <summary>The gate the plugin stands at before anything uses the project.
    /// Migrations run in order and stop at the first one that fails; whatever
    /// the failed step and those after it were adding is missing, so working
    /// on such a database can look like data loss.</summary>
    internal static class MigrationGate
    {
        /// <summary>
        /// Once Yes is chosen, the warning is not shown again until the plugin is loaded anew.
        /// </summary>
        private static bool _waved;

        /// <summary>True when the database is fully upgraded, or when the owner
        /// has chosen to carry on with one that is not. Asked once per
        /// session. A database that could not even be CREATED is let through —
        /// the command that opens it is where that failure speaks, with its
        /// own words.</summary>
        internal static bool MayOpen()
        {
            try
            {
                // A database that cannot be created passes the gate; the opening command reports
                // that failure itself.
                try { Db.EnsureCreated(); } catch { return true; }
                int at = Db.MigrationStoppedAt;
                // Zero or below means no step stopped: the upgrade is complete.
                if (at <= 0) return true;
                if (_waved) return true;
                string why = Db.MigrationStoppedWhy;
                // No is the default button, so pressing Enter declines to open.
                bool go = System.Windows.MessageBox.Show(
                    "THIS DATABASE IS NOT FULLY UPGRADED.\n\n"
                    + "It is upgraded through version " + (at - 1) + ". Step " + at + " did not run:\n\n    "
                    + (string.IsNullOrEmpty(why) ? "(no reason recorded)" : why) + "\n\n"
                    + "Everything from that step onwards has been skipped, so tables and columns this build "
                    + "expects may not be there. Working on it now can look like data loss when it is really "
                    + "a half-finished upgrade.\n\n"
                    + "WHAT TO DO: close AutoCAD completely and start it again — the upgrade retries by itself, "
                    + "and a database locked by another session usually clears on its own. If it keeps stopping "
                    + "at the same step, restore the most recent backup from Documents\\LandscapeSuite.\n\n"
                    + "Open it anyway?",
                    LandscapeSuite.Core.Brand.Product + " — upgrade did not finish",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation,
                    System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
                if (go)
                {
                    _waved = true;
                    // The logging is wrapped so that a logging failure cannot undo the choice to
                    // carry on.
                    try { Fault.Act("opened a HALF-MIGRATED database anyway — stopped at v" + at + " (" + why + ")");
                          Fault.Note("MigrationGate — owner chose to carry on with a database stopped at v" + at + ": " + why,
                                     new System.InvalidOperationException("half-migrated, opened by choice")); }
                    catch { }
                    return true;
                }
                // Declined: say so at the command line, so a refused command
                // has somewhere to be read.
                try
                {
                    // With no active document there is no editor, and the message is simply
                    // skipped.
                    var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                    ed?.WriteMessage("\n" + Brand.LinePrefix + " not opened — the database upgrade stopped at v" + at
                        + ". Restart AutoCAD to retry it, or run LSUITE again to open it anyway.\n");
                }
                catch { }
                return false;
            }
            catch (Exception ex)
            {
                try { Fault.Note("MigrationGate.MayOpen", ex); } catch { }
                // Any fault in the check itself opens the database rather than blocking the owner.
                return true;   // a broken check is not a reason to block the owner
            }
        }
    }
}
