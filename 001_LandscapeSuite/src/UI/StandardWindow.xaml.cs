/*
 * Shows and edits a two-tier drawing standard, the office's and the open project's own copy, in
 * one window with four chapters: layers, pens and paper limits, sheet looks, and words and marks
 * with the status cell. Every edit lands in an in-memory pending store (dictionaries keyed by a
 * "p|" or "o|" tier prefix, or edited copies of the style lists) and then calls BuildAll, which
 * redraws the toolbar, the chapter list, the tier switch, the shown chapter and the foot line.
 * Nothing is written until SaveEverything runs the layer, limit, look, word and status savers in
 * that order. Each saver removes only the edits it wrote, so a failed edit stays pending and keeps
 * showing in the Save count. Import reads a template, shows What Came In, keeps its parts as the
 * office's standard, then drops every cached copy and switches to the office tier. Both import and
 * export stop while any change waits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Laying;
using Microsoft.Win32;

namespace LandscapeSuite.UI
{
    /// <summary>The Standard (LSSTANDARD) — one window for the whole drawing-production standard: the
    /// LAYERS with their looks and kinds; the PENS as they print with the read limits a sheet must meet; the
    /// looks a SHEET can take (shown / grey / hidden, per group); and WORDS AND MARKS — every text style,
    /// dimension, leader, table and line the suite draws, plus the status cell. Each chapter opens on a small
    /// picture of itself; clicking one takes its space. Stays open with a Save on its bar: changes wait until
    /// Save performs them all, and closing asks about what still waits.</summary>
    public partial class StandardWindow : Window
    {
        /// <summary>
        /// The optional callback runs after an import finishes and after a save that had changes to
        /// write; any exception it throws is swallowed at both call sites.
        /// </summary>
        public StandardWindow(Action onChanged = null)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            _changed = onChanged;
            // AutoCAD's main window owns this one, so it stays in front of the drawing.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            // The window opens on the project tier whenever a project is current. BuildSwitch
            // forces the office tier later if no project code can be read.
            _project = HasProject();
            // BuildAll has to run after _project is set, because every chapter and badge reads the
            // tier.
            BuildAll();
            // X — and Esc — may not silently drop waiting changes.
            Hn.GuardClose(this, "The Standard", UnsavedNames, SaveEverything);
        }

        /// <summary>Opens the window on <paramref name="chapter"/>. <paramref name="layer"/> also opens its
        /// row for editing in the layers chapter; the other chapters ignore it.</summary>
        public void OpenOn(int chapter, string layer)
        {
            // Clamps the requested chapter into the valid range: 7 becomes 3 (Words and Marks) and
            // -1 becomes 0 (Layers).
            _chapter = Math.Max(0, Math.Min(ChapterNames.Length - 1, chapter));
            // A blank name leaves any row that is already open as it is. A name is kept whatever
            // the chapter, but only BuildLayers reads it.
            if (!string.IsNullOrWhiteSpace(layer)) _openLayer = layer.Trim();
            BuildAll();
        }

        // ───────────────────────── state ─────────────────────────

        static readonly string[] Linetypes = { "Continuous", "DASHED", "HIDDEN", "CENTER", "DOT", "DASHDOT", "PHANTOM", "BORDER" };
        /// <summary>
        /// The three limit names. OwnLimits walks them for every sheet type, and LKey, LimitName,
        /// LimitWords and FallbackOf all switch on the same strings.
        /// </summary>
        static readonly string[] LimitKeys = { "text", "grey", "merge" };
        /// <summary>
        /// The faces offered in a Text style's font box. The box is editable, so any other face can
        /// be typed in.
        /// </summary>
        static readonly string[] Fonts = { "Arial", "Arial Narrow", "Segoe UI", "Calibri", "Romans.shx", "isocp.shx" };

        /// <summary>The open row's layer: null until a row is opened; clicking it toggles open and shut.</summary>
        string _openLayer;
        /// <summary>
        /// Layer rows cached per tier, null until LayerRowsFor first reads them. They are set back
        /// to null after SaveLayers and after an import, so the next read sees what was stored.
        /// </summary>
        List<BookLayer> _rowsOffice, _rowsProject;
        /// <summary>
        /// Pending look edits, keyed by tier prefix plus layer name (for example "p|LS-X") and
        /// holding a look packed by StandardBook.Pack. Keys ignore case, so a row opened as "ls-x"
        /// and as "LS-X" shares one edit.
        /// </summary>
        readonly Dictionary<string, string> _layerEdits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The kind moves that wait for Save, keyed "tier|domain|kind|layer" &rarr; the layer it
        /// should go on ("" = none of its own), so Save answers once and the titlebar knows about them.</summary>
        readonly Dictionary<string, string> _kindEdits = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The picked look and group in Sheet Looks. A look name that no longer exists falls back
        /// to the first look; a null group means no group row is selected.
        /// </summary>
        string _lookPick, _groupPick;
        /// <summary>
        /// The sheet type the Pens chapter shows. It starts at the enum's default value and changes
        /// only through the type segment.
        /// </summary>
        LandscapeSuite.Core.Laying.SheetType _penType;

        /// <summary>The sample sheet every picture is drawn on.</summary>
        public const string SampleSheet = "the suite's sample sheet · A1 · 1:200 · Plan";

        /// <summary>True while the project's copy is shown and edited; false for the office's standard,
        /// and always when no project is open.</summary>
        bool _project;

        /// <summary>
        /// Run after a successful import or a save that changed something, so the caller can
        /// refresh what it shows.
        /// </summary>
        readonly Action _changed;

        // ───────────────────────── Import and Export ─────────────────────────

        /// <summary>The setting that names the project's own template.</summary>
        public const string ProjectTemplateKey = "pj_template_dwt";

        /// <summary>The current project's exports folder; null without a project.</summary>
        static string ProjectExports()
        {
            // Without a current project there is no exports folder and null is returned. Otherwise
            // the folder comes from the project's file, its word and the "sched_export_dir"
            // setting.
            Project pj = Db.GetCurrentProject();
            return pj == null ? null
                : ProjectHomes.ExportsRoot(Db.ProjectFileOf(pj.Id),
                    ProjectHomes.Word(pj), Db.GetSetting("sched_export_dir"));
        }

        /// <summary>Writes the standard out as a template: the office's (when this drawing has no project,
        /// or the office's tier is shown), starting in the Library, or this project's, starting in its
        /// exports. Only what is saved is written, so waiting changes must be saved first.
        /// <see cref="Drawing.StandardDwtWriter"/> owns the writing.</summary>
        void ExportDwt()
        {
            // The template is written from stored data, so any pending change stops the export
            // before a dialog opens.
            if (Pending() > 0)
            {
                Say("Save or throw away the changes waiting first (" + Pending() + "): the template is written from what is saved.", error: true);
                return;
            }

            // The project tier is exported only while it is shown and a project is still current.
            // A project closed since the window opened falls back to the office's standard.
            bool project = _project && HasProject();
            int layers;
            // A failed read counts as no layers, which blocks an office export with the import
            // hint. A project export is not blocked by an empty office table.
            try { layers = Db.GetLayerStandard(false).Count; } catch { layers = 0; }
            if (!project && layers == 0)
            {
                Say("Nothing to export yet: Import From the Office .dwt… brings the office's layers in first.", error: true);
                return;
            }

            string startDir = null;
            // A project export starts in the last-used exports folder, else the project's own
            // exports folder; an office export starts at the library root. Any failure leaves no
            // start folder.
            try { startDir = project ? (DialogStart.Exports() ?? ProjectExports()) : Db.LibraryRoot; } catch { startDir = null; }
            var dlg = new SaveFileDialog
            {
                Title = project ? "Export " + (ProjectCode() ?? "This Project") + "'s Standard to a Template"
                                : "Export the Office Standard to a Template",
                Filter = "AutoCAD Template (*.dwt)|*.dwt",
                DefaultExt = ".dwt", AddExtension = true, OverwritePrompt = true,
                FileName = StandardDwt.FileName(project ? ProjectCode() : null, DateTime.Now)
            };
            // The start folder is set only when it exists, so a missing folder never makes the
            // dialog fail to open.
            try { if (!string.IsNullOrEmpty(startDir) && Directory.Exists(startDir)) dlg.InitialDirectory = startDir; } catch { }
            if (dlg.ShowDialog(this) != true) { Say("Export cancelled — nothing written.", error: false); return; }
            // The chosen name goes through StandardDwt.WithDwt before the existence check, so
            // overwrite is judged on the path that is actually written.
            string path = StandardDwt.WithDwt(dlg.FileName);
            // Taken before writing, so the final message can tell whether an existing file was
            // replaced.
            bool overwrite = File.Exists(path);

            string note;
            // A negative return means nothing was written and note says why. Zero or more is the
            // count handed to the success message, with the writer's style list.
            int written = Drawing.StandardDwtWriter.Write(path, project, overwrite, out note);
            if (written < 0)
            {
                // The wording depends on whether SafeDwg.NothingWritten recognises the note: a
                // recognised note is shown as the reason, otherwise it is wrapped in brackets
                // before "nothing changed".
                Say(SafeDwg.NothingWritten(note) ? "The template was not written: " + note
                                                   : "The template was not written (" + note + ") — nothing changed.",
                    error: true);
                return;
            }

            // The file was written, but a non-empty note is still appended and turns the status
            // dot amber.
            Say(StandardDwt.Written(System.IO.Path.GetFileName(path), written,
                    Drawing.StandardDwtWriter.LastStyles, overwrite)
                + (string.IsNullOrEmpty(note) ? "" : " " + note), error: !string.IsNullOrEmpty(note));
        }

        /// <summary>Opens the import's file dialog once the window is loaded, at application-idle priority,
        /// instead of while the caller is still busy.</summary>
        public void ImportWhenShown()
        {
            // The handler is declared as null first so the lambda can refer to itself when it
            // unsubscribes.
            RoutedEventHandler once = null;
            once = delegate
            {
                // Unsubscribing on the first Loaded keeps a later Loaded event from opening the
                // import dialog a second time.
                Loaded -= once;
                // Queued at ApplicationIdle, so the dialog opens only after layout and the
                // caller's own pending work have finished.
                Dispatcher.BeginInvoke(new Action(ImportDwt), DispatcherPriority.ApplicationIdle);
            };
            Loaded += once;
        }

        /// <summary>Reads an AutoCAD template, shows What Came In, and keeps its parts as the office's
        /// standard: the layers, the CTB when AutoCAD offers it, the text styles mapped onto the suite's
        /// ladder, the dimension styles and scale list when the template has them, and layer states as
        /// looks (a look the office already has is replaced only when asked). The .dwt is read, never
        /// written; the project tier is never touched.</summary>
        void ImportDwt()
        {
            // An import replaces office data that pending edits were measured against, so it waits
            // until nothing is pending.
            if (Pending() > 0) { Say("Save or throw away the changes waiting first (" + Pending() + "): an import replaces the office's standard.", error: true); return; }

            var dlg = new OpenFileDialog
            {
                Title = "Import From the Office .dwt", Filter = "AutoCAD Template (*.dwt)|*.dwt|Drawing (*.dwg)|*.dwg",
                CheckFileExists = true, Multiselect = false
            };
            // The open dialog starts at the library root, through DialogStart.
            DialogStart.At(dlg, DialogStart.LibraryRoot());
            if (dlg.ShowDialog(this) != true) return;

            LandscapeSuite.Core.TemplateRead read;
            // A read failure is noted and reported by file name, and the method returns before the
            // office store is touched.
            try { read = LayerState.ReadTemplate(dlg.FileName); }
            catch (Exception ex)
            {
                Fault.Note("StandardWindow — the template was not read", ex);
                Say(System.IO.Path.GetFileName(dlg.FileName) + " was not read (" + ex.Message + ") — nothing changed.", error: true);
                return;
            }

            List<Data.StandardLayer> old;
            // The office's current layers, or an empty list when they cannot be read. They are
            // handed to TemplateIntake.Parts together with the template's contents.
            try { old = Db.GetLayerStandard(false); } catch { old = new List<Data.StandardLayer>(); }
            // The template's faults are worked out once. They are shown in What Came In and stored
            // with the imported layers.
            var faults = LayerState.TemplateFaults(read);

            // The ask first: What Came In shows what the .dwt holds before anything is kept.
            List<string> officeScales;
            // The office's current scale list is given to the intake as well; a failed read gives
            // an empty list.
            try { officeScales = Db.GetOfficeScales(); } catch { officeScales = new List<string>(); }
            // The intake also gets the chosen office plot style and the names of the office's
            // current looks, so each part can be worded against what the office already holds.
            var intake = TemplateIntake.Parts(read, old, OfficePlotStyle.Chosen(), SheetLooks.LoadOffice().Select(l => l.Name), faults, officeScales);
            // Not Now returns here, before any part is written.
            if (!WhatCameIn(read.Source, intake)) { Say("Not Now — nothing was kept. " + read.Source + " was read, never written.", error: false); return; }
            // chips collects the parts that were kept. The list named kept, despite its name,
            // collects the parts that were read but not kept, each with its reason.
            var chips = new List<string>();    // what came in and was kept
            var kept = new List<string>();     // what was read but not kept
            // The layer table is replaced only when the template brought layers; a template
            // without any leaves the office's layers untouched.
            if (read.Layers.Count > 0)
            {
                try
                {
                    // The number ImportLayerStandard returns is the count shown on the "layers"
                    // chip.
                    int n = Db.ImportLayerStandard(read.Layers, new Data.LayerStandardInfo
                    {
                        Source = read.Source, Insunits = read.Insunits, Measurement = read.Measurement,
                        CurrentLayer = read.CurrentLayer, Faults = faults
                    });
                    chips.Add(n + " layers");
                }
                catch (Exception ex) { Fault.Note("StandardWindow — the layers were not kept", ex); kept.Add("the layers (" + ex.Message + ")"); }
            }
            // Only the first CTB the template names is considered.
            var ctb = read.Ctbs.FirstOrDefault();
            if (!string.IsNullOrEmpty(ctb))
            {
                try
                {
                    // The CTB is chosen only when the plot styles offered on this PC contain it,
                    // compared without case; otherwise it goes to the not-kept list with that
                    // reason.
                    if (OfficePlotStyle.Offered().Contains(ctb, StringComparer.OrdinalIgnoreCase))
                    {
                        OfficePlotStyle.Choose(ctb);
                        chips.Add("the CTB " + ctb);
                    }
                    else kept.Add("the CTB " + ctb + " (not in AutoCAD's Plot Styles on this PC)");
                }
                catch (Exception ex) { kept.Add("the CTB (" + ex.Message + ")"); }
            }
            // The text style names the template uses map onto the suite's own rungs.
            var styleMap = AnnoStandard.MapOfficeNames(read.TextStyles.Select(s => new KeyValuePair<string, double>(s.Name, s.Height)));
            // Only rows of the Text family whose Name is a key of the map get an OfficeName; the
            // whole office list is then saved back in one call.
            if (styleMap.Count > 0)
            {
                try
                {
                    var anno = Db.GetAnnoStandardOffice();
                    foreach (var a in anno)
                        if (a.Family == "Text" && styleMap.TryGetValue(a.Name, out var office)) a.OfficeName = office;
                    // A save that returns false is reported with its message; the chip counts the
                    // mapped names, not the rows changed.
                    if (Db.SaveAnnoStandardOffice(anno, out var e)) chips.Add(styleMap.Count + " text styles on the ladder");
                    else kept.Add("the text styles (" + e + ")");
                }
                catch (Exception ex) { kept.Add("the text styles (" + ex.Message + ")"); }
            }
            // Dimension styles and the scale list arrive only when the template HAS them: a template that
            // brought none keeps the office's as they are.
            var dimStyles = (read.Unread.Contains("dimension styles")) ? null : read.DimStyles;
            var officeScaleNames = (read.Unread.Contains("the scale list")) ? null : read.Scales;
            // A part the template listed as unread arrives as null. Both parts, either of them
            // possibly null, go to KeepOfficeDimsAndScales in one call, and only the non-null ones
            // get a chip.
            if (dimStyles != null || officeScaleNames != null)
            {
                try
                {
                    Db.KeepOfficeDimsAndScales(dimStyles, officeScaleNames);
                    // Singular or plural by count: 1 gives "1 dimension style", 3 gives "3
                    // dimension styles".
                    if (dimStyles != null) chips.Add(dimStyles.Count + (dimStyles.Count == 1 ? " dimension style" : " dimension styles"));
                    if (officeScaleNames != null) chips.Add("the scale list (" + officeScaleNames.Count + (officeScaleNames.Count == 1 ? " scale)" : " scales)"));
                }
                catch (Exception ex) { Fault.Note("StandardWindow — the dimension styles and the scale list were not kept", ex); kept.Add("the dimension styles and the scale list (" + ex.Message + ")"); }
            }
            // The layer states become the office's looks. An office with no stored looks first writes the
            // built-in ones, so they stay beside the new; a look the office already has is replaced only
            // when Take Theirs is chosen.
            if (read.StateHidden.Count > 0)
            {
                try
                {
                    // The office's looks are loaded before anything is written, so the clash test
                    // below compares against what the office had before this import.
                    var existing = SheetLooks.LoadOffice();
                    // When no look has been stored under the "lp_sheetlook_" prefix, the loaded
                    // looks are written out first, so they are kept beside the imported ones
                    // instead of being hidden by them.
                    if (Db.SettingKeysWithPrefix("lp_sheetlook_").Count == 0)
                        foreach (var def in existing) SheetLooks.SaveOffice(def);
                    // The template's layer names and plot flags feed LookFromState. The plot map
                    // ignores case, and when a name repeats the last layer wins.
                    var names = read.Layers.Select(l => l.Name).ToList();
                    var plots = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    foreach (var l in read.Layers) plots[l.Name] = l.Plot;
                    int kept2 = 0, clashes = 0;
                    foreach (var kv in read.StateHidden)
                    {
                        // A layer missing from the plot map counts as plotting, because the group
                        // test is !TryGetValue || p.
                        var look = TemplateIntake.LookFromState(kv.Key, names, kv.Value,
                            n => TemplateIntake.LookGroupOf(n, !plots.TryGetValue(n, out var p) || p));
                        // A state that yields an empty look name is skipped without being counted.
                        if (look.Name.Length == 0) continue;
                        // A name the office already has stays the office's unless Take Theirs is chosen.
                        if (existing.Any(o => string.Equals(o.Name, look.Name, StringComparison.OrdinalIgnoreCase)) && !AskClash(look.Name)) { clashes++; continue; }
                        SheetLooks.SaveOffice(look);
                        kept2++;
                    }
                    // Example: three looks saved and one clash kept gives "3 looks from its layer
                    // states (1 kept as the office had it)". No chip is added when the template's
                    // states produced nothing.
                    if (kept2 + clashes > 0) chips.Add(kept2 + (kept2 == 1 ? " look" : " looks") + " from its layer states" + (clashes > 0 ? " (" + clashes + " kept as the office had " + (clashes == 1 ? "it" : "them") + ")" : ""));
                }
                catch (Exception ex) { Fault.Note("StandardWindow — the layer states were not kept as looks", ex); kept.Add("the looks (" + ex.Message + ")"); }
            }

            // Every cached copy is dropped, so each chapter reads the newly stored office data
            // when it redraws.
            _rowsOffice = _rowsProject = null;
            _wordsOffice = _wordsProject = _wordsOfficeStored = _wordsProjectStored = null;
            _wordsProjectRead = false;
            // The window shows the office tier after an import, since that is what changed.
            _project = false;                  // an import speaks of the office's standard
            BuildAll();
            Say("Kept from " + read.Source + ": " + (chips.Count == 0 ? "nothing" : string.Join(", ", chips))
                + (kept.Count > 0 ? " · not kept: " + string.Join(", ", kept) : "")
                + " · the file was read, never written; no drawing changed.", error: kept.Count > 0);
            // The callback runs even when some parts were not kept, because others may have been.
            if (_changed != null) { try { _changed(); } catch { } }
        }


        /// <summary>Two choices: Keep Ours / Take Theirs. True when Take Theirs was chosen.</summary>
        bool AskClash(string name)
        {
            // The ask is modal and owned by this window, so it stays centred on it and out of the
            // taskbar.
            var w = new Window { Title = "A Look Called " + name, Width = 420, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, ShowInTaskbar = false, Background = B("HnWindow"), Foreground = B("HnInk"),
                FontFamily = FontFamily, FontSize = 12 };
            // The ask shares this window's resources, so the keyed brushes and styles it uses
            // resolve inside it.
            w.Resources.MergedDictionaries.Add(Resources);
            // Starts as false, so closing by the title bar X or by Esc (Keep Ours is the cancel
            // button) answers Keep Ours.
            bool take = false;
            var dp = new DockPanel();
            var bar = new Border { Height = 34, Background = B("HnStatus"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            var keep = Hn.Btn(w, "Keep Ours", () => w.Close()); keep.MinWidth = 80; keep.Margin = new Thickness(0, 0, 6, 0); keep.IsCancel = true;
            var yes = Hn.Primary(w, "Take Theirs", () => { take = true; w.Close(); }); yes.MinWidth = 120;
            btns.Children.Add(keep); btns.Children.Add(yes);
            bar.Child = btns; DockPanel.SetDock(bar, Dock.Bottom); dp.Children.Add(bar);
            dp.Children.Add(new TextBlock { Text = "The office already has a Sheet Look called " + name
                + ". Take Theirs replaces it with the template's layer state of that name; Keep Ours leaves the office's as it is.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 12, 12, 12) });
            w.Content = dp;
            NeverGrow.Hold(w);
            w.ShowDialog();
            return take;
        }

        /// <summary>Accounts for a template before anything is kept: each part that came in, counted, with
        /// its words and up to four of its faults. True when Keep It was chosen.</summary>
        bool WhatCameIn(string source, System.Collections.Generic.List<IntakePart> parts)
        {
            // A modal summary owned by this window. Nothing is kept unless Keep It sets the flag
            // before the window closes.
            var w = new Window
            {
                Title = "What Came In", Width = 580, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ShowInTaskbar = false,
                Background = B("HnWindow"), Foreground = B("HnInk"), FontFamily = FontFamily, FontSize = 12
            };
            w.Resources.MergedDictionaries.Add(Resources);

            // False by default, so Not Now, Esc and the title bar X all mean nothing is kept.
            bool keep = false;
            var dp = new DockPanel();
            var bar = new Border { Height = 34, Background = B("HnStatus"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            var no = Hn.Btn(w, "Not Now", () => w.Close()); no.MinWidth = 80; no.Margin = new Thickness(0, 0, 6, 0); no.IsCancel = true;
            var yes = Hn.Primary(w, "Keep It", () => { keep = true; w.Close(); }); yes.MinWidth = 120;
            btns.Children.Add(no); btns.Children.Add(yes);
            bar.Child = btns; DockPanel.SetDock(bar, Dock.Bottom); dp.Children.Add(bar);

            var stack = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };
            stack.Children.Add(new TextBlock { Text = source, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
            stack.Children.Add(Hn.Hint(w, "Read, never written. Keep It makes it the office's standard; every new project starts from it, and drawings follow through Health."));
            foreach (var p in parts)
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = true };
                var chip = Hn.Chip(w, p.Chip, mono: false);
                // A part with any faults gets an amber chip border.
                if (p.Faults.Count > 0) chip.BorderBrush = B("HnAmber");
                DockPanel.SetDock(chip, Dock.Right);
                row.Children.Add(chip);
                // The count follows the name only when it is above zero: "Layers · 42", but just
                // "Scales" for none.
                row.Children.Add(new TextBlock { Text = p.Name + (p.Count > 0 ? " · " + p.Count : ""), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                stack.Children.Add(row);
                stack.Children.Add(new TextBlock { Text = p.Words, FontSize = 11, Foreground = B("HnInk2"), TextWrapping = TextWrapping.Wrap });
                // At most four faults are listed per part.
                foreach (var f in p.Faults.Take(4))
                    stack.Children.Add(new TextBlock { Text = f, FontSize = 11, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap });
                // Seven faults, for example, show four lines plus "and 3 more, kept as they are".
                if (p.Faults.Count > 4) stack.Children.Add(new TextBlock { Text = "and " + (p.Faults.Count - 4) + " more, kept as they are", FontSize = 11, Foreground = B("HnAmber") });
            }

            // The list scrolls past 520 px, so a template with many parts or faults cannot push
            // the buttons off screen.
            dp.Children.Add(new ScrollViewer { Content = stack, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            w.Content = dp;
            NeverGrow.Hold(w);
            w.ShowDialog();
            return keep;
        }

        /// <summary>
        /// The rows of whichever tier is shown.
        /// </summary>
        internal List<BookLayer> LayerRows() { return LayerRowsFor(_project); }

        /// <summary>
        /// Each tier is read once and cached until a save or an import clears it.
        /// </summary>
        internal List<BookLayer> LayerRowsFor(bool project)
        {
            if (project)
            {
                if (_rowsProject == null) _rowsProject = StandardBook.Read(true);
                return _rowsProject;
            }
            if (_rowsOffice == null) _rowsOffice = StandardBook.Read(false);
            return _rowsOffice;
        }

        /// <summary>This tier's edit prefix: p| project, o| office.</summary>
        string Tier { get { return _project ? "p|" : "o|"; } }

        /// <summary>
        /// A pending edit for this tier wins over the stored look. Otherwise the row's own
        /// accessors give the tier's look.
        /// </summary>
        void LookOf(BookLayer r, out string color, out string linetype, out string weight)
        {
            if (_layerEdits.TryGetValue(Tier + r.Name, out var packed)) { StandardBook.Unpack(packed, out color, out linetype, out weight); return; }
            color = r.ColorFor(_project); linetype = r.LinetypeFor(_project); weight = r.WeightFor(_project);
        }

        /// <summary>
        /// True while this tier has a pending look edit for the row.
        /// </summary>
        bool Edited(BookLayer r) { return _layerEdits.ContainsKey(Tier + r.Name); }

        /// <summary>
        /// On the project tier, compares the office columns (Color, Linetype, Weight) with the look
        /// as it stands now, pending edit included.
        /// </summary>
        bool DiffersNow(BookLayer r)
        {
            if (!_project) return false;              // the office's book is what every project starts from
            LookOf(r, out var c, out var lt, out var w);
            return StandardBook.Differs(r.Color, r.Linetype, r.Weight, c, lt, w);
        }

        /// <summary>True while a change of this row's kinds on this tier waits for Save.</summary>
        bool KindPending(string domain, string kind)
        {
            // The prefix is "tier|domain|kind|", so any pending destination for this kind matches;
            // the layer part of the key does not matter.
            string head = Tier + domain + "|" + kind + "|";
            return _kindEdits.Keys.Any(k => k.StartsWith(head, StringComparison.Ordinal));
        }

        /// <summary>The kinds that disagree with the office's book, either way: the row's own kinds that
        /// differ, and (in <paramref name="officeOnly"/>) kinds the office sends here that the project sends
        /// elsewhere. Both minus kinds whose change already waits for Save.</summary>
        List<BookKind> KindDiffs(BookLayer r, out List<BookKind> officeOnly)
        {
            // officeOnly is always assigned, so callers may read it even on the office tier, where
            // both lists stay empty.
            officeOnly = new List<BookKind>();
            var own = new List<BookKind>();
            if (!_project) return own;                // the office's book is what every project starts from
            // A kind whose move already waits for Save is left out, so it is not shown both as a
            // difference and as a pending change.
            foreach (var k in r.Kinds) if (k.Differs && !KindPending(k.Domain, k.Kind)) own.Add(k);
            foreach (var k in r.OfficeOnly) if (!KindPending(k.Domain, k.Kind)) officeOnly.Add(k);
            return own;
        }

        /// <summary>How many of this row's kinds differ from the office's book on this tier.</summary>
        int KindsDifferNow(BookLayer r) { List<BookKind> extra; return KindDiffs(r, out extra).Count + extra.Count; }

        /// <summary>True when a pending kind edit touches this row.</summary>
        bool KindEditedHere(BookLayer r)
        {
            // Scans only this tier's pending kind moves.
            foreach (var kv in _kindEdits)
            {
                if (!kv.Key.StartsWith(Tier, StringComparison.Ordinal)) continue;
                // A pending move whose destination is this layer counts as touching it.
                if (string.Equals(kv.Value, r.Name, StringComparison.OrdinalIgnoreCase)) return true;   // an arriving kind
                // A key such as "p|Domain|Kind|LS-X" splits into tier, domain, kind and layer, so
                // p[1] and p[2] name the kind that is moving.
                var p = kv.Key.Split('|');
                // A row also counts when the moving kind is one of its own kinds or one the office
                // sends to it, wherever the move is headed.
                if (p.Length > 2 && (r.Kinds.Any(k => k.Domain == p[1] && k.Kind == p[2])
                    || r.OfficeOnly.Any(k => k.Domain == p[1] && k.Kind == p[2]))) return true;          // its own kind, whoever owns it
            }
            return false;
        }

        /// <summary>
        /// Records one pending move of a kind to a layer on the shown tier.
        /// </summary>
        void SendKind(string domain, string kind, string layer)
        {
            string head = Tier + domain + "|" + kind + "|";
            // Any earlier pending destination for the same kind is removed first, so at most one
            // move per kind and tier waits; the ToList allows removing while iterating.
            foreach (var k in _kindEdits.Keys.Where(x => x.StartsWith(head, StringComparison.Ordinal)).ToList()) _kindEdits.Remove(k);
            // The key ends in the trimmed layer and the value is the same trimmed layer. For
            // example, " LS-X " on the project tier gives key "p|Domain|Kind|LS-X" and value
            // "LS-X"; null gives "".
            _kindEdits[head + (layer ?? "").Trim()] = (layer ?? "").Trim();   // "" = its own layer (back on the table's word); stored trimmed
        }

        /// <summary>Takes every difference on the row at once: its kinds go back where the office sends
        /// them, and its look becomes the office's.</summary>
        internal void TakeOfficeRow(BookLayer r)
        {
            // Taking the office's only makes sense on the project tier.
            if (!_project) return;
            // Kind differences first: a row whose look already matches may still have kinds elsewhere.
            var ownKinds = KindDiffs(r, out var offKinds);
            // Each differing kind is sent back to the office's layer for it; a null office layer
            // becomes "", which the kind store reads as no layer of its own.
            foreach (var k in ownKinds.Concat(offKinds).ToList()) SendKind(k.Domain, k.Kind, k.Office ?? "");
            // TakeOfficeLayer calls BuildAll itself, so returning here avoids a second rebuild;
            // otherwise BuildAll shows the kind moves just queued.
            if (DiffersNow(r)) { TakeOfficeLayer(r); return; }   // it rebuilds on its own
            BuildAll();
        }

        // ───────────────────────── Book layers ─────────────────────────

        /// <summary>One chapter's body: the layers in their groups, each with its visible look; a click opens
        /// the row — its pen, ink, linetype and the kinds that ride it. Changes wait (amber) until Save
        /// performs them all at once.</summary>
        void BuildLayers()
        {
            // The shown tier's rows, cached after the first read.
            var rows = LayerRows();
            // An empty table shows only the hint; there are no groups to draw.
            if (rows.Count == 0)
            {
                RightHost.Children.Add(Hn.Hint(this, "No layers yet: the office standard comes in with Import From the Office .dwt… above, and the suite's own layers follow the kind table."));
                return;
            }

            // Groups follow StandardBook.Groups order, and a row whose Group is not in that list
            // is not shown.
            foreach (var g in StandardBook.Groups)
            {
                var grp = rows.Where(r => r.Group == g).ToList();
                if (grp.Count == 0) continue;
                var rs = new StackPanel();
                foreach (var r in grp)
                {
                    rs.Children.Add(LayerRow(r));
                    // The open row's editor is inserted directly under its row; the match ignores
                    // case, like the edit keys.
                    if (string.Equals(_openLayer, r.Name, StringComparison.OrdinalIgnoreCase)) rs.Children.Add(OpenedRow(r));
                }
                // On the project tier, counts rows whose look or kinds differ. Twelve layers with
                // two differing give the group label "12 · 2 differ" and an amber group.
                int moved = _project ? grp.Count(r => DiffersNow(r) || KindsDifferNow(r) > 0) : 0;
                RightHost.Children.Add(Hn.Group(this, g, grp.Count + (moved > 0 ? " · " + moved + " differ" : ""),
                    moved > 0 ? "amber" : null, rs));
            }
        }

        /// <summary>The layer's own line on its own weight and linetype, on the drawing's dark ground:
        /// grey ink draws grey, the rest white.</summary>
        internal static FrameworkElement Swatch(string weight, string linetype, string color, double width)
        {
            // The stroke width comes from the weight through StandardBook.SwatchPx. The line is
            // inset 6 px at both ends and drawn 9 px down, the middle of an 18 px frame.
            double px = StandardBook.SwatchPx(weight);
            var c = new Canvas();
            var line = new Line
            {
                X1 = 6, X2 = width - 6, Y1 = 9, Y2 = 9, StrokeThickness = px,
                Stroke = StandardBook.InkWord(color) == "grey"
                    ? new SolidColorBrush(Color.FromRgb(154, 154, 154)) : Brushes.White,
                SnapsToDevicePixels = true
            };
            // A linetype without a dash pattern leaves StrokeDashArray unset, which draws a solid
            // line.
            DoubleCollection dash = DashOf(linetype, px);
            if (dash != null) line.StrokeDashArray = dash;
            c.Children.Add(line);
            var frame = new Border { Width = width, Height = 18, Background = new SolidColorBrush(Color.FromRgb(31, 31, 31)), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center };
            frame.Child = c;
            return frame;
        }

        /// <summary>
        /// Maps a linetype name to a rough WPF dash pattern for swatches only.
        /// </summary>
        static DoubleCollection DashOf(string linetype, double px)
        {
            // Trimmed and upper-cased, so "hidden " and "HIDDEN" match.
            string lt = (linetype ?? "").Trim().ToUpperInvariant();
            // Empty, CONTINUOUS, BYLAYER and BYBLOCK all draw solid.
            if (lt.Length == 0 || lt == "CONTINUOUS" || lt == "BYLAYER" || lt == "BYBLOCK") return null;
            // WPF measures dash arrays in stroke widths, so each entry is divided by the width.
            // With px 2, u is 0.5 and HIDDEN gives {2, 1}, which is 4 px on and 2 px off, the same
            // length as at 1 px.
            double u = 1.0 / Math.Max(1, px);    // dash arrays count in stroke widths: keep the dashes the same length on screen
            // DASHDOT is tested before DOT because "DASHDOT" also contains "DOT".
            if (lt.Contains("DASHDOT")) return new DoubleCollection { 7 * u, 2 * u, 1 * u, 2 * u };
            if (lt.Contains("CENTER")) return new DoubleCollection { 10 * u, 2 * u, 3 * u, 2 * u };
            if (lt.Contains("PHANTOM") || lt.Contains("BORDER")) return new DoubleCollection { 10 * u, 2 * u, 2 * u, 2 * u, 2 * u, 2 * u };
            if (lt.Contains("DOT")) return new DoubleCollection { 1 * u, 3 * u };
            if (lt.Contains("HIDDEN")) return new DoubleCollection { 4 * u, 2 * u };
            // Any other named linetype, DASHED included, falls through to a plain dash.
            return new DoubleCollection { 6 * u, 3 * u };
        }

        /// <summary>
        /// One layer line: swatch, name and lands, and print words on the right with any office
        /// comparison.
        /// </summary>
        Border LayerRow(BookLayer r)
        {
            // The look includes any pending edit, so the swatch shows what Save would store.
            LookOf(r, out var color, out var lt, out var w);
            bool differs = DiffersNow(r), edited = Edited(r);

            var grid = new Grid { MinHeight = 30 };
            // Column widths: 70 px fits the 60 px swatch with its margins, the star column takes
            // the names, and auto fits the print words.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var sw = Swatch(w, lt, color, 60); sw.Margin = new Thickness(6, 0, 4, 0);
            grid.Children.Add(sw);

            var names = new StackPanel { Margin = new Thickness(4, 3, 4, 3), VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = r.Name, FontFamily = new FontFamily("Consolas"), FontSize = 11.5, Foreground = B("HnInk") });
            // The lands joined with " · ", or a fixed phrase when the row has none.
            names.Children.Add(new TextBlock { Text = r.Lands.Count == 0 ? "nothing of the suite's lands here" : string.Join(" · ", r.Lands), FontSize = 10.5, Foreground = B("HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(names, 1); grid.Children.Add(names);

            var right = new StackPanel { Margin = new Thickness(4, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            // The print words turn amber when the look differs from the office's or has a pending
            // edit.
            right.Children.Add(new TextBlock { Text = StandardBook.PrintWords(w, color, r.Plot), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, Foreground = B(differs || edited ? "HnAmber" : "HnInk2") });
            // The office's print words appear under the row's own only when the project's look
            // differs.
            if (differs) right.Children.Add(new TextBlock { Text = "the office: " + StandardBook.PrintWords(r.Weight, r.Color, r.Plot), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, Foreground = B("HnInk3") });
            // The kind differences, pending moves excluded, are worded for the row: the row's own
            // differing kinds first, then those the office sends here.
            var ownKinds = KindDiffs(r, out var officeOnly);
            bool kindChanged = ownKinds.Count + officeOnly.Count > 0;
            var kindWords = ownKinds.Select(k => StandardBook.KindDiffWords(k, false, ProjectCode()))
                .Concat(officeOnly.Select(k => StandardBook.KindDiffWords(k, true, ProjectCode()))).ToList();
            // Only the first two kind notes are shown on the row; the rest are counted.
            foreach (var kw in kindWords.Take(2))
                right.Children.Add(new TextBlock { Text = kw, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, Foreground = B("HnInk3") });
            // Five notes, for example, show two lines and "and 3 more kinds".
            if (kindWords.Count > 2) right.Children.Add(new TextBlock { Text = "and " + (kindWords.Count - 2) + " more kinds", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, Foreground = B("HnInk3") });
            // Every kind note goes into the tooltip, so the hidden ones can still be read.
            if (kindWords.Count > 0) right.ToolTip = string.Join("\n", kindWords) + "\nRight-click: Take the Office's.";
            Grid.SetColumn(right, 2); grid.Children.Add(right);

            // Worked out when the row is built, so a click toggles against the state the row was
            // drawn with.
            bool open = string.Equals(_openLayer, r.Name, StringComparison.OrdinalIgnoreCase);
            var rowB = new Border { Child = grid, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Background = open ? B("HnSel") : Brushes.Transparent, Cursor = Cursors.Hand };
            // Amber marks a differing or edited look, and the next line adds a differing or
            // pending kind; either alone is enough.
            if (differs || edited) Amber(rowB);
            if (kindChanged || KindEditedHere(r)) Amber(rowB);
            // Clicking an open row closes it; any other click opens this one and closes the rest.
            // BuildChapter is enough because nothing outside the chapter changes.
            rowB.MouseLeftButtonUp += delegate { _openLayer = open ? null : r.Name; BuildChapter(); };

            var ctx = new ContextMenu();
            // Take the Office's is enabled only on the project tier and only when the look or the
            // kinds differ.
            var take = new MenuItem { Header = "Take the Office's", IsEnabled = _project && (differs || kindChanged) };
            take.Click += delegate { TakeOfficeRow(r); };
            ctx.Items.Add(take);
            var toggle = new MenuItem { Header = open ? "Close the Row" : "Open the Row" };
            toggle.Click += delegate { _openLayer = open ? null : r.Name; BuildChapter(); };
            ctx.Items.Add(toggle);
            rowB.ContextMenu = ctx;
            return rowB;
        }

        /// <summary>This project's layer copy takes the office's look for this layer (its kinds keep
        /// whatever they say on their own). It waits for Save like any change.</summary>
        internal void TakeOfficeLayer(BookLayer r)
        {
            // Only the project tier takes the office's look, which is why the key below is fixed
            // to "p|" instead of Tier.
            if (!_project) return;
            // The office's own columns are packed as a pending project edit; SaveLayers later
            // turns an edit equal to the office's into StandardBook.TakeOffice.
            _layerEdits["p|" + r.Name] = StandardBook.Pack(r.Color, r.Linetype, r.Weight);
            BuildAll();
        }

        /// <summary>
        /// Records a look change for the row on the shown tier.
        /// </summary>
        void SetLook(BookLayer r, string color, string linetype, string weight)
        {
            // The look this tier stores for the row, with no pending edit applied.
            string cc = r.ColorFor(_project), ll = r.LinetypeFor(_project), ww = r.WeightFor(_project);
            string packed = StandardBook.Pack(color, linetype, weight);
            // Setting the look back to what is stored drops the edit instead of keeping a change
            // that would write nothing; the test compares packed strings.
            if (packed == StandardBook.Pack(cc, ll, ww)) _layerEdits.Remove(Tier + r.Name);
            else _layerEdits[Tier + r.Name] = packed;
            BuildAll();
        }

        /// <summary>
        /// The open row's editor: pen ladder, ink and linetype, a code line, the kinds on the
        /// layer, and the Send Another Kind menu.
        /// </summary>
        FrameworkElement OpenedRow(BookLayer r)
        {
            LookOf(r, out var c, out var lt, out var w);
            // A 76 px left margin lines the editor up past the swatch column of the row above.
            var inner = new StackPanel { Margin = new Thickness(76, 6, 8, 10) };

            var pens = new WrapPanel();
            pens.Children.Add(new TextBlock { Text = "Pen", Width = 70, FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            // The current pen comes from the edited weight and the office's pen from the office
            // column, so the two can be marked apart on the ladder.
            double now = PenMath.PenOf(w), office = PenMath.PenOf(r.Weight);
            foreach (double pen in PenMath.Ladder)
            {
                double p = pen;
                // Pens are compared within 1e-6, so the ladder value and a weight parsed back from
                // text still match.
                bool here = Math.Abs(p - now) < 1e-6;
                // The office's pen is marked with ◆, and a click changes only the weight, keeping
                // the edited colour and linetype.
                var b = Hn.BtnSmall(this, StandardBook.Num(p) + (Math.Abs(p - office) < 1e-6 ? " ◆" : ""), () => SetLook(r, c, lt, PenMath.Mm(p)));
                b.Margin = new Thickness(0, 0, 4, 4);
                b.ToolTip = PenMath.Name(p) + (Math.Abs(p - office) < 1e-6 ? " · the office's pen" : "");
                if (here) { b.Background = B("HnSel"); b.BorderBrush = B("HnSelEdge"); }
                pens.Children.Add(b);
            }
            inner.Children.Add(pens);

            var inkRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 2, 0, 4) };
            var inkLabel = new TextBlock { Text = "Ink", Width = 70, FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(inkLabel, Dock.Left); inkRow.Children.Add(inkLabel);
            // The ink segment starts on Grey when the current colour's ink word is "grey".
            bool grey = StandardBook.InkWord(c) == "grey";
            // Grey sets colour "8". Black keeps the office's colour when the office's ink word is
            // black and the colour is set; otherwise it falls back to "7".
            var seg = Hn.Seg(this, new[] { "Black", "Grey" }, grey ? 1 : 0,
                i => SetLook(r, i == 1 ? "8" : (StandardBook.InkWord(r.Color) == "black" && r.Color.Length > 0 ? r.Color : "7"), lt, w));
            seg.Width = 140; DockPanel.SetDock(seg, Dock.Left); inkRow.Children.Add(seg);

            // The box is editable, so a linetype outside the list can be typed; its Text starts at
            // the current linetype.
            var ltBox = new ComboBox
            {
                Width = 140, Height = 22, FontSize = 11, Margin = new Thickness(12, 0, 0, 0),
                IsEditable = true, ItemsSource = Linetypes, Text = lt
            };
            ltBox.ToolTip = "The linetype it prints with";
            // A typed value is committed when focus leaves the box.
            ltBox.LostFocus += delegate
            {
                string v = (ltBox.Text ?? "").Trim();
                // An empty value or the same linetype in another case is ignored, so focus moving
                // away alone causes no edit.
                if (v.Length > 0 && !string.Equals(v, lt, StringComparison.OrdinalIgnoreCase)) SetLook(r, c, v, w);
            };
            // A pick from the list is committed at once, with the same case-insensitive no-change
            // test.
            ltBox.SelectionChanged += delegate
            {
                string v = ltBox.SelectedItem as string;
                if (v != null && !string.Equals(v, lt, StringComparison.OrdinalIgnoreCase)) SetLook(r, c, v, w);
            };
            DockPanel.SetDock(ltBox, Dock.Left); inkRow.Children.Add(ltBox);
            inner.Children.Add(inkRow);

            // The code line adds whether the layer is in the office standard or is the suite's
            // own, plus its description when it has one.
            inner.Children.Add(new TextBlock
            {
                Text = StandardBook.Codes(c, lt, w) + (r.InStandard ? " · in the office standard" : " · the suite's own layer")
                    + (string.IsNullOrWhiteSpace(r.Description) ? "" : " · " + r.Description),
                FontSize = 10, Foreground = B("HnInk3"), Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap
            });

            var kindsWrap = new WrapPanel();
            foreach (var k in r.Kinds)
            {
                // A kind whose move already waits keeps its chip here, labelled as moving on Save.
                bool letGo = KindPending(k.Domain, k.Kind);
                // A kind counts as differing only on the project tier and only while no move for
                // it waits.
                bool differs = _project && k.Differs && !letGo;   // the project's answer for this kind differs from the office's
                var kind = Hn.Chip(this, k.Label + (letGo ? " (moves on Save)" : ""), false);
                kind.Margin = new Thickness(0, 0, 4, 4);
                if (differs || letGo) kind.BorderBrush = B("HnAmber");
                if (differs) kind.ToolTip = StandardBook.KindDiffWords(k, false, ProjectCode()) + " · right-click the row: Take the Office's";
                kindsWrap.Children.Add(kind);
            }
            // Kinds the office sends here but the project sends elsewhere are shown only on the
            // project tier.
            foreach (var k in _project ? r.OfficeOnly : new List<BookKind>())
            {
                // Skipped while a move for the kind waits, since that move is shown by its own
                // chip.
                if (KindPending(k.Domain, k.Kind)) continue;     // its waiting move shows as its own chip
                var kind = Hn.Chip(this, k.Label + " (the office's)", false);
                kind.Margin = new Thickness(0, 0, 4, 4);
                kind.BorderBrush = B("HnAmber");
                kind.ToolTip = StandardBook.KindDiffWords(k, true, ProjectCode()) + " · right-click the row: Take the Office's";
                kindsWrap.Children.Add(kind);
            }
            // The kinds arriving at this layer: pending moves on this tier whose destination is
            // this row's name, compared without case.
            foreach (var kv in _kindEdits.Where(e => e.Key.StartsWith(Tier, StringComparison.Ordinal) &&
                string.Equals(e.Value, r.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Keys have the form "tier|domain|kind|layer", so p[1] and p[2] give the domain
                // and kind for the chip.
                var p = kv.Key.Split('|');
                var kind = Hn.Chip(this, p[1] + " · " + p[2] + " (waits for Save)", false);
                kind.BorderBrush = B("HnAmber");
                kind.Margin = new Thickness(0, 0, 4, 4);
                kindsWrap.Children.Add(kind);
            }
            // The button has no action of its own; its Click handler below opens the menu.
            var send = Hn.BtnSmall(this, "＋ Send Another Kind Here…", null);
            send.Margin = new Thickness(0, 0, 4, 4);
            var menu = new ContextMenu();
            // The item domains plus "Sheet", each becoming a submenu of its kinds.
            foreach (string d in LayerKinds.ItemDomains.Concat(new[] { "Sheet" }))
            {
                var sub = new MenuItem { Header = d };
                foreach (string k in LayerKinds.KindsOf(d))
                {
                    var vary = ToolLayers.Find(d, k);
                    // Kinds marked Prefix in ToolLayers are reserved to one layer and cannot be
                    // sent.
                    if (vary != null && vary.Prefix) continue;   // reserved to one layer
                    // Kinds already on this layer are left out.
                    if (r.Kinds.Any(x => x.Domain == d && x.Kind == k)) continue;   // already its own
                    // Local copies for the click handler, kept separate from the loop variables.
                    var dd = d; var kk = k;
                    var mi = new MenuItem { Header = k + "  —  " + LayerKinds.KindWords(d, k) };
                    // A menu pick queues the move and redraws, so the arriving chip and the Save
                    // count show it at once.
                    mi.Click += delegate { SendKind(dd, kk, r.Name); BuildAll(); };
                    sub.Items.Add(mi);
                }
                // A domain with nothing left to send adds no empty submenu.
                if (sub.Items.Count > 0) menu.Items.Add(sub);
            }
            send.ContextMenu = menu;
            // The menu is opened on a left click and placed at the button.
            send.Click += delegate { menu.PlacementTarget = send; menu.IsOpen = true; };
            send.ToolTip = "Another kind of thing lands on this layer from now on (a kind table row; a category's own layer still wins). Nothing already drawn moves.";
            kindsWrap.Children.Add(send);
            inner.Children.Add(kindsWrap);

            return new Border { Child = inner, Background = B("HnSunken"), BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        /// <summary>The waiting layer edits (looks and kinds) go to their tier's stores: a project look that
        /// matches the office's again is dropped back to it, the office's looks rewrite the office's table
        /// with its provenance kept, and kind moves go to the project's settings or the office's kind table.
        /// Then the rows are read again.</summary>
        void SaveLayers(List<string> failed)
        {
            // Nothing pending means no store is touched and the row caches are kept.
            if (_layerEdits.Count + _kindEdits.Count == 0) return;
            // The office rows by name, ignoring case, to decide whether a project look has become
            // the office's again.
            var office = LayerRowsFor(false).ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);
            // ToList takes a snapshot, so successful edits can be removed from the dictionary
            // inside the loop.
            foreach (var kv in _layerEdits.Where(e => e.Key.StartsWith("p|", StringComparison.Ordinal)).ToList())
            {
                string name = kv.Key.Substring(2);
                try
                {
                    // A project closed since the edit makes each project edit fail and stay
                    // pending.
                    if (!HasProject()) throw new InvalidOperationException("the project is no longer open");
                    StandardBook.Unpack(kv.Value, out var c, out var lt, out var w);
                    // A project look equal to the office's again is dropped back to the office
                    // (TakeOffice) instead of being stored as a copy.
                    if (office.TryGetValue(name, out var base0) && !StandardBook.Differs(base0.Color, base0.Linetype, base0.Weight, c, lt, w))
                        StandardBook.TakeOffice(name);
                    else StandardBook.SetProjectLook(name, c, lt, w);
                    // An edit is removed only once its write succeeded; a failed one stays pending
                    // and still counts in the Save label.
                    _layerEdits.Remove(kv.Key);
                }
                catch (Exception ex) { failed.Add(name + " (" + ex.Message + ")"); }
            }
            // Office edits are written together, as one rewrite of the office table.
            var offerEdits = _layerEdits.Where(e => e.Key.StartsWith("o|", StringComparison.Ordinal)).ToList();
            if (offerEdits.Count > 0)
            {
                try
                {
                    // The office's table is read and the whole table written back; its provenance header
                    // travels exactly as before.
                    var all = Db.GetLayerStandard(false);
                    // Without stored provenance, a default Source is used so the rewritten table
                    // still has one.
                    var info = Db.GetLayerStandardInfo(false) ?? new Data.LayerStandardInfo { Source = "The Standard (the suite)" };
                    foreach (var kv in offerEdits)
                    {
                        string name = kv.Key.Substring(2);
                        StandardBook.Unpack(kv.Value, out var c, out var lt, out var w);
                        var row = all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                        // A name not in the table is appended with Sort equal to the current
                        // count, which places it last.
                        if (row == null) { row = new Data.StandardLayer { Name = name, Sort = all.Count }; all.Add(row); }
                        row.Color = c; row.Linetype = lt; row.Lineweight = w;
                    }
                    // The provenance fields are copied across one by one, so the rewrite keeps the
                    // same source, units, measurement, current layer and faults.
                    Db.ImportLayerStandard(all, new Data.LayerStandardInfo { Source = info.Source, Insunits = info.Insunits, Measurement = info.Measurement, CurrentLayer = info.CurrentLayer, Faults = info.Faults });
                    // Removed only after the whole table was written; one failure keeps every
                    // office edit pending.
                    foreach (var kv in offerEdits) _layerEdits.Remove(kv.Key);
                }
                catch (Exception ex) { failed.Add("the office's layers (" + ex.Message + ")"); }
            }
            // Each kind move is written on its own, so one failure leaves the others free to
            // succeed.
            foreach (var kv in _kindEdits.ToList())
            {
                var p = kv.Key.Split('|');
                try
                {
                    // p[0] is the tier letter. A project move goes to the setting named by
                    // LayerKinds.JobKey with "Plan"; an office move goes to the office kind table
                    // for "Plan".
                    if (p[0] == "p")
                    {
                        // The project's copy: only its own key.
                        if (!HasProject()) throw new InvalidOperationException("the project is no longer open");
                        Db.SetSetting(LayerKinds.JobKey(p[1], p[2], "Plan"), kv.Value);
                    }
                    else Db.SetLayerKindOffice(p[1], p[2], "Plan", kv.Value);
                    // Removed only after its write; the value stored is the destination layer, or
                    // "" for none of its own.
                    _kindEdits.Remove(kv.Key);
                }
                catch (Exception ex) { failed.Add(p[1] + " · " + p[2] + " (" + ex.Message + ")"); }
            }

            // Open drawings and the tools keep their own copies of the words until told; tell them.
            try { Db.LibraryChanged(); } catch { }
            // Both notifications are attempted even when some edits failed, since others may have
            // been written.
            try { LandscapeSuite.Core.ToolLayers.Forget(); } catch { }   // the next act here reads the new words too

            // The rows are read again on next use, even after a partial failure.
            _rowsOffice = _rowsProject = null;
        }

        // ───────────────────────── Sheets ─────────────────────────

        /// <summary>This tier's looks as they stand, waiting edits included, the way sheets will take them.</summary>
        List<SheetLook> LooksFor(bool project)
        {
            // The tier's stored looks. A pending edit replaces the stored look of the same name,
            // and looks keep the stored order.
            List<SheetLook> def = project ? SheetLooks.Load(out _) : SheetLooks.LoadOffice();
            string tier = project ? "p|" : "o|";
            var arr = new List<SheetLook>();
            // An edit whose name is not among the stored looks is not added to the list.
            foreach (var d in def) arr.Add(_lookEdits.TryGetValue(tier + d.Name, out var edit) ? edit : d);
            return arr;
        }

        /// <summary>
        /// The looks of whichever tier is shown.
        /// </summary>
        internal List<SheetLook> Looks() { return LooksFor(_project); }

        internal int LooksDiffer()
        {
            // With no project there is nothing to compare, so none differ.
            if (!HasProject()) return 0;
            try
            {
                var office = LooksFor(false);
                // Both sides include pending edits, so the count shows what the project would hold
                // after Save. Any failure counts as none.
                return LooksFor(true).Count(l => SheetLooks.Differs(l, office));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Builds the Sheet Looks chapter: the look thumbnails, the picked look large with its
        /// group control, and the ten group rows.
        /// </summary>
        void BuildLooks()
        {
            var arr = Looks();
            // With no looks there is nothing to pick, so only the hint shows.
            if (arr.Count == 0) { RightHost.Children.Add(Hn.Hint(this, "No looks yet.")); return; }
            // A pick that no longer names a look falls back to the first look, and the name is
            // stored so later clicks agree.
            var pick = arr.FirstOrDefault(l => string.Equals(l.Name, _lookPick, StringComparison.OrdinalIgnoreCase)) ?? arr[0];
            _lookPick = pick.Name;
            // The office's looks are loaded only on the project tier, for comparison.
            var office = _project ? LooksFor(false) : null;
            // The office's look of the same name, or null when the office has none, in which case
            // nothing is shown as differing.
            var on = office == null ? null : office.FirstOrDefault(x => string.Equals(x.Name, pick.Name, StringComparison.OrdinalIgnoreCase));

            // The looks a sheet can take, small; the picked one follows, bigger.
            var strip = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var look in arr)
            {
                var look0 = look; bool here = look.Name == pick.Name;
                var col = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
                // Thumbnails are drawn 150 by 90 with no ring and no group clicks.
                var all = Sample(look, 150, 90, null, null);
                // The picked thumbnail gets a 2 px selection border, the rest a plain 1 px one.
                var thumb = new Border { Child = all, BorderThickness = new Thickness(here ? 2 : 1), BorderBrush = B(here ? "HnSelEdge" : "HnEdge"), Cursor = Cursors.Hand };
                // A project look that differs from the office's gets an amber border, even when it
                // is the picked one.
                if (_project && SheetLooks.Differs(look, office)) thumb.BorderBrush = B("HnAmber");
                // Picking another look clears the group pick, since it belonged to the previous
                // look.
                thumb.MouseLeftButtonUp += delegate { _lookPick = look0.Name; _groupPick = null; BuildChapter(); };
                col.Children.Add(thumb);
                // Sheet counts are read only on the project tier; the office tier shows the name
                // alone.
                int used = _project ? SheetLooks.UsedOn(look.Name) : 0;
                col.Children.Add(new TextBlock { Text = look.Name + (_project ? " · " + used + (used == 1 ? " sheet" : " sheets") : ""), FontSize = 11, Foreground = B(here ? "HnInk" : "HnInk2") });
                strip.Children.Add(col);
            }
            RightHost.Children.Add(strip);

            // The big sample is 560 by 300, the base size, so it draws at scale 1. Clicking the
            // ringed group steps its state; clicking another group only rings it.
            var big = Sample(pick, 560, 300, _groupPick, g => { if (_groupPick == g) StepGroup(pick, g); else { _groupPick = g; BuildChapter(); } });
            var bigHost = new StackPanel();
            bigHost.Children.Add(new Border { Child = big, BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left });
            // The Shown/Grey/Hidden control appears only while a group is picked.
            if (_groupPick != null)
            {
                var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 6, 0, 0) };
                var lab = new TextBlock { Text = _groupPick, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Foreground = B("HnInk") };
                DockPanel.SetDock(lab, Dock.Left); row.Children.Add(lab);
                string grp = _groupPick;
                // Segment index 0, 1 and 2 stand for 'S', 'G' and 'H'. A state outside these gives
                // IndexOf -1, so no segment starts selected.
                char[] states = { 'S', 'G', 'H' };
                var seg = Hn.Seg(this, new[] { "Shown", "Grey", "Hidden" }, Array.IndexOf(states, pick.StateOf(grp)), i => SetGroup(pick, grp, states[i]));
                seg.Width = 240;
                DockPanel.SetDock(seg, Dock.Left); row.Children.Add(seg);
                bigHost.Children.Add(row);
            }
            bigHost.Children.Add(Hn.Hint(this, "Ink: " + pick.PlotStyle + (pick.Transparency ? " · Plot Transparency on (grey prints at 50 %)" : "")
                + ". The book defines looks only: a sheet takes its look on its layout tab's right-click, Sheet Look ▸, or its row in Sheets (one Ctrl+Z)."));
            RightHost.Children.Add(Hn.Group(this, pick.Name, "drawn on the suite's sample sheet · A1 · 1:200 · Plan", null, bigHost));

            // The ten groups — a click steps shown → grey → hidden.
            var states10 = new StackPanel();
            // One row per group, in SheetLooks.Groups order.
            foreach (string g in SheetLooks.Groups)
            {
                string grp = g; char s = pick.StateOf(grp);
                // A group differs only when the office has a look of this name and holds another
                // state for the group.
                bool differs = on != null && on.StateOf(grp) != s;
                // A pending edit changes this group when the stored look of this tier holds
                // another state; the && skips the read when no edit waits.
                bool mineOnly = _lookEdits.ContainsKey(Tier + pick.Name)
                    && LooksStored(_project, pick.Name).StateOf(grp) != s;   // a waiting edit on top
                var rowB = new DockPanel { Height = 24, LastChildFill = true };
                var word = new TextBlock
                {
                    Text = SheetLooks.Dot(s) + " " + SheetLooks.Word(s) + (differs ? "   (the office: " + SheetLooks.Word(on.StateOf(grp)) + ")" : ""),
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 11,
                    Foreground = B(differs || mineOnly ? "HnAmber" : "HnInk2")
                };
                DockPanel.SetDock(word, Dock.Right); rowB.Children.Add(word);
                rowB.Children.Add(new TextBlock { Text = g, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5, Foreground = B("HnInk") });
                var rb = new Border { Child = rowB, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Cursor = Cursors.Hand,
                    Background = g == _groupPick ? B("HnSel") : Brushes.Transparent };
                if (differs || mineOnly) Amber(rb);
                // A row click both picks the group and steps its state.
                rb.MouseLeftButtonUp += delegate { _groupPick = grp; StepGroup(pick, grp); };
                states10.Children.Add(rb);
            }
            RightHost.Children.Add(Hn.Group(this, "The Ten Groups", "a click steps Shown · Grey · Hidden", null, states10));
        }

        /// <summary>
        /// The stored look of this name on the tier, without pending edits. A name not stored gives
        /// an empty look with that name.
        /// </summary>
        SheetLook LooksStored(bool project, string name)
        {
            List<SheetLook> def = project ? SheetLooks.Load(out _) : SheetLooks.LoadOffice();
            return def.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)) ?? new SheetLook { Name = name };
        }

        /// <summary>
        /// Moves the group to the state SheetLooks.Next gives after its current one.
        /// </summary>
        void StepGroup(SheetLook look, string group) { SetGroup(look, group, SheetLooks.Next(look.StateOf(group))); }

        /// <summary>
        /// Records a group state change on a copy of the look, as a pending edit.
        /// </summary>
        void SetGroup(SheetLook look, string group, char state)
        {
            // The change goes onto a copy, so the look the view was built from is not altered.
            var after = look.Copy();
            after.States[group] = state;
            // When the packed result equals the stored look, the edit is dropped; stepping a group
            // back to its stored state clears the pending change.
            if (string.Equals(LooksStored(_project, look.Name).Pack(), after.Pack(), StringComparison.Ordinal)) _lookEdits.Remove(Tier + look.Name);
            else _lookEdits[Tier + look.Name] = after;
            BuildAll();
        }

        /// <summary>The look as a sheet takes it: the sample sheet's frame and title block, then each of the
        /// ten groups shown, grey (35 %) or hidden (8 %). <paramref name="ringed"/> names the one group with
        /// a blue ring; <paramref name="onGroup"/> fires with the clicked group (null = no clicks).</summary>
        internal UIElement Sample(SheetLook look, double w, double h, string ringed, Action<string> onGroup)
        {
            // Clipped so drawings scaled onto small sizes cannot spill outside the sample.
            var canvas = new Canvas { Width = w, Height = h, Background = Brushes.White, ClipToBounds = true };
            // Scale factors from the 560 by 300 base. For 150 by 90, sx is about 0.268 and sy is
            // 0.3, so the frame becomes about 146.8 by 86.4 at (1.6, 1.8).
            double sx = w / 560.0, sy = h / 300.0;        // the sample is laid out on 560×300
            canvas.Children.Add(Place(new Rectangle { Width = 548 * sx, Height = 288 * sy, Stroke = Brushes.Black, StrokeThickness = 1 }, 6 * sx, 6 * sy));   // the sheet's frame
            canvas.Children.Add(Place(new Rectangle { Width = 70 * sx, Height = 288 * sy, Stroke = Brushes.Black, StrokeThickness = 1 }, 484 * sx, 6 * sy));     // the title block

            foreach (string g in SheetLooks.Groups)
            {
                string grp = g;
                UIElement d = GroupDrawing(g, sx, sy);
                char st = look.StateOf(g);
                // Grey groups draw at 35 % opacity and hidden ones at 8 %, so hidden parts stay
                // faintly visible for picking.
                if (st == 'G') d.Opacity = 0.35;
                else if (st == 'H') d.Opacity = 0.08;
                canvas.Children.Add(d);
                // Hit areas are added only when clicks are wanted, so thumbnails stay plain.
                if (onGroup != null)
                {
                    Rect b = GroupBox(g, sx, sy);
                    // A transparent fill keeps the whole box clickable. Only the ringed group gets
                    // the blue outline, and the tooltip names the group and its state.
                    var hit = new Rectangle { Width = b.Width, Height = b.Height, Fill = Brushes.Transparent, Cursor = Cursors.Hand,
                        Stroke = grp == ringed ? new SolidColorBrush(Color.FromRgb(45, 127, 249)) : null, StrokeThickness = 2, RadiusX = 4, RadiusY = 4,
                        ToolTip = grp + " · " + SheetLooks.Word(st) };
                    // The click is marked handled, so it does not bubble up to the elements around
                    // the sample.
                    hit.MouseLeftButtonUp += (s, e) => { e.Handled = true; onGroup(grp); };
                    canvas.Children.Add(Place(hit, b.X, b.Y));
                }
            }
            return canvas;
        }

        /// <summary>
        /// Positions an element on a canvas and returns it, so it can be added in one expression.
        /// </summary>
        static UIElement Place(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e; }

        /// <summary>Where each group sits on the sample sheet, in base sample units (560×300), scaled onto
        /// the thumbnail and the big preview alike.</summary>
        static Rect GroupBox(string g, double sx, double sy)
        {
            // Base boxes on the 560 by 300 layout; the title block starts at x 484, so every box
            // stays left of it.
            Rect r;
            switch (g)
            {
                case "Theirs (LS-B-*)": r = new Rect(20, 20, 180, 110); break;
                case "Softscape": r = new Rect(220, 20, 150, 110); break;
                case "Softscape Tags": r = new Rect(375, 20, 100, 60); break;
                case "Hardscape": r = new Rect(20, 140, 220, 80); break;
                case "Hardscape Tags": r = new Rect(20, 225, 120, 40); break;
                case "Lighting": r = new Rect(250, 140, 110, 80); break;
                case "Lighting Tags and Cones": r = new Rect(250, 225, 110, 40); break;
                case "Furniture": r = new Rect(370, 140, 105, 80); break;
                case "Furniture Tags": r = new Rect(375, 85, 100, 45); break;
                // Tables and any name not listed share the default box.
                default: r = new Rect(370, 225, 105, 60); break;
            }
            // The box is scaled on each axis. Softscape on a 150 by 90 thumbnail becomes about
            // (58.9, 6, 40.2, 33).
            return new Rect(r.X * sx, r.Y * sy, r.Width * sx, r.Height * sy);
        }

        /// <summary>One group's drawing inside its box: a base plan, circles for plants, a paved area,
        /// dots for lights, benches, a table, a light cone with its tag, and a tag with its leader for
        /// the rest.</summary>
        static UIElement GroupDrawing(string g, double sx, double sy)
        {
            // Each group gets its own canvas, so the group's opacity can be set on one element.
            var c = new Canvas();
            var b = GroupBox(g, sx, sy);
            Brush ink = Brushes.Black;
            // Detail sizes use the smaller scale factor, so circles and marks keep their shape
            // when the two axes scale differently.
            double part = Math.Min(sx, sy);      // detail scale
            switch (g)
            {
                case "Theirs (LS-B-*)":
                    c.Children.Add(Place(new Rectangle { Width = b.Width * 0.8, Height = b.Height * 0.7, Stroke = ink, StrokeThickness = 0.6 }, b.X + b.Width * 0.1, b.Y + b.Height * 0.15));
                    c.Children.Add(new Line { X1 = b.X + b.Width * 0.1, Y1 = b.Y + b.Height * 0.5, X2 = b.X + b.Width * 0.9, Y2 = b.Y + b.Height * 0.5, Stroke = ink, StrokeThickness = 0.5 });
                    break;
                case "Softscape":
                    // Five plant circles laid out three to a row: i % 3 picks the column and i / 3
                    // the row.
                    for (int i = 0; i < 5; i++)
                    {
                        double d = 34 * part;
                        c.Children.Add(Place(new Ellipse { Width = d, Height = d, Stroke = ink, StrokeThickness = 1.2 }, b.X + (i % 3) * b.Width / 3 + 4, b.Y + (i / 3) * b.Height / 2 + 8));
                    }
                    break;
                case "Hardscape":
                    c.Children.Add(Place(new Rectangle { Width = b.Width, Height = b.Height * 0.8, Stroke = ink, StrokeThickness = 1.4 }, b.X, b.Y));
                    for (double x = b.X + 6 * part; x < b.X + b.Width; x += 10 * part) c.Children.Add(new Line { X1 = x, Y1 = b.Y, X2 = x, Y2 = b.Y + b.Height * 0.8, Stroke = ink, StrokeThickness = 0.4 });
                    break;
                case "Lighting":
                    for (int i = 0; i < 4; i++) c.Children.Add(Place(new Ellipse { Width = 8 * part, Height = 8 * part, Fill = ink }, b.X + 10 * part + i * b.Width / 4, b.Y + b.Height / 2));
                    break;
                case "Furniture":
                    for (int i = 0; i < 3; i++) c.Children.Add(Place(new Rectangle { Width = 26 * part, Height = 9 * part, Stroke = ink, StrokeThickness = 1 }, b.X + 6 * part + i * b.Width / 3, b.Y + b.Height / 2));
                    break;
                case "Tables":
                    c.Children.Add(Place(new Rectangle { Width = b.Width, Height = b.Height, Stroke = ink, StrokeThickness = 1 }, b.X, b.Y));
                    for (int i = 1; i < 4; i++) c.Children.Add(new Line { X1 = b.X, X2 = b.X + b.Width, Y1 = b.Y + i * b.Height / 4, Y2 = b.Y + i * b.Height / 4, Stroke = ink, StrokeThickness = 0.5 });
                    break;
                case "Lighting Tags and Cones":
                    // A triangle from a point at the top left down to the bottom edge stands for
                    // the light cone, with its tag beside it.
                    c.Children.Add(new Polygon { Points = new PointCollection { new Point(b.X + 10 * part, b.Y), new Point(b.X + 40 * part, b.Y + b.Height), new Point(b.X - 10 * part + 10 * part, b.Y + b.Height) }, Stroke = ink, StrokeThickness = 0.5 });
                    c.Children.Add(Place(new TextBlock { Text = "LT-01", FontSize = Math.Max(5, 11 * part), Foreground = ink }, b.X + 50 * part, b.Y + b.Height / 3));
                    break;
                // Softscape Tags, Hardscape Tags, Furniture Tags and any other name draw a tag: a
                // bubble, a code and a leader.
                default:   // the tags: a bubble, its code and its leader
                    c.Children.Add(Place(new Ellipse { Width = 26 * part, Height = 14 * part, Stroke = ink, StrokeThickness = 0.8 }, b.X + 4 * part, b.Y + 4 * part));
                    // The tag code follows the group's prefix: "Soft" gives TR-01, "Hard" gives
                    // PV-01, anything else FN-01. Font sizes never drop below 5.
                    c.Children.Add(Place(new TextBlock { Text = g.StartsWith("Soft", StringComparison.Ordinal) ? "TR-01" : g.StartsWith("Hard", StringComparison.Ordinal) ? "PV-01" : "FN-01", FontSize = Math.Max(5, 10 * part), Foreground = ink }, b.X + 34 * part, b.Y + 4 * part));
                    c.Children.Add(new Line { X1 = b.X + 16 * part, Y1 = b.Y + 18 * part, X2 = b.X + 30 * part, Y2 = b.Y + b.Height - 2, Stroke = ink, StrokeThickness = 0.5 });
                    break;
            }
            return c;
        }

        /// <summary>This tier's look edits go to their store. The whole project book is written first when
        /// the project's Load flags it; the whole office book is written first when the office has no
        /// stored looks of its own yet. Then each edited look is saved on its own.</summary>
        void SaveLooks(List<string> failed)
        {
            // The project's looks are touched only when a project edit waits and a project is
            // still open.
            if (_lookEdits.Keys.Any(k => k.StartsWith("p|", StringComparison.Ordinal)) && HasProject())
            {
                bool whole;
                // Load reports through its out flag whether the whole project book must be
                // written; when it must, every project look, edits included, is saved before the
                // single edits below.
                SheetLooks.Load(out whole);
                if (whole)
                    try { foreach (SheetLook look in LooksFor(true)) SheetLooks.Save(look); }
                    catch (Exception ex) { failed.Add("the project's looks (" + ex.Message + ")"); }
            }
            if (_lookEdits.Keys.Any(k => k.StartsWith("o|", StringComparison.Ordinal)))
            {
                bool none;
                // Seeding happens only when no office look is stored under the prefix; a failed
                // check counts as not empty, so nothing is seeded.
                try { none = Db.SettingKeysWithPrefix("lp_sheetlook_").Count == 0; }
                catch { none = false; }
                // The office's looks with edits applied are all saved, so the built-in ones are
                // kept beside the edited one.
                if (none) try { foreach (SheetLook def in LooksFor(false)) SheetLooks.SaveOffice(def); }
                          catch (Exception ex) { failed.Add("the office's looks (" + ex.Message + ")"); }
            }
            // Each pending look is then saved on its own and removed on success; a failure is
            // reported by look name and stays pending.
            foreach (var kv in _lookEdits.ToList())
                try
                {
                    if (kv.Key.StartsWith("p|", StringComparison.Ordinal)) { if (!HasProject()) throw new InvalidOperationException("the project is no longer open"); SheetLooks.Save(kv.Value); }
                    else SheetLooks.SaveOffice(kv.Value);
                    _lookEdits.Remove(kv.Key);
                }
                catch (Exception ex) { failed.Add("Look " + kv.Value.Name + " (" + ex.Message + ")"); }
        }

        // ───────────────────────── Pens and Ink ─────────────────────────

        /// <summary>The code's own limit for a sheet type.</summary>
        double FallbackOf(LandscapeSuite.Core.Laying.SheetType t, string limit)
        {
            // Any limit name other than "text" or "grey" reads the merge value.
            var hard = LandscapeSuite.Core.Laying.PaperLimits.Default(t);
            return limit == "text" ? hard.TextMm : limit == "grey" ? hard.GreyMm : hard.MergeMm;
        }

        /// <summary>This tier's limit: a waiting edit, else the office's or the project's stored value, each
        /// falling back to the code's own.</summary>
        internal double LimitNow(LandscapeSuite.Core.Laying.SheetType t, string limit)
        {
            // A pending edit for this tier, type and limit wins over the stored value.
            if (_limitPending.TryGetValue(LKey(_project, t, limit), out var v)) return v;
            double fb = FallbackOf(t, limit);
            // The office tier reads the office's value and the project tier the project's, each
            // falling back to the built-in default.
            return !_project ? LandscapeSuite.Core.Laying.SheetPrefs.OfficeLimit(t, limit, fb)
                             : LandscapeSuite.Core.Laying.SheetPrefs.ProjectLimit(t, limit, fb);
        }

        /// <summary>How many limits this project keeps of its own (any type) — no project, none.</summary>
        internal int OwnLimits()
        {
            // Without a project there are no project limits to count.
            if (!HasProject()) return 0;
            int n = 0;
            // Every sheet type is checked for all three limits. A project that overrides the text
            // limit on two types counts 2, and a failed check counts nothing.
            foreach (LandscapeSuite.Core.Laying.SheetType t
                in Enum.GetValues(typeof(LandscapeSuite.Core.Laying.SheetType)))
                foreach (string k in LimitKeys)
                    try { if (Db.IsProjectOverride("pj_paperlimit:"
                                + LandscapeSuite.Core.Laying.PaperLimits.KeyOf(t, k))) n++; }
                    catch { }
            return n;
        }

        /// <summary>
        /// The row titles for the three limits; any name other than "text" or "grey" reads as the
        /// merge title.
        /// </summary>
        static string LimitWords(string limit)
        { return limit == "text" ? "Smallest Text on Paper" : limit == "grey" ? "Hatch Lines at Least" : "Spots Within, One Entry"; }

        /// <summary>
        /// Names a limit key for messages. "p|2|grey" gives "Hatch Lines at Least" followed by the
        /// words for type 2 in brackets; a key with fewer than three parts gives "A Limit".
        /// </summary>
        static string LimitName(string key)
        {
            var p = key.Split('|');
            int t;
            // An unparsable type number gives no type words, and no brackets are added.
            string tw = p.Length > 1 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out t)
                ? LandscapeSuite.Core.Laying.PaperLimits.TypeWords((LandscapeSuite.Core.Laying.SheetType)t) : "";
            return (p.Length > 2 ? LimitWords(p[2]) : "A Limit") + (tw.Length > 0 ? " (" + tw + ")" : "");
        }

        /// <summary>
        /// Words for the Ink group and the Pens badge; warn is set only when a CTB changed on this
        /// PC.
        /// </summary>
        string CtbWords(out bool warn)
        {
            warn = false;
            // CTBs changed on this PC take priority and raise the warning.
            if (CtbInstall.ChangedAtLoad.Count > 0)
            { warn = true; return string.Join(", ", CtbInstall.ChangedAtLoad.ToArray()) + " changed on this PC (kept)"; }
            bool a = false, b = false;
            // A failed check leaves both flags false, which gives the "next load" wording instead
            // of an error.
            try { a = OfficePlotStyle.InAutoCad("LS-Office.ctb");
                  b = OfficePlotStyle.InAutoCad("LS-Presentation.ctb"); } catch { }
            return a && b
                ? "LS-Office.ctb and LS-Presentation.ctb are in AutoCAD's Plot Styles, put there by the suite"
                  + " at load when missing or older."
                : "The CTBs go into AutoCAD's Plot Styles at the next load (when missing or older; a changed one is never"
                  + " replaced).";
        }

        /// <summary>
        /// Builds the Pens chapter: the type switch, the pen sample beside the plan piece, the
        /// three limit rows, and the Ink note.
        /// </summary>
        void BuildPens()
        {
            // Every value of the sheet type enum becomes a segment, in enum order.
            var types = ((LandscapeSuite.Core.Laying.SheetType[])Enum.GetValues(typeof(LandscapeSuite.Core.Laying.SheetType))).ToList();
            // Switching type only redraws the chapter, since limit edits are already keyed by
            // type.
            var seg = Hn.Seg(this, types.Select(LandscapeSuite.Core.Laying.PaperLimits.TypeWords).ToArray(),
                types.IndexOf(_penType), i => { _penType = types[i]; BuildChapter(); });
            seg.Margin = new Thickness(0, 0, 0, 8);
            RightHost.Children.Add(seg);

            var sample = new Grid { Background = Brushes.White, Height = 250 };
            sample.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            sample.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            sample.Children.Add(Ladder());
            // The plan piece is drawn from the limits as they stand now, pending edits included.
            var piece = PlanPiece(LimitNow(_penType, "text"), LimitNow(_penType, "grey"), LimitNow(_penType, "merge"));
            Grid.SetColumn(piece, 1); sample.Children.Add(piece);
            var sampleHost = new StackPanel();
            sampleHost.Children.Add(new Border { Child = sample, BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) });
            sampleHost.Children.Add(Hn.Hint(this, "Drawn at true printed size, 4 px = 1 paper mm, on the suite's sample sheet · A1 · 1:200 · Plan."));
            RightHost.Children.Add(Hn.Group(this, "The Pens As They Print", PenMath.Ladder.Length + " pens", null, sampleHost));

            var rows = new StackPanel();
            // Text limit: steps of 0.1 mm between 1 and 5 mm.
            rows.Children.Add(LimitRow("text", "ISO 3098's smallest is 1.8 mm; the office may want 2.0 or 2.5", 0.1, 1.0, 5.0));
            // Grey limit: steps of 0.05 mm between 0.2 and 2 mm. The hint adds a note when the
            // type's defaults allow grey printing.
            rows.Children.Add(LimitRow("grey", "apart on paper: closer, the hatch prints grey" + (LandscapeSuite.Core.Laying.PaperLimits.Default(_penType).GreyAllowed
                ? " (a " + LandscapeSuite.Core.Laying.PaperLimits.TypeWords(_penType) + " may print grey on purpose)" : ""), 0.05, 0.2, 2.0));
            // Merge limit: steps of 0.5 mm between 0 and 10 mm.
            rows.Children.Add(LimitRow("merge", "of paper: problems this close are one place to look", 0.5, 0, 10));
            RightHost.Children.Add(Hn.Group(this, "Will It Read · " + LandscapeSuite.Core.Laying.PaperLimits.TypeWords(_penType),
                "As It Prints and Health judge by these", null, rows));

            bool warn;
            string ctbWords = CtbWords(out warn);
            var ink = new StackPanel();
            ink.Children.Add(new TextBlock { Text = ctbWords, TextWrapping = TextWrapping.Wrap,
                FontSize = 11, Margin = new Thickness(8, 6, 8, 6), Foreground = B(warn ? "HnAmber" : "HnInk2") });
            RightHost.Children.Add(Hn.Group(this, "Ink", "LS-Office.ctb: colour 8 prints grey, the rest black", null, ink));
        }

        /// <summary>The ladder as it will print: each pen's own line, its width named in mm, its use beside it.</summary>
        UIElement Ladder()
        {
            // Draws each ladder pen at 4 px per paper mm, one row every 36 px.
            var c = new Canvas { Margin = new Thickness(10, 10, 4, 10) };
            double y = 12;
            for (int i = 0; i < PenMath.Ladder.Length; i++)
            {
                double pen = PenMath.Ladder[i];
                // Pen width times 4, never thinner than 0.5 px; 0.35 mm draws 1.4 px.
                var line = new Line { X1 = 0, X2 = 90, Y1 = y, Y2 = y, Stroke = Brushes.Black,
                    StrokeThickness = Math.Max(0.5, pen * 4), SnapsToDevicePixels = true };
                c.Children.Add(line);
                // The use text is added only when LadderUse has an entry at this index; otherwise
                // the label ends after the separator.
                var t = new TextBlock { Text = PenMath.Mm(pen) + " · " + (i < PenMath.LadderUse.Length ? PenMath.LadderUse[i] : ""),
                    FontSize = 10, Foreground = Brushes.Black, Width = 130, TextTrimming = TextTrimming.CharacterEllipsis };
                Canvas.SetLeft(t, 98); Canvas.SetTop(t, y - 7);
                c.Children.Add(t);
                y += 36;
            }
            return c;
        }

        /// <summary>A small plan piece bent by the limits: the smallest text the sheet's type permits, the
        /// closest hatch spacing it allows, and the distance within which problems count as one.</summary>
        UIElement PlanPiece(double textMm, double greyMm, double mergeMm)
        {
            // All sizes are at 4 px per paper mm, the scale the hint under the sample states.
            var c = new Canvas { ClipToBounds = true };
            Brush black = Brushes.Black, amber = new SolidColorBrush(Color.FromRgb(0xC0, 0x7A, 0x00));
            c.Children.Add(new Rectangle { Width = 150, Height = 90, Stroke = black, StrokeThickness = 1.4 });
            Canvas.SetLeft(c.Children[0], 20); Canvas.SetTop(c.Children[0], 20);
            for (double x = 24; x < 166; x += 4.8)
                c.Children.Add(new Line { X1 = x, X2 = x, Y1 = 22, Y2 = 108, Stroke = black, StrokeThickness = 0.72, Opacity = 0.55 });
            c.Children.Add(new Line { X1 = 20, X2 = 300, Y1 = 140, Y2 = 140, Stroke = black, StrokeThickness = 2 });
            var words = new TextBlock { Text = "TR-01", FontSize = 14, Foreground = black };
            Canvas.SetLeft(words, 190); Canvas.SetTop(words, 40); c.Children.Add(words);
            // The smallest text is drawn with FontSize textMm × 4 × 1.4, at least 4. A 2.5 mm
            // limit gives 14 px.
            var small = new TextBlock { Text = "smallest text " + Mm(textMm) + " mm", FontSize = Math.Max(4, textMm * 4 * 1.4), Foreground = black };
            Canvas.SetLeft(small, 20); Canvas.SetTop(small, 155); c.Children.Add(small);
            // An amber bar textMm × 4 px tall beside the text marks its paper height; for 2.5 mm
            // it is 10 px.
            c.Children.Add(new Rectangle { Width = 3, Height = textMm * 4, Fill = amber });
            Canvas.SetLeft(c.Children[c.Children.Count - 1], 8); Canvas.SetTop(c.Children[c.Children.Count - 1], 157);
            double hx = 200, hy = 110;
            c.Children.Add(new Line { X1 = hx, X2 = hx, Y1 = hy, Y2 = hy + 16, Stroke = amber, StrokeThickness = 1 });
            // The two amber ticks are greyMm × 4 px apart; a 0.5 mm limit puts them 2 px apart.
            c.Children.Add(new Line { X1 = hx + greyMm * 4, X2 = hx + greyMm * 4, Y1 = hy, Y2 = hy + 16, Stroke = amber, StrokeThickness = 1 });
            var hatch = new TextBlock { Text = "lines ≥ " + Mm(greyMm) + " mm apart", FontSize = 10, Foreground = amber };
            Canvas.SetLeft(hatch, hx + greyMm * 4 + 4); Canvas.SetTop(hatch, hy + 2); c.Children.Add(hatch);
            // The merge circle's radius is mergeMm × 4 px, at least 1; a 3 mm limit gives a 12 px
            // radius centred at (250, 190).
            double r = Math.Max(1, mergeMm * 4);
            var dot = new Ellipse { Width = 2 * r, Height = 2 * r, Stroke = amber, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 } };
            Canvas.SetLeft(dot, 250 - r); Canvas.SetTop(dot, 190 - r); c.Children.Add(dot);
            var entry = new TextBlock { Text = "within " + Mm(mergeMm) + " mm = one", FontSize = 10, Foreground = amber };
            Canvas.SetLeft(entry, 250 + r + 4); Canvas.SetTop(entry, 183); c.Children.Add(entry);
            return c;
        }

        /// <summary>One limit as a control row: the number with − / +, the hint names the rule behind it,
        /// and a changed or differing value glows amber (a change waits for Save).</summary>
        UIElement LimitRow(string limit, string hint, double step, double min, double max)
        {
            // The value shown includes any pending edit for this tier and type.
            double v = LimitNow(_penType, limit);
            bool edited = _limitPending.ContainsKey(LKey(_project, _penType, limit));
            // The office's stored value, used to mark a project value that differs.
            double office = LandscapeSuite.Core.Laying.SheetPrefs.OfficeLimit(_penType, limit, FallbackOf(_penType, limit));
            // Only the project tier compares with the office, within 1e-9.
            bool diff = _project && Math.Abs(v - office) > 1e-9;

            var grid = new Grid { Margin = new Thickness(8, 5, 8, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var words = new StackPanel();
            words.Children.Add(new TextBlock { Text = LimitWords(limit), FontSize = 11.5, Foreground = B("HnInk") });
            words.Children.Add(new TextBlock { Text = hint + (diff ? " · the office: " + Mm(office) + " mm" : ""), FontSize = 10, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap });
            grid.Children.Add(words);

            var num = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var type = _penType;   // captured: switching the type or the tier later must not move this row's write
            bool pj = _project;
            // New values are clamped to the row's range and rounded to three decimals; at 5.0 mm
            // the + step to 5.1 is clamped back to 5.0.
            Action<double> set = nv => { nv = Math.Round(Math.Max(min, Math.Min(max, nv)), 3);
                // The stored value for the captured tier and type, with no pending edit applied.
                double cur = pj ? LandscapeSuite.Core.Laying.SheetPrefs.ProjectLimit(type, limit, FallbackOf(type, limit))
                                : LandscapeSuite.Core.Laying.SheetPrefs.OfficeLimit(type, limit, FallbackOf(type, limit));
                // A value equal to the stored one drops the pending edit instead of keeping an
                // empty change.
                if (Math.Abs(nv - cur) < 1e-9) _limitPending.Remove(LKey(pj, type, limit));
                else _limitPending[LKey(pj, type, limit)] = nv;   // waits for Save with the rest
                BuildAll(); };
            // Both buttons step from v as it was when the row was built; each click rebuilds the
            // row, so the next click starts from the new value.
            var minus = Hn.BtnSmall(this, "−", () => set(v - step)); minus.MinWidth = 24;
            var plus = Hn.BtnSmall(this, "+", () => set(v + step)); plus.MinWidth = 24;
            var value = new TextBlock { Text = Mm(v) + " mm", Width = 64, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11.5, Foreground = B(edited || diff ? "HnAmber" : "HnInk") };
            num.Children.Add(minus); num.Children.Add(value); num.Children.Add(plus);
            Grid.SetColumn(num, 1); grid.Children.Add(num);

            var b = new Border { Child = grid, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
            if (edited || diff) Amber(b);
            return b;
        }

        /// <summary>Waiting limit edits go into the sheet preferences (a project value equal to the office's
        /// is cleared back to it), then every open sheet is judged again.</summary>
        void SaveLimits(List<string> failed)
        {
            // Nothing pending means no store is touched and no sheet is judged again.
            if (_limitPending.Count == 0) return;
            foreach (var kv in _limitPending.ToList())
            {
                // Keys have the form "tier|type number|limit", for example "p|2|text".
                string[] p = kv.Key.Split('|');
                try
                {
                    // The type number was written by LKey as an integer, so it is parsed back
                    // without regard to culture.
                    var t = (LandscapeSuite.Core.Laying.SheetType)int.Parse(p[1], CultureInfo.InvariantCulture);
                    if (p[0] == "p")
                    {
                        // The project's own limit: written beside the office's key, or dropped back to
                        // it when the value is the office's again.
                        if (!HasProject()) throw new InvalidOperationException("the project is no longer open");
                        // A project value equal to the office's is cleared, so the project follows
                        // the office again.
                        if (Math.Abs(kv.Value - LandscapeSuite.Core.Laying.SheetPrefs.OfficeLimit(t, p[2],
                            FallbackOf(t, p[2]))) < 1e-9)
                            LandscapeSuite.Core.Laying.SheetPrefs.ClearProject(t, p[2]);
                        else LandscapeSuite.Core.Laying.SheetPrefs.SetProject(t, p[2], kv.Value);
                    }
                    else LandscapeSuite.Core.Laying.SheetPrefs.SetOffice(t, p[2], kv.Value);
                    // Removed only after a successful write; a failure is reported under the
                    // limit's name.
                    _limitPending.Remove(kv.Key);
                }
                catch (Exception ex) { failed.Add(LimitName(kv.Key) + " (" + ex.Message + ")"); }
            }
            // Sheets are judged again even after a partial failure, since some limits may have
            // changed.
            try { SheetWatch.RejudgeAll(); }
            catch (Exception ex) { Fault.Note("StandardWindow — the sheets were not judged again", ex); }
        }

        /// <summary>
        /// Draws the pen test in the active drawing, starting a new drawing first when none is
        /// open.
        /// </summary>
        void PenTestSheet()
        {
            // The pen ladder goes on the drawing in front; with none, a new one is started first.
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            // A failure reading the active document counts as no drawing.
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } catch { doc = null; }
            if (doc == null)
            {
                // The template is chosen before creating the drawing, so its name can be reported
                // if creation fails.
                string dwt = PenTestTemplate();
                try
                {
                    // A new document is added in the application context, where adding one is safe
                    // outside a command.
                    var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                    dm.ExecuteInApplicationContext(_ => {
                        // The new document is made active; a failure inside is only noted, and the
                        // check below reports it.
                        try { var d = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Add(dm, dwt); if (d != null) dm.MdiActiveDocument = d; }
                        catch (Exception ex) { Fault.Note("StandardWindow — the Pen Test Sheet's new drawing was not made", ex); }
                    }, null);
                    // Read again after the call, so whether a drawing now exists decides the next
                    // step.
                    doc = dm.MdiActiveDocument;
                }
                catch (Exception ex)
                {
                    Fault.Note("StandardWindow — the Pen Test Sheet's new drawing", ex);
                    doc = null;
                }
                // Still no drawing means the test cannot be drawn; the message names the template
                // file.
                if (doc == null)
                {
                    Say("A new drawing for the Pen Test Sheet could not be started (" + System.IO.Path.GetFileName(dwt) + "): start one (New), then press again.", error: true);
                    return;
                }
            }
            try
            {
                int n = 0;
                // The command's return is the number drawn; zero means nothing was drawn.
                ActCommands.Run("LSPENTEST", () => n = LayerActsUi.PenTest(this));
                // The success message names the drawing without its extension.
                Say(n > 0
                    ? "The Pen Test Sheet is drawn in " + System.IO.Path.GetFileNameWithoutExtension(doc.Name)
                        + " — print it and hold it against the light. Ctrl+Z takes it back."
                    : "The Pen Test Sheet was not drawn (the command line says why).", error: n == 0);
            }
            catch (Exception ex)
            {
                Fault.Note("StandardWindow — Draw a Pen Test Sheet", ex);
                Say("The Pen Test Sheet stopped: " + ex.Message, error: true);
            }
        }

        /// <summary>The template a new pen-test drawing starts from: the project's template, else the
        /// office's sheet template, else AutoCAD's new-drawing template — the first that is set and
        /// exists — else acadiso.dwt.</summary>
        internal static string PenTestTemplate()
        {
            // Settings that fail to read arrive as "", so they are skipped like unset ones.
            return PenTestTemplateOf(SafeSetting(ProjectTemplateKey), SafeSetting("sheet_dwt"),
                QNewTemplate(), System.IO.File.Exists);
        }

        /// <summary>
        /// Returns the first candidate that is set and exists, trimmed. A null exists test skips
        /// the existence check. With project "" and office " Office.dwt " existing, the result is
        /// "Office.dwt"; with none usable, "acadiso.dwt".
        /// </summary>
        public static string PenTestTemplateOf(string project, string office, string acadDefault, Func<string, bool> exists)
        {
            foreach (string c in new[] { project, office, acadDefault })
            {
                if (!string.IsNullOrWhiteSpace(c) && (exists == null || exists(c.Trim()))) return c.Trim();
            }
            return "acadiso.dwt";
        }

        /// <summary>
        /// A missing or failing setting reads as "", never null.
        /// </summary>
        static string SafeSetting(string key)
        { try { return Db.GetSetting(key) ?? ""; } catch { return ""; } }

        /// <summary>AutoCAD's own new-drawing template (preferences), "" when it cannot be read.</summary>
        static string QNewTemplate()
        {
            try
            {
                // Read late-bound through dynamic; a null result becomes "", and any exception
                // returns "".
                dynamic prefs = Autodesk.AutoCAD.ApplicationServices.Application.Preferences;
                return (string)prefs.Files.QNewTemplateFile ?? "";
            }
            catch { return ""; }
        }

        /// <summary>A small picture of what each chapter is about.</summary>
        UIElement ChapterPicture(int chapter)
        {
            // A 240 by 26 px dark band behind every chapter picture.
            var c = new Canvas { Height = 26, Margin = new Thickness(0, 6, 0, 0), ClipToBounds = true };
            var band = new Rectangle { Width = 240, Height = 26, Fill = new SolidColorBrush(Color.FromRgb(31, 31, 31)), RadiusX = 2, RadiusY = 2 };
            c.Children.Add(band);
            switch (chapter)
            {
                case 0:   // Layers: four lines on four pen widths
                    double x0 = 8;
                    // Four pen widths at 4 px per mm: 0.25, 0.35, 0.5 and 0.18 mm draw 1, 1.4, 2
                    // and 0.72 px.
                    foreach (double w in new[] { 0.25, 0.35, 0.5, 0.18 })
                    {
                        c.Children.Add(new Line { X1 = x0, X2 = x0 + 48, Y1 = 13, Y2 = 13, Stroke = Brushes.White, StrokeThickness = w * 4 });
                        x0 += 58;
                    }
                    break;
                case 1:   // Pens and ink: three pens as they print — a paper mm is 4 px
                    // The pens picture covers the band with white, so the lines read as printed on
                    // paper.
                    c.Children.Add(new Rectangle { Width = 240, Height = 26, Fill = Brushes.White, RadiusX = 2, RadiusY = 2 });
                    double py = 4;
                    foreach (double pen in new[] { 0.13, 0.25, 0.5 })
                    {
                        c.Children.Add(new Line { X1 = 8, X2 = 232, Y1 = py, Y2 = py, Stroke = Brushes.Black, StrokeThickness = pen * 4 });
                        py += 9;
                    }
                    break;
                case 2:   // Sheet looks: shown, grey, hidden
                    for (int i = 0; i < 3; i++)
                    {
                        // Three boxes at full, 0.6 and 0.3 opacity stand for shown, grey and
                        // hidden.
                        var rect = new Rectangle { Width = 60, Height = 18, Fill = Brushes.White, Opacity = i == 0 ? 1 : i == 1 ? 0.6 : 0.3 };
                        Canvas.SetLeft(rect, 8 + i * 72); Canvas.SetTop(rect, 4); c.Children.Add(rect);
                    }
                    break;
                default:  // Words and marks: the suite's text rungs
                    double tx = 8;
                    foreach (double h in LandscapeSuite.Core.AnnoStandard.Ladder)
                    {
                        // Each text rung draws at 2.8 px per mm, capped at 20; a 2.5 mm rung gives
                        // 7 px. The top offset centres the glyphs near the middle of the band.
                        var tb = new TextBlock { Text = "Ab", Foreground = Brushes.White, FontSize = Math.Min(20, h * 2.8) };
                        Canvas.SetLeft(tb, tx); Canvas.SetTop(tb, 13 - Math.Min(20, h * 2.8) * 0.65); c.Children.Add(tb);
                        tx += 40;
                    }
                    break;
            }
            return c;
        }

        // ───────────────────────── The status cell ─────────────────────────

        /// <summary>The office's status words per issue purpose and its ISO-code switch: the edited copy
        /// (null until read) beside the stored one.</summary>
        Dictionary<string, string> _statusWords;
        /// <summary>
        /// The edited ISO-code switch, null until ReadStatus runs and again after a successful
        /// save.
        /// </summary>
        bool? _statusCode;
        /// <summary>
        /// The stored words per purpose, compared against the edited copy to find pending changes.
        /// </summary>
        Dictionary<string, string> _statusWordsStored;
        /// <summary>
        /// The stored ISO-code switch, compared against the edited one.
        /// </summary>
        bool _statusCodeStored;

        /// <summary>Reads the office's status words once; a failed read starts from empty rules.</summary>
        void ReadStatus()
        {
            // Read once; SaveStatus sets the edited copy back to null so the next call reads the
            // stored values again.
            if (_statusWords != null) return;
            IssueName.Rules rules = null;
            try { rules = IssueName.Office(); }
            catch (Exception ex) { Fault.Note("StandardWindow — the office's status words were not read", ex); }
            // A failed read starts from empty rules, so the cell still draws and can be edited.
            rules = rules ?? new IssueName.Rules();
            _statusWordsStored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each purpose's key in p[0] gets its stored words; the edited copy below starts equal
            // to them.
            foreach (string[] p in IssueName.Purposes) _statusWordsStored[p[0]] = NumbersAndRevisions.StatusWords(rules, p[0]);
            _statusCodeStored = rules.Code;
            _statusWords = new Dictionary<string, string>(_statusWordsStored, StringComparer.OrdinalIgnoreCase);
            _statusCode = rules.Code;
        }

        /// <summary>The status cells and the ISO-code switch whose edits wait for Save, named.</summary>
        internal List<string> StatusChanged()
        {
            // Lists the edited purposes and the switch, for the Save count and the names.
            var changed = new List<string>();
            // Before the first read nothing can have changed.
            if (_statusWords == null) return changed;
            foreach (string[] p in IssueName.Purposes)
            {
                string now, stored;
                _statusWords.TryGetValue(p[0], out now);
                _statusWordsStored.TryGetValue(p[0], out stored);
                // Words are compared trimmed, so a trailing space alone is not a change.
                if (!string.Equals((now ?? "").Trim(), (stored ?? "").Trim(), StringComparison.Ordinal)) changed.Add("Status Cell " + p[0]);
            }
            // The switch counts only once it has a value and differs from the stored one.
            if (_statusCode.HasValue && _statusCode.Value != _statusCodeStored) changed.Add("ISO Code " + (_statusCode.Value ? "On" : "Off"));
            return changed;
        }

        /// <summary>The status cell: what each issue purpose prints, and whether the ISO code stands beside
        /// the words. The office's are edited here; a project shows its own against the office's, and
        /// changes them in its own window.</summary>
        UIElement StatusGroup()
        {
            ReadStatus();
            var stack = new StackPanel { Margin = new Thickness(8, 6, 8, 8) };
            IssueName.Rules current = null;
            // On the project tier the project's current rules are read; a failure gives the
            // editable office view instead.
            if (_project) { try { current = IssueName.Current(); } catch { current = null; } }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int row = 0;
            foreach (string[] p in IssueName.Purposes)
            {
                string purpose = p[0];
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock { Text = purpose + " (" + p[1] + ")", FontSize = 11.5, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
                Grid.SetRow(label, row); grid.Children.Add(label);
                UIElement cell;
                // The project view is read-only: each purpose shows the project's words and, when
                // they differ, the office's in brackets.
                if (_project && current != null)
                {
                    string words = NumbersAndRevisions.StatusWords(current, purpose);
                    string office;
                    _statusWordsStored.TryGetValue(purpose, out office);
                    bool differs = !string.Equals(words, office ?? "", StringComparison.Ordinal);
                    cell = new TextBlock { Text = words + (differs ? "   (the office's: " + office + ")" : ""), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = B(differs ? "HnAmber" : "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis };
                }
                else
                {
                    string now;
                    _statusWords.TryGetValue(purpose, out now);
                    // Typing updates the edited copy and only the foot line, so the chapter is not
                    // rebuilt while the box has focus.
                    var box = Hn.Box(this, now ?? "", t => { _statusWords[purpose] = t ?? ""; Foot(); });
                    box.Height = 22; box.Margin = new Thickness(0, 2, 0, 2);
                    box.ToolTip = "What every project's status cell prints for a " + purpose + " issue, unless the project keeps its own";
                    cell = box;
                }
                Grid.SetRow(cell, row); Grid.SetColumn(cell, 1); grid.Children.Add(cell);
                row++;
            }
            stack.Children.Add(grid);

            var code = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            code.Children.Add(new TextBlock { Text = "ISO code beside the words", FontSize = 11.5, Width = 170, VerticalAlignment = VerticalAlignment.Center, Foreground = B("HnInk2") });
            if (_project && current != null)
            {
                bool differs = current.Code != _statusCodeStored;
                code.Children.Add(new TextBlock { Text = (current.Code ? "On" : "Off") + (differs ? "   (the office's: " + (_statusCodeStored ? "On" : "Off") + ")" : ""),
                    FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = B(differs ? "HnAmber" : "HnInk") });
                var change = Hn.BtnSmall(this, "Change for " + (ProjectCode() ?? "the Project") + "… ›", () =>
                {
                    Project pj = Db.GetCurrentProject();
                    if (pj != null) NumbersRulesWindow.Open(pj, "name", null);
                });
                change.Margin = new Thickness(12, 0, 0, 0);
                code.Children.Add(change);
            }
            else
            {
                // Switching the ISO code also rebuilds the chapter, so the group's amber mark
                // follows the change.
                var seg = Hn.Seg(this, new[] { "Off", "On" }, _statusCode.GetValueOrDefault() ? 1 : 0, i => { _statusCode = i == 1; Foot(); BuildChapter(); });
                seg.Width = 84;
                code.Children.Add(seg);
                code.Children.Add(new TextBlock { Text = "S3 · S2 · S4 · construction A1, then A2, never a bare A", FontSize = 11, Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = B("HnInk3") });
            }
            stack.Children.Add(code);

            // The group's count is the number of purposes.
            var group = Hn.Group(this, "The Status Cell", IssueName.Purposes.Length.ToString(), null, stack);
            // The whole group turns amber while any status change waits.
            if (StatusChanged().Count > 0) Amber(group);
            return group;
        }

        /// <summary>The office's status words go to the sheet set's office store: only words that are set
        /// and not simply the purpose's own name in capitals. Then they are read again.</summary>
        void SaveStatus(List<string> failed)
        {
            // Nothing changed means nothing is written.
            if (StatusChanged().Count == 0) return;
            try
            {
                var words = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _statusWords)
                {
                    string v = (kv.Value ?? "").Trim();
                    // Empty words, and words that are only the purpose key in capitals, are left
                    // out. For example, key "Draft" with words "DRAFT" is not stored.
                    if (v.Length > 0 && !string.Equals(v, kv.Key.ToUpperInvariant(), StringComparison.Ordinal)) words[kv.Key] = v;
                }
                // Words and switch are written in one call.
                SheetSet.SaveOfficeIssueWords(words, _statusCode.GetValueOrDefault());
                // Both edited copies are dropped, so ReadStatus reads the saved values next time
                // and StatusChanged finds nothing pending.
                _statusWords = null;
                _statusCode = null;
            }
            catch (Exception ex)
            {
                Fault.Note("StandardWindow — the status words were not saved", ex);
                failed.Add("the office's status words (" + ex.Message + ")");
            }
        }

        // ───────────────────────── Words and marks ─────────────────────────

        /// <summary>The dialog's own copies (null until read): the office's, and the project's while a
        /// project is open; the tier shown decides which the rows draw.</summary>
        List<AnnoStyle> _wordsOffice, _wordsProject;

        /// <summary>
        /// The census of which drawings use each style, read on first use and kept while the window
        /// stays open.
        /// </summary>
        AnnoWear.Census _worn;

        /// <summary>
        /// Stored forms of each tier's list, kept beside the edited copies so changes can be found.
        /// </summary>
        List<AnnoStyle> _wordsOfficeStored, _wordsProjectStored;
        /// <summary>
        /// Set by any word edit; only while it is set does Pending count word changes.
        /// </summary>
        bool _wordsEdited;
        /// <summary>
        /// Keeps the project from being read again after a failed or empty read.
        /// </summary>
        bool _wordsProjectRead;
        /// <summary>
        /// The open style's name, or null when no style row is open.
        /// </summary>
        string _stylePick;

        /// <summary>Which drawings wear each style, read once while the window stands.</summary>
        AnnoWear.Census WornCensus()
        {
            // Read once; later calls reuse the same census.
            if (_worn == null) _worn = AnnoWear.Read();
            return _worn;
        }

        /// <summary>Reads the office's words once, and the project's once while a project is open; edits
        /// work on copies. A project with no list of its own starts from the office's.</summary>
        void ReadWords()
        {
            if (_wordsOfficeStored == null)
            {
                // A failed office read falls back to the built-in defaults, so the chapter still
                // has rows.
                try { _wordsOfficeStored = Db.GetAnnoStandardOffice(); }
                catch (Exception ex) { Fault.Note("StandardWindow — the office's words were not read", ex); _wordsOfficeStored = AnnoStandard.Defaults(); }
                // Edits go to copies, so the stored list stays intact for comparison.
                _wordsOffice = _wordsOfficeStored.Select(a => a.Copy()).ToList();
            }
            // The project is read once while a project is current; the flag is set first, so a
            // failed read is not tried again.
            if (!_wordsProjectRead && HasProject())
            {
                _wordsProjectRead = true;
                try { _wordsProjectStored = Db.GetAnnoStandardProject(); }
                catch { _wordsProjectStored = null; }
                // A project without its own list, or with a failed read, starts from copies of the
                // office's.
                _wordsProject = (_wordsProjectStored ?? _wordsOfficeStored).Select(a => a.Copy()).ToList();
            }
        }

        /// <summary>The shown tier's styles: the project's copy when the project is shown and read, else
        /// the office's.</summary>
        internal List<AnnoStyle> WordStyles()
        { ReadWords(); return _project && _wordsProject != null ? _wordsProject : _wordsOffice; }

        /// <summary>
        /// The stored list for a tier; a project without its own stored list compares against the
        /// office's.
        /// </summary>
        List<AnnoStyle> WordsStored(bool project)
        {
            ReadWords();
            return project ? _wordsProjectStored ?? _wordsOfficeStored : _wordsOfficeStored;
        }

        /// <summary>How many of the project's styles differ from the office's.</summary>
        internal int WordsDiffer()
        {
            // With no project there is nothing to compare, so none differ.
            if (!HasProject()) return 0;
            ReadWords();
            if (_wordsProject == null) return 0;
            try
            {
                // Compares the edited copies, so pending edits count; any failure counts as none.
                return AnnoStandard.Differs(_wordsOffice, _wordsProject).Count;
            }
            catch { return 0; }
        }

        /// <summary>The styles a tier's copy has changed against its stored form.</summary>
        IEnumerable<AnnoStyle> ChangedIn(bool project)
        {
            // Enumerated lazily, so every call reads the copies as they stand then.
            var now = project ? _wordsProject : _wordsOffice;
            if (now == null) yield break;
            var stored = WordsStored(project);
            foreach (var a in now)
            {
                // Styles are matched by family and by name ignoring case.
                var s = stored.FirstOrDefault(x => x.Family == a.Family
                    && string.Equals(x.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                // A style missing from the stored list counts as changed, as does one that is not
                // SameAs its stored form.
                if (s == null || !s.SameAs(a)) yield return a;
            }
        }

        /// <summary>
        /// Both tiers are counted, so edits on the tier not shown still count in Save.
        /// </summary>
        internal int WordsChangedCount()
        { return ChangedIn(false).Count() + ChangedIn(true).Count(); }

        /// <summary>
        /// The changed styles of both tiers, named by DrawingName.
        /// </summary>
        internal IEnumerable<string> WordsChangedNames()
        { return ChangedIn(false).Concat(ChangedIn(true)).Select(a => a.DrawingName); }

        /// <summary>
        /// Plural headings: "Text" stays "Text", "Line" becomes "Lines", any other family gets an
        /// "s" (for example "Dimensions").
        /// </summary>
        static string FamilyHead(string fam)
        { return fam == "Text" ? "Text" : fam == "Line" ? "Lines" : fam + "s"; }

        /// <summary>Words and marks: one group per family, each row the family's sample and its words; a
        /// clicked row opens its editor, and a project's row that differs from the office's glows amber.
        /// Then the office's dimension styles and scale list kept from its template, and the status cell.</summary>
        void BuildWords()
        {
            // Builds the Words chapter: a group per family, the office's dimension styles and
            // scale list when stored, the status cell and the closing hint.
            var arr = WordStyles();
            // The office copy is passed for comparison only on the project tier; on the office
            // tier it is null and nothing is marked as differing.
            var office = _project ? _wordsOffice : null;
            foreach (string fam in AnnoStandard.Families)
            {
                // Rows follow each family's Sort order; an empty family gets no group.
                var rows = arr.Where(a => a.Family == fam).OrderBy(a => a.Sort).ToList();
                if (rows.Count == 0) continue;
                var rs = new StackPanel();
                foreach (var a in rows)
                {
                    rs.Children.Add(StyleRow(a, office));
                    // The editor opens under the row whose name equals the picked name.
                    if (a.Name == _stylePick) rs.Children.Add(StyleOpened(a, office));
                }
                RightHost.Children.Add(Hn.Group(this, FamilyHead(fam), rows.Count.ToString(), null, rs));
            }
            // The office's dimension styles and scale list, as kept from its template: names only.
            List<string> dims, scales;
            // Both lists are read in one try; a failure leaves both empty and only notes it.
            try { dims = Db.GetOfficeDimStyles(); scales = Db.GetOfficeScales(); }
            catch (Exception ex) { Fault.Note("StandardWindow — the office's dimension styles and scale list were not read", ex); dims = new List<string>(); scales = new List<string>(); }
            // Each list is shown only when it has names.
            if (dims.Count > 0) RightHost.Children.Add(KeptLine("The office's dimension styles", dims));
            if (scales.Count > 0) RightHost.Children.Add(KeptLine("The office's scale list", scales));
            RightHost.Children.Add((UIElement)StatusGroup());
            RightHost.Children.Add(Hn.Hint(this, "Tags keep LS_CALLOUT and coordinate tags LS_COORDTAG (the Ink law). Drawings follow through "
                + "Health's Bring This Drawing to Standard, never by themselves."));
        }

        /// <summary>
        /// Shows up to eight names with " …" after them; the tooltip holds them all, one per line.
        /// </summary>
        TextBlock KeptLine(string head, List<string> names)
        {
            var tb = Hn.Hint(this, head + ", kept from its .dwt · " + names.Count + " · "
                + string.Join(" · ", names.Take(8).ToArray()) + (names.Count > 8 ? " …" : ""));
            tb.ToolTip = string.Join("\n", names.ToArray());
            return tb;
        }

        /// <summary>
        /// The office's style of the same family and name (name compared without case), or null
        /// when there is no office list or no match.
        /// </summary>
        AnnoStyle OfficeOf(AnnoStyle a, List<AnnoStyle> office)
        { return office == null ? null : office.FirstOrDefault(x => x.Family == a.Family && string.Equals(x.Name, a.Name, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>One row's sample: a line family as a swatch, the rest as text in its own face at its
        /// paper height (4 px = 1 paper mm), black on white or white on the dark ground.</summary>
        UIElement StyleSample(AnnoStyle a, bool onWhite)
        {
            // Line styles draw as a swatch, using the part of the weight before any '/'.
            if (a.Family == "Line") return Swatch((a.Weight ?? "").Split('/')[0], a.Linetype, "7", 120);
            // The paper height at 4 px per mm, at least 4 px; FontSize is 1.4 times that, so 2.5
            // mm gives 10 px and a 14 px font.
            double h = Math.Max(4, a.PaperMm * 4);
            return new TextBlock
            {
                Text = a.Family == "Dimension" ? "12,450" : a.Family == "Table" ? "TR-01  Ficus nitida" : "Ab 2.5",
                FontFamily = new FontFamily((a.Font ?? "Arial").Replace(".shx", "").Replace("Romans", "Arial").Replace("isocp", "Arial")),
                FontWeight = a.Bold ? FontWeights.Bold : FontWeights.Normal, FontSize = h * 1.4,
                Foreground = onWhite ? Brushes.Black : Brushes.White, VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>The everyday word of a style — its sample, markers, and the amber marks (differs from the
        /// office standard / waits for Save).</summary>
        Border StyleRow(AnnoStyle a, List<AnnoStyle> office)
        {
            // The office's matching style, null on the office tier or when the office has none.
            var on = OfficeOf(a, office);
            bool differs = on != null && !on.SameAs(a);
            var stored = WordsStored(_project);
            var was = stored.FirstOrDefault(x => x.Family == a.Family && string.Equals(x.Name, a.Name, StringComparison.OrdinalIgnoreCase));
            // A style missing from the stored list also counts as edited.
            bool edited = was == null || !was.SameAs(a);

            var grid = new Grid { MinHeight = 34 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var sample = new Border { Background = new SolidColorBrush(Color.FromRgb(31, 31, 31)), Margin = new Thickness(6, 3, 6, 3), Padding = new Thickness(6, 0, 6, 0), Child = StyleSample(a, onWhite: false), ClipToBounds = true };
            grid.Children.Add(sample);

            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 8, 2) };
            // The name turns amber when the style differs from the office's or has a pending edit;
            // the style's own Name follows in brackets when it has an office name.
            names.Children.Add(new TextBlock { Text = a.DrawingName + (string.IsNullOrWhiteSpace(a.OfficeName) ? "" : " (" + a.Name + ")"), FontFamily = new FontFamily("Consolas"), FontSize = 11.5, Foreground = B(differs || edited ? "HnAmber" : "HnInk") });
            var bits = new List<string>();
            if (a.Family == "Line") bits.Add(a.Linetype + (string.IsNullOrWhiteSpace(a.Weight) ? "" : " · " + a.Weight + " mm"));
            else bits.Add((a.Family == "Text" ? a.Font + (a.Bold ? " Bold" : "") : "words in " + a.TextStyle) + " · " + Mm(a.PaperMm) + " mm");
            if (!string.IsNullOrWhiteSpace(a.UsedFor)) bits.Add(a.UsedFor);
            // When it differs, the office's values are added for comparison.
            if (differs) bits.Add("the office: " + (on.Family == "Line" ? on.Linetype + " " + on.Weight : on.Font + " " + Mm(on.PaperMm) + " mm"));
            names.Children.Add(new TextBlock { Text = string.Join(" · ", bits), FontSize = 10.5, Foreground = B("HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(names, 1); grid.Children.Add(names);

            bool open = a.Name == _stylePick;
            var rowB = new Border { Child = grid, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Background = open ? B("HnSel") : Brushes.Transparent, Cursor = Cursors.Hand };
            if (differs || edited) Amber(rowB);
            // Clicking an open row closes it; any other click opens this one and closes the rest.
            rowB.MouseLeftButtonUp += delegate { _stylePick = open ? null : a.Name; BuildChapter(); };
            // Take the Office's is offered only on a project row that differs.
            if (_project && differs)
            {
                var ctx = new ContextMenu();
                var takeOfficeStyle = new MenuItem { Header = "Take the Office's" };
                takeOfficeStyle.Click += delegate { CopyInto(a, on); };
                ctx.Items.Add(takeOfficeStyle);
                rowB.ContextMenu = ctx;
            }
            return rowB;
        }

        /// <summary>
        /// Copies the office's font, height, bold, names, text style, linetype, weight and arrow
        /// into the edited copy, then marks the words as edited so Pending counts them.
        /// </summary>
        void CopyInto(AnnoStyle a, AnnoStyle from)
        {
            a.Font = from.Font; a.PaperMm = from.PaperMm; a.Bold = from.Bold;
            a.OfficeName = from.OfficeName; a.TextStyle = from.TextStyle;
            a.Linetype = from.Linetype; a.Weight = from.Weight; a.Arrow = from.Arrow;
            _wordsEdited = true;
            BuildAll();
        }

        /// <summary>An open style: its sample on white, the font (Text), the height ladder (all but Line),
        /// the width factor (Text), the annotative rule, and the drawings that wear it.</summary>
        UIElement StyleOpened(AnnoStyle a, List<AnnoStyle> office)
        {
            // Editor for an open style: a sample on white, then the controls that apply to its
            // family.
            var inner = new StackPanel { Margin = new Thickness(12, 6, 8, 10) };
            var sample = new Border { Background = Brushes.White, Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = HorizontalAlignment.Left,
                Child = StyleSample(a, onWhite: true) };
            inner.Children.Add(sample);
            if (a.Family != "Line") inner.Children.Add(Hn.Hint(this, Mm(a.PaperMm) + " mm on paper, drawn at true size (4 px = 1 paper mm)."));

            // Lays out a 90 px label with the control beside it, for every row below.
            Func<string, UIElement, UIElement> labeled = delegate(string label, UIElement el)
            {
                var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 3, 0, 3) };
                var l = new TextBlock { Text = label, Width = 90, FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(l, Dock.Left); row.Children.Add(l);
                DockPanel.SetDock(el, Dock.Left); row.Children.Add(el);
                return row;
            };

            if (a.Family == "Text")
            {
                // The box starts at the style's font; an unlisted face can be typed in.
                var font = new ComboBox { Width = 180, Height = 22, FontSize = 11, IsEditable = true, ItemsSource = Fonts, Text = a.Font };
                Action takeFont = delegate
                {
                    string v = (font.Text ?? "").Trim();
                    // An empty value or the same face in another case is ignored; anything else
                    // edits the copy and rebuilds.
                    if (v.Length > 0 && !string.Equals(v, a.Font, StringComparison.OrdinalIgnoreCase)) { a.Font = v; _wordsEdited = true; BuildAll(); }
                };
                font.LostFocus += delegate { takeFont(); };
                // A picked item is first copied into Text, so the same commit path handles picks
                // and typing.
                font.SelectionChanged += delegate { if (font.SelectedItem is string) { font.Text = (string)font.SelectedItem; takeFont(); } };
                inner.Children.Add(labeled("Font", font));
            }
            if (a.Family != "Line")
            {
                var sizes = new StackPanel { Orientation = Orientation.Horizontal };
                // Every rung of the ladder is a button; the rung equal to the style's height,
                // within 1e-6, shows as selected.
                foreach (double h in AnnoStandard.Ladder)
                {
                    double h0 = h;
                    var hb = Hn.BtnSmall(this, Mm(h), () => { a.PaperMm = h0; _wordsEdited = true; BuildAll(); });
                    hb.Margin = new Thickness(0, 0, 4, 0); hb.MinWidth = 36;
                    if (Math.Abs(a.PaperMm - h) < 1e-6) { hb.Background = B("HnSel"); hb.BorderBrush = B("HnSelEdge"); }
                    sizes.Children.Add(hb);
                }
                inner.Children.Add(labeled("Height", sizes));
            }
            if (a.Family == "Text")
            {
                var wRow = new StackPanel { Orientation = Orientation.Horizontal };
                // The width factor is clamped to 0.5 to 1.5 and rounded to two places; a value
                // equal to the current width, or 1 when unset, changes nothing.
                Action<double> setW = nw => { nw = Math.Round(Math.Max(0.5, Math.Min(1.5, nw)), 2);
                    if (Math.Abs(nw - AnnoStyle.WidthOr1(a.Width)) > 1e-9) { a.Width = nw; _wordsEdited = true; BuildAll(); } };
                // Steps of 0.05 from the width now, so 1.00 goes to 0.95 or 1.05.
                var minus = Hn.BtnSmall(this, "−", () => setW(AnnoStyle.WidthOr1(a.Width) - 0.05)); minus.MinWidth = 24;
                var plus = Hn.BtnSmall(this, "+", () => setW(AnnoStyle.WidthOr1(a.Width) + 0.05)); plus.MinWidth = 24;
                wRow.Children.Add(minus);
                wRow.Children.Add(new TextBlock { Text = AnnoStyle.WidthOr1(a.Width).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    Width = 48, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Foreground = B("HnInk") });
                wRow.Children.Add(plus);
                inner.Children.Add(labeled("Width", wRow));
            }
            // Annotative -1 means by the rule, 1 yes and 0 no; the first segment shows what the
            // rule gives for a style with only this family and name.
            var ann = Hn.Seg(this, new[] { "By the Rule (" + (AnnoStandard.AnnotativeOf(new AnnoStyle { Family = a.Family, Name = a.Name }) ? "Yes" : "No") + ")", "Yes", "No" },
                a.Annotative < 0 ? 0 : a.Annotative == 1 ? 1 : 2, i => { int v = i == 0 ? -1 : i == 1 ? 1 : 0; if (v != a.Annotative) { a.Annotative = v; _wordsEdited = true; BuildAll(); } });
            ann.Width = 300;
            ann.ToolTip = "Annotative takes each viewport's scale; the office rule makes dimensions, leaders, notes, levels, keynotes and sections annotative and keeps the text rungs on the Ink law.";
            inner.Children.Add(labeled("Annotative", ann));

            // The census is read once per window; the row shows which drawings use this style, and
            // a hover lists them when there is anything to list.
            var census = WornCensus();
            var worn = AnnoWear.Of(AnnoWear.KeyOf(a), census);
            var wornText = new TextBlock
            {
                Text = AnnoWear.Words(a, worn, census), FontSize = 11, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 420
            };
            string hover = AnnoWear.Hover(worn); if (hover.Length > 0) wornText.ToolTip = hover;
            inner.Children.Add(labeled("Worn by", wornText));
            inner.Children.Add(Hn.Hint(this, "Drawings follow through Health (Bring This Drawing to Standard), never by themselves."));
            return new Border { Child = inner, Background = B("HnSunken"), BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        /// <summary>Waiting word edits go to their stores: the office's list when it changed, and the
        /// project's when it changed and the project is still open. After a clean save every read copy is
        /// dropped, so the next look reads them fresh.</summary>
        void SaveWords(List<string> failed)
        {
            // Nothing is written unless a word edit was made.
            if (!_wordsEdited) return;
            string why;
            // The office's list is saved only when one of its styles changed; a false return adds
            // its reason.
            if (ChangedIn(project: false).Any() && !Db.SaveAnnoStandardOffice(_wordsOffice, out why)) failed.Add("the office's words and marks (" + why + ")");
            // The project's list is saved only when it was read and changed, and only while a
            // project is still open.
            if (_wordsProject != null && ChangedIn(project: true).Any())
            {
                if (!HasProject()) failed.Add("the project's words and marks (the project is no longer open)");
                else if (!Db.SaveAnnoStandardProject(_wordsProject, out why)) failed.Add("the project's words and marks (" + why + ")");
            }
            // Drawings follow through Health's Bring This Drawing to Standard, not from here.
            if (failed.Count == 0) { _wordsEdited = false; _wordsOffice = _wordsProject = null; _wordsOfficeStored = _wordsProjectStored = null; _wordsProjectRead = false; }
        }

        // ───────────────────────── state ─────────────────────────

        readonly Dictionary<string, SheetLook> _lookEdits = new Dictionary<string, SheetLook>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pending limit edits keyed by LKey, holding the new value in mm.
        /// </summary>
        readonly Dictionary<string, double> _limitPending = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Builds keys like "p|2|text": the tier letter, the type's integer value, then the limit
        /// name; SaveLimits and LimitName split them back on '|'.
        /// </summary>
        static string LKey(bool project, LandscapeSuite.Core.Laying.SheetType t, string limit)
        { return (project ? "p" : "o") + "|" + ((int)t) + "|" + limit; }

        // ───────────────────────── shared machinery ─────────────────────────

        /// <summary>True when the office's standard has been imported.</summary>
        bool _office = true;

        /// <summary>The chip's words while no office standard has been imported; the chip then opens the
        /// import.</summary>
        public const string NoOfficeChip = "No office standard yet · Import…";

        /// <summary>The chip's own words once the office's standard is imported; <see cref="NoOfficeChip"/>
        /// before.</summary>
        internal static string AsOffice(bool officeImported, string words) { return officeImported ? words : NoOfficeChip; }

        /// <summary>On a chip that reads <see cref="NoOfficeChip"/>, a click opens the import; any other chip
        /// is left alone.</summary>
        void ImportOnPress(Border chip, string words)
        {
            // Only a chip that shows the no-office words opens the import; any other chip is left
            // alone.
            if (chip == null || words != NoOfficeChip) return;
            chip.Cursor = Cursors.Hand;
            chip.ToolTip = "Import From the Office .dwt…: the office's layers, pens, looks and styles come in, and The Standard says how the project differs from them.";
            // Marked handled so the click does not also reach the chapter row around the chip.
            chip.MouseLeftButtonUp += (s, e) => { e.Handled = true; ImportDwt(); };
        }

        internal static bool HasProject()
        {
            // A failing project lookup counts as no project.
            try { return Db.GetCurrentProject() != null; }
            catch { return false; }
        }

        /// <summary>The current project's code, else its name; null without a project.</summary>
        internal static string ProjectCode()
        {
            // Any failure gives null, which callers treat as no project.
            try
            {
                Project pj = Db.GetCurrentProject();
                if (pj == null) return null;
                // The trimmed code when there is one, else the trimmed name; a project with
                // neither gives "", not null.
                return string.IsNullOrWhiteSpace(pj.Code) ? (pj.Name ?? "").Trim() : pj.Code.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// The full rebuild every edit calls; the import state is read first because the chips
        /// below depend on it.
        /// </summary>
        void BuildAll()
        {
            _office = StandardBook.OfficeImported();
            BuildTool();
            BuildLeft();
            BuildChapter();
            Foot();
        }

        /// <summary>
        /// Rebuilds the toolbar buttons; only the left side is filled here, though both sides are
        /// cleared.
        /// </summary>
        void BuildTool()
        {
            ToolLeft.Children.Clear();
            ToolRight.Children.Clear();
            // The standard's exchange form: an office .dwt in, a .dwt out.
            var imp = Hn.BtnSmall(this, "Import From the Office .dwt…", ImportDwt);
            imp.ToolTip = "Reads the whole office template — layers, the CTB its page setups name, layer states as looks, text and dimension styles, the scale list — and shows What Came In before anything is kept. The file is read, never written.";
            imp.Margin = new Thickness(0, 0, 6, 0);
            ToolLeft.Children.Add(imp);
            var exp = Hn.BtnSmall(this, "Export to .dwt…", ExportDwt);
            exp.ToolTip = "Writes the standard as a template — the office's or the project's, as The Office · <project> says — layers, words and marks, through SafeDwg. No drawing changes.";
            exp.Margin = new Thickness(0, 0, 6, 0);
            ToolLeft.Children.Add(exp);
            var penTest = Hn.BtnSmall(this, "Draw a Pen Test Sheet…", PenTestSheet);
            penTest.ToolTip = "Draws every pen of the ladder on a sheet in the drawing in front, to print and hold against the light (LSPENTEST).";
            ToolLeft.Children.Add(penTest);
        }

        /// <summary>
        /// One card per chapter, with its state line, chip and picture.
        /// </summary>
        void BuildLeft()
        {
            LeftHost.Children.Clear();
            for (int c = 0; c < ChapterNames.Length; c++)
            {
                int at = c;
                string line, chip; bool warn;
                // Each card's line, chip and warning come from ChapterState.
                ChapterState(c, out line, out chip, out warn);
                var row = new Border { Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(10, 8, 10, 8), Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                    BorderBrush = B(c == _chapter ? "HnSelEdge" : "HnEdge"), Background = B(c == _chapter ? "HnSel" : "HnPanel") };
                var st = new StackPanel();
                var head = new DockPanel { LastChildFill = true };
                var badge = Hn.Chip(this, chip, mono: false);
                if (warn) badge.BorderBrush = B("HnAmber");
                ImportOnPress(badge, chip);
                DockPanel.SetDock(badge, Dock.Right);
                head.Children.Add(badge);
                head.Children.Add(new TextBlock { Text = ChapterNames[c], FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Foreground = B(c == _chapter ? "HnSelInk" : "HnInk") });
                st.Children.Add(head);
                st.Children.Add(new TextBlock { Text = line, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Foreground = B("HnInk2") });
                st.Children.Add(ChapterPicture(c));
                row.Child = st;
                // Clicking the current chapter does nothing; another chapter rebuilds everything.
                row.MouseLeftButtonUp += delegate { if (_chapter != at) { _chapter = at; BuildAll(); } };
                LeftHost.Children.Add(row);
            }
        }

        /// <summary>
        /// Fills one chapter card's line, chip and warning.
        /// </summary>
        void ChapterState(int chapter, out string line, out string chip, out bool warn)
        {
            warn = false;
            string code = ProjectCode();
            switch (chapter)
            {
                case 0:
                    var rows = LayerRows();
                    // Layer differences are counted only on the project tier.
                    int moved = _project ? StandardBook.DiffCount(rows) : 0;
                    line = rows.Count + " layers in " + rows.Select(r => r.Group).Distinct().Count() + " groups: where every kind of thing lands, and how it prints.";
                    chip = moved == 0 ? AsOffice(_office, "As the office") : moved + (moved == 1 ? " differs" : " differ");
                    warn = moved > 0;
                    break;
                case 1:
                    line = "The pens as they print, and the three limits a sheet must meet to read.";
                    int own = _project ? OwnLimits() : 0;
                    string ctbW = CtbWords(out warn);
                    // Chip priority: project limits that differ first, then a CTB warning, else
                    // "Every pen reads".
                    chip = own > 0 ? own + (own == 1 ? " limit differs" : " limits differ") : warn ? ctbW : "Every pen reads";
                    warn = warn || own > 0;
                    break;
                case 2:
                    var looks = Looks();
                    line = looks.Count + " looks a sheet can take: each group shown, grey or hidden.";
                    int diff = LooksDiffer();
                    chip = diff == 0 ? AsOffice(_office, "As the office") : diff + (diff == 1 ? " differs" : " differ");
                    warn = diff > 0;
                    break;
                default:
                    var words = WordStyles();
                    line = words.Count + " styles every suite tool writes and draws in: text, dimensions, leaders, tables, lines.";
                    int changed = WordsDiffer();
                    chip = changed == 0 ? AsOffice(_office, "As the office") : changed + (changed == 1 ? " differs" : " differ");
                    warn = changed > 0;
                    break;
            }
        }

        /// <summary>
        /// Builds the tier switch and its badge above the chapter.
        /// </summary>
        void BuildSwitch()
        {
            ChapterHead.Children.Clear();
            var bar = new DockPanel { LastChildFill = false };
            // The two tiers: the office's standard, or the open project's own copy.
            string code = ProjectCode();
            // A project is treated as open here only when its code or name can be read.
            bool meta = code != null;
            // With no project the office tier is forced, so the chapter built next never shows a
            // missing project.
            if (!meta) _project = false;   // no project to stand on, so the office tier stands
            var seg = Hn.Seg(this, new[] { "The Office", meta ? code : "No Project Open" }, _project ? 1 : 0, i =>
            {
                // Picking the project tier after the project has closed only explains and redraws.
                if (i == 1 && !HasProject()) { Say("No project is open: the office's standard is every new project's start.", error: false); BuildAll(); return; }
                _project = i == 1; BuildAll();
            });
            seg.Width = 260;
            DockPanel.SetDock(seg, Dock.Left); bar.Children.Add(seg);
            // The count across all chapters; only worked out while a project is open.
            int moved = meta ? TotalDiffers() : 0;
            var badge = Hn.Chip(this, !_project ? AsOffice(_office, "Every project starts here")
                                  : moved == 0 ? AsOffice(_office, code + " is as the office") : code + " differs in " + moved, mono: false);
            if (_project && moved > 0) badge.BorderBrush = B("HnAmber");
            // The same words as the badge, so only a badge showing the no-office words opens the
            // import.
            ImportOnPress(badge, !_project ? AsOffice(_office, "Every project starts here") : moved == 0 ? AsOffice(_office, code + " is as the office") : code + " differs in " + moved);
            badge.Margin = new Thickness(8, 0, 0, 0);
            badge.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(badge, Dock.Left); bar.Children.Add(badge);
            ChapterHead.Children.Add(bar);
        }

        /// <summary>How many things the project's standard holds differently from the office's, across
        /// all chapters.</summary>
        internal int TotalDiffers()
        {
            // Sums the layer, limit, look and word differences; a failed layer count adds nothing.
            if (!HasProject()) return 0;
            int n = 0;
            try { n += StandardBook.DiffCount(LayerRowsFor(true)); } catch { }
            n += OwnLimits() + LooksDiffer() + WordsDiffer();
            return n;
        }

        public static readonly string[] ChapterNames = { "Layers", "Pens and Ink", "Sheet Looks", "Words and Marks" };
        /// <summary>
        /// These constants must follow the order of ChapterNames, which OpenOn clamps into and the
        /// cards index.
        /// </summary>
        public const int ChapterLayers = 0, ChapterPens = 1, ChapterLooks = 2, ChapterWords = 3;
        /// <summary>
        /// The window opens on the Layers chapter unless OpenOn picks another.
        /// </summary>
        int _chapter = ChapterLayers;

        void BuildChapter()
        {
            // The switch is built first because it may force the office tier, which the chapter
            // then reads.
            BuildSwitch();
            RightHost.Children.Clear();
            try
            {
                // A failure while drawing a chapter shows a hint in its place, and the other
                // chapters keep working.
                switch (_chapter)
                {
                    case ChapterLayers: BuildLayers(); break;
                    case ChapterPens: BuildPens(); break;
                    case ChapterLooks: BuildLooks(); break;
                    default: BuildWords(); break;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("StandardWindow — the chapter " + ChapterNames[_chapter] + " was not drawn", ex);
                RightHost.Children.Add(Hn.Hint(this, ChapterNames[_chapter] + " could not be drawn (" + ex.Message + "). The rest of the book still works."));
            }
            // Each rebuild starts the chapter at the top.
            RightScroll.ScrollToTop();
        }

        /// <summary>How many changes wait for Save, across every chapter.</summary>
        internal int Pending() { return _layerEdits.Count + _kindEdits.Count + _limitPending.Count + _lookEdits.Count + (_wordsEdited ? WordsChangedCount() : 0) + StatusChanged().Count; }

        /// <summary>
        /// Updates the Save button and the foot line from the pending count.
        /// </summary>
        void Foot()
        {
            int p = Pending();
            // The button reads "Save 3 Changes", "Save 1 Change" or just "Save", and is enabled
            // only while something waits.
            SaveBtn.Content = p == 0 ? "Save" : "Save " + p + (p == 1 ? " Change" : " Changes");
            SaveBtn.IsEnabled = p > 0;
            if (p > 0)
            {
                var names = UnsavedNames();
                // At most four names are listed; seven waiting give four names and "and 3 more".
                Say("Waiting for Save: " + string.Join(" · ", names.Take(4).ToArray()) + (names.Count > 4 ? " and " + (names.Count - 4) + " more" : "") + ".", error: true);
            }
            else if (string.IsNullOrEmpty(FootLine.Text) || FootLine.Text.StartsWith("Waiting for Save", StringComparison.Ordinal))
                Say(_project ? (ProjectCode() ?? "The project") + "'s own copy: what differs from the office glows amber. Right-click a row: Take the Office's." : "The office's standard: every new project starts here. Drawings follow through Health, never by themselves.", error: false);
        }

        /// <summary>The waiting changes, named for the foot line and the close question.</summary>
        internal IList<string> UnsavedNames()
        {
            // Names every waiting change once, for the foot line and the close question.
            var s = new List<string>();
            // Blank names are skipped and repeated names added once.
            Action<string> add = n => { if (!string.IsNullOrWhiteSpace(n) && !s.Contains(n)) s.Add(n); };
            // The tier prefix is cut off, so the same layer edited on both tiers appears once.
            foreach (string key in _layerEdits.Keys) add(key.Substring(2));   // "p|name" / "o|name"
            foreach (string key in _kindEdits.Keys)
            {
                var p = key.Split('|');
                // A four-part key gives "Domain · Kind → Layer", or "no layer of its own" when the
                // layer part is empty; other keys give "A Kind".
                add(p.Length > 3 ? p[1] + " · " + p[2] + " → " + (p[3].Length > 0 ? p[3] : "no layer of its own") : "A Kind");
            }
            foreach (string key in _limitPending.Keys) add(LimitName(key));
            foreach (string key in _lookEdits.Keys) add("Look " + key);
            if (_wordsEdited) foreach (string n in WordsChangedNames()) add(n);
            foreach (string n in StatusChanged()) add(n);
            return s;
        }

        void Close_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }

        void Save_Click(object sender, RoutedEventArgs e) { SaveEverything(); }

        /// <summary>Performs every waiting change, then one answer. True when nothing waits.</summary>
        internal bool SaveEverything()
        {
            // Taken before saving, so the message can report how many changes there were.
            int before = Pending();
            var failed = new List<string>();
            // The savers run in this order and share one failure list; each removes only what it
            // wrote.
            SaveLayers(failed);
            SaveLimits(failed);
            SaveLooks(failed);
            SaveWords(failed);
            SaveStatus(failed);
            // BuildAll runs before the message below, so the foot line it draws is replaced by the
            // save result.
            BuildAll();
            if (failed.Count > 0)
            {
                Say("Not saved: " + string.Join(" · ", failed.Take(4).ToArray()) + " — the rest is kept.", error: true);
                return false;
            }
            // The success message and the callback run only when something was actually pending.
            if (before > 0)
            {
                Say(before + (before == 1 ? " change saved" : " changes saved") + " — the suite draws so from now on; drawings "
                    + "follow through Health (Bring This Drawing to Standard).", error: false);
                if (_changed != null) { try { _changed(); } catch { } }
            }
            // True only when nothing waits any more.
            return Pending() == 0;
        }

        /// <summary>
        /// Marks a changed or differing element with a 2 px amber left edge.
        /// </summary>
        void Amber(Border b)
        {
            b.BorderBrush = B("HnAmber"); b.BorderThickness = new Thickness(2, 0, 0, 0);
        }

        /// <summary>
        /// Up to two decimals in invariant culture: 1.0 gives "1" and 0.35 gives "0.35".
        /// </summary>
        static string Mm(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        Brush B(string key) { return Hn.Br(this, key); }

        /// <summary>
        /// Sets the foot line, and the status dot to amber for an error or a waiting change,
        /// otherwise to the ok brush.
        /// </summary>
        void Say(string s, bool error)
        {
            FootLine.Text = s ?? "";
            StateDot.Fill = B(error ? "HnAmber" : "HnOk");
        }
    }
}
