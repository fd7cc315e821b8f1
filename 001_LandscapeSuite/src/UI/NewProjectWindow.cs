/*
 * Runs the New Project dialog: the user types a code, name and details, optionally picks a project
 * to copy standards from, a starting stage and a file location, and Create writes the project. The
 * code box drives Echo, which warns about a reused code, sets the Create button, hint and default
 * file path, then calls Prints. Prints builds a throwaway sheet context from the typed fields and
 * shows the number a first sheet would get. Create_Click creates, updates, copies standards, saves
 * the sheet codes and sets the stage in that order, timing each phase; if a step throws, it
 * deletes the half-made project. A close guard offers to create before closing while anything is
 * typed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class NewProjectWindow : Window
    {
        /// <summary>
        /// NoCopy is always item 0 of StdBox and NoStage item 0 of StageBox; both are matched by
        /// value to tell "nothing chosen" from a real pick.
        /// </summary>
        private const string NoCopy = "Office defaults — copy nothing";
        private const string NoStage = "not started yet";

        /// <summary>
        /// Projects loaded once at open; Echo checks the typed code against them, and if loading
        /// fails the list is empty, so no duplicate warning ever appears.
        /// </summary>
        private List<Project> _existing;
        private string _file;
        /// <summary>
        /// Set only by File_Click; once true, Echo stops rebuilding _file from the typed code and
        /// Create_Click passes _file to Db.CreateProject instead of null.
        /// </summary>
        private bool _fileChosen;
        private CloseGuard _guard;
        /// <summary>
        /// True while the constructor fills the boxes, so the change handlers skip Echo and Prints
        /// until every list is filled.
        /// </summary>
        private bool _loading = true;

        public Project Created { get; private set; }
        public int StandardsCopied { get; private set; }
        /// <summary>
        /// CreateMs is the whole Create_Click time in milliseconds; CreateWhere breaks it into
        /// create, update, standards and stage phases.
        /// </summary>
        public long CreateMs { get; private set; }
        public string CreateWhere { get; private set; }

        public NewProjectWindow()
        {
            InitializeComponent();
            Title = "New Project — " + Brand.Product;
            WindowFit.ToScreen(this);
            try
            {
                // Parents the dialog to the AutoCAD main window; if that fails it opens unowned.
                var helper = new WindowInteropHelper(this);
                helper.Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            try { _existing = Db.GetProjects(); }
            catch { _existing = new List<Project>(); }

            // Order is NoCopy, then the current project (if any), then every other existing
            // project, so index 1 is the current project when there is one.
            StdBox.Items.Add(NoCopy);
            Project current = null;
            try { current = Db.GetCurrentProject(); } catch { }
            if (current != null)
            { StdBox.Items.Add(new StdPick(current, current.Code + " — " + current.Name + "   (current)")); }
            foreach (Project p in _existing)
            {
                if (current == null || !(p.Id == current.Id))
                { StdBox.Items.Add(new StdPick(p, p.Code + " — " + p.Name)); }
            }
            // With a current project its standards are copied by default; otherwise nothing is
            // copied.
            StdBox.SelectedIndex = current != null ? 1 : 0;

            StageBox.Items.Add(NoStage);
            foreach (string stage in Db.StageNames) { StageBox.Items.Add(stage); }
            // Index 0 is NoStage, so this preselects the first of Db.StageNames.
            StageBox.SelectedIndex = 1;

            // Handlers are live from here; Echo runs once to fill the hint, file line and printed
            // number for the empty form.
            _loading = false;
            Echo();
            CodeBox.Focus();

            // The guard lists Typed() on close; its save action runs Create_Click and reports
            // success only if a project was actually made.
            _guard = Hn.GuardClose(this, "The New Project", () => Typed(), () =>
            {
                Create_Click(null, null);
                return Created != null;
            }, null);

            // Every text the code echo line can hold is set on CodeEcho in turn by index, then the
            // earlier text is restored; the error line gets its longest message too.
            NeverGrow.Hold(this, () =>
            {
                var echoes = new List<string> { "the pill in the top bar; a part of every sheet number" };
                foreach (Project m in _existing)
                { echoes.Add("⚠ WWWWWW is already " + m.Name + " — Create makes a second one, numbered the same"); }
                string was = CodeEcho.Text;
                NeverGrow.Tallest(CodeRow, echoes.Count, i => { CodeEcho.Text = echoes[i]; }, () => { CodeEcho.Text = was; });
                NeverGrow.Text(ErrorText, 2, new[] { "A project code needs at least 2 letters — it is the stem of every sheet number, so it has to mean something." });
            });
        }

        private void Code_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loading) { return; }
            Echo();
        }

        private void Any_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loading) { return; }
            Prints();
        }

        private void Std_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) { return; }
            Prints();
        }

        /// <summary>
        /// Refreshes everything that hangs on the code. The match ignores case: with project "AB"
        /// existing, typing " ab " trims to "ab", turns the echo amber and labels the button
        /// "Create a Second ab".
        /// </summary>
        private void Echo()
        {
            string code = (CodeBox.Text ?? "").Trim();
            Project same = null;
            foreach (Project p in _existing)
            {
                if (string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)) { same = p; break; }
            }

            if (code.Length == 0)
            { CodeEcho.Text = "the pill in the top bar; a part of every sheet number"; }
            else if (same != null)
            { CodeEcho.Text = "⚠ " + same.Code + " is already " + same.Name + " — Create makes a second one, numbered the same"; }
            else
            { CodeEcho.Text = code + " — the pill in the top bar; a part of every sheet number"; }
            CodeEcho.Foreground = same != null ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk3");

            // Fewer than 2 characters disables Create; Create_Click checks the same length again.
            CreateBtn.IsEnabled = code.Length >= 2;
            CreateBtn.Content = code.Length < 2 ? "Create Project" : same != null ? "Create a Second " + code : "Create " + code;
            Hint.Text = code.Length < 2 ? "Type the code first — 2 to 6 letters, it is in every sheet number."
                      : same != null ? "Two projects sharing a code means two sets of sheets numbered the same."
                      : "Nothing is written until Create.";
            FootDot.Fill = code.Length < 2 || same != null ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnOk");

            // Until a file is chosen, the path follows the code: the saved drawing's folder or
            // Db.DefaultProjDir, plus "RV.ls" for code RV or "NEW.ls" while empty.
            if (!_fileChosen)
            {
                try { _file = Path.Combine(DrawingsFolder() ?? Db.DefaultProjDir, (code.Length > 0 ? code : "NEW") + ".ls"); }
                catch { _file = null; }
            }
            // A null path from a failed combine shows the generic projects folder.
            FileLine.Text = string.IsNullOrEmpty(_file) ? "Documents\\LandscapeSuite\\Projects" : _file;
            FileLine.ToolTip = FileLine.Text;
            Prints();
        }

        // The number a first sheet would print with, from what is typed so far.
        private void Prints()
        {
            try
            {
                string code = (CodeBox.Text ?? "").Trim();
                Project source = SourceProject();
                Project current = null;
                try { current = Db.GetCurrentProject(); } catch { }
                // Saved naming is reused only when standards come from the current project;
                // otherwise default naming, as a new project would have without copied standards.
                SheetSet.Naming naming = source != null && current != null && source.Id == current.Id
                    ? SheetSet.LoadNaming() : new SheetSet.Naming();
                // The typed codes overwrite the naming fields, so the preview reflects them before
                // anything is saved.
                naming.Fields["no"] = (NoBox.Text ?? "").Trim();
                naming.Fields["client"] = (ClientCodeBox.Text ?? "").Trim();
                naming.Fields["originator"] = (OrigBox.Text ?? "").Trim();
                naming.Fields["discipline"] = (DiscBox.Text ?? "").Trim();
                SheetSet.Cats cats = SheetSet.LoadCats();
                // The preview uses the first saved category, or "General" when there are none.
                string firstCat = cats != null && cats.All().Count > 0 ? cats.All()[0] : "General";

                var ctx = new SheetSet.Ctx
                {
                    P = new Project { Code = code.Length > 0 ? code : "EX", Name = (NameBox.Text ?? "").Trim() },
                    Cats = cats,
                    Kp = new SheetSet.KeyPlan(),
                    Nm = naming,
                    Sheets = new List<ProjectSheet>(),
                    DwgCat = new Dictionary<string, string>()
                };
                string stage = StageBox.SelectedItem as string;
                ctx.Stage = stage == NoStage ? "" : (stage ?? "");

                // A made-up first sheet "001" on Layout1 is numbered through the same
                // SheetSet.NumberFor the real sheets use.
                string number = SheetSet.NumberFor(new ProjectSheet { Number = "001", Layout = "Layout1", Path = "", Cut = 1, Discipline = firstCat }, ctx);
                PrintsLine.Inlines.Clear();
                PrintsLine.Inlines.Add(new Run("A sheet will print  "));
                PrintsLine.Inlines.Add(new Run(number) { FontFamily = new FontFamily("Consolas"), FontSize = 12.5, Foreground = Hn.Br(this, "HnInk") });
            }
            catch (Exception ex)
            {
                // Any failure building the preview is noted and replaced with a pointer to where
                // the number is set later.
                Fault.Note("NewProjectWindow.Prints", ex);
                PrintsLine.Text = "The sheet number is set in Sheets ▸ The Sheet Number once the project exists.";
            }
        }

        /// <summary>
        /// Returns null rather than throwing, so callers fall back to Db.DefaultProjDir.
        /// </summary>
        private static string DrawingsFolder()
        {
            try { return ActiveDrawingFolder(); }
            catch { return null; }
        }

        /// <summary>
        /// Kept out of line so any failure to reach the AutoCAD types is thrown at this call,
        /// inside DrawingsFolder's catch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ActiveDrawingFolder()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return null; }
            // An unsaved drawing, or one whose folder no longer exists, gives null.
            string saved = DrawingPath.Saved(doc.Name);
            if (string.IsNullOrEmpty(saved)) { return null; }
            string dir = Path.GetDirectoryName(saved);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { return null; }
            return dir;
        }

        private void File_Click(object sender, RoutedEventArgs e)
        {
            string code = (CodeBox.Text ?? "").Trim();
            try
            {
                var dlg = new SaveFileDialog
                {
                    Title = "Where should this project's file live?",
                    FileName = (code.Length > 0 ? code : "NEW") + ".ls",
                    DefaultExt = ".ls",
                    Filter = Brand.Product + " project (*.ls)|*.ls"
                };
                try
                {
                    // The dialog opens where the current path points, or where the default path
                    // would be.
                    string dir = string.IsNullOrEmpty(_file)
                        ? DrawingsFolder() ?? Db.DefaultProjDir
                        : Path.GetDirectoryName(_file);
                    // The folder is created so the dialog can open in it; any failure here only
                    // loses the initial directory.
                    Directory.CreateDirectory(dir);
                    dlg.InitialDirectory = dir;
                }
                catch { }
                // Only a confirmed, non-blank pick replaces the path and stops Echo from
                // rebuilding it.
                if (dlg.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dlg.FileName))
                {
                    _file = dlg.FileName;
                    _fileChosen = true;
                    FileLine.Text = _file;
                    FileLine.ToolTip = _file;
                }
            }
            catch (Exception ex) { Fault.Note("NewProjectWindow.File", ex); }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            string code = (CodeBox.Text ?? "").Trim();
            if (code.Length < 2)
            {
                Fail("A project code needs at least 2 letters — it is the stem of every sheet number, so it has to mean something.");
                CodeBox.Focus();
                return;
            }
            try
            {
                string name = (NameBox.Text ?? "").Trim();
                // A blank name falls back to the code.
                if (name.Length == 0) { name = code; }
                string file = _fileChosen ? _file : null;
                // One stopwatch is read between phases and each phase is the difference: create
                // done at 40 ms and update at 55 ms gives updateMs 15.
                Stopwatch watch = Stopwatch.StartNew();
                Created = Db.CreateProject(code, name, ClientBox.Text, LocationBox.Text, file);
                long createMs = watch.ElapsedMilliseconds;
                Created.Consultant = (ConsultBox.Text ?? "").Trim();
                Created.Type = (TypeBox.Text ?? "").Trim();
                Created.Started = Iso.Today();
                Created.Status = "Active";
                Db.UpdateProject(Created);
                long updateMs = watch.ElapsedMilliseconds - createMs;

                Project source = SourceProject();
                // A failed standards copy counts as 0 copied and does not stop the create.
                if (source != null)
                {
                    try { StandardsCopied = Db.CopyProjectStandards(source.Id, Created.Id); }
                    catch { StandardsCopied = 0; }
                }
                long standardsMs = watch.ElapsedMilliseconds - createMs - updateMs;

                // Failing to save the sheet codes is only noted; the project stays.
                try
                {
                    Dictionary<string, string> info = SheetSet.LoadProjectInfo();
                    info["no"] = (NoBox.Text ?? "").Trim();
                    info["client"] = (ClientCodeBox.Text ?? "").Trim();
                    info["originator"] = (OrigBox.Text ?? "").Trim();
                    info["discipline"] = (DiscBox.Text ?? "").Trim();
                    SheetSet.SaveProjectInfo(info);
                }
                catch (Exception ex) { Fault.Note("NewProjectWindow — the codes were not written; type them in Project Info", ex); }

                string stage = StageBox.SelectedItem as string;
                // No stage is set when NoStage is picked; a failing SetStage reaches the outer
                // catch and the project is deleted.
                if (!string.IsNullOrEmpty(stage) && stage != NoStage)
                { Db.SetStage(Created.Id, stage, Iso.Today(), "", ""); }

                CreateMs = watch.ElapsedMilliseconds;
                CreateWhere = "create " + createMs + " (" + Db.LastCreateTiming + ") · update " + updateMs
                            + " · standards " + standardsMs + " · stage " + (CreateMs - createMs - updateMs - standardsMs);
                // Released first so the close guard does not ask about unsaved input as the dialog
                // ends.
                if (_guard != null) { _guard.Release(); }
                Hn.EndDialog(this, true);
            }
            catch (Exception ex)
            {
                // Created is cleared so the caller and the guard see no project; the partial one
                // is deleted, and the message says whether that worked.
                Project half = Created;
                Created = null;
                bool undone = false;
                if (half != null)
                {
                    try { Db.DeleteProject(half.Id); undone = true; }
                    catch (Exception ex2) { Fault.Note("NewProjectWindow — the half-made project was not taken back", ex2); }
                }
                Fail("Could not save: " + ex.Message + (undone ? " — nothing was created."
                    : half != null ? " — the project \"" + half.Code + "\" was left half-made; delete it from Projects." : ""));
            }
        }

        private Project SourceProject()
        {
            var pick = StdBox.SelectedItem as StdPick;
            return pick != null ? pick.Project : null;
        }

        // What has been typed, for the close guard to name.
        internal List<string> Typed()
        {
            var typed = new List<string>();
            if (Created != null) { return typed; }
            Action<TextBox, string> add = (box, label) =>
            {
                if (box != null && !string.IsNullOrWhiteSpace(box.Text)) { typed.Add(label); }
            };
            add(CodeBox, "Code");
            add(NameBox, "Name");
            add(NoBox, "Project Number");
            add(ClientBox, "Client");
            add(ClientCodeBox, "Client Code");
            add(ConsultBox, "Consultant");
            add(OrigBox, "Originator");
            add(TypeBox, "Type");
            add(DiscBox, "Discipline");
            add(LocationBox, "Location");
            if (_fileChosen) { typed.Add("Project File"); }
            return typed;
        }

        /// <summary>
        /// Shows the message and leaves the dialog open for another try.
        /// </summary>
        private void Fail(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.EndDialog(this, false);
        }

        /// <summary>
        /// A StdBox item: carries the source project, and ToString supplies the combo's text.
        /// </summary>
        private sealed class StdPick
        {
            public readonly Project Project;
            private readonly string _text;

            public StdPick(Project p, string text)
            {
                Project = p;
                _text = text;
            }

            public override string ToString()
            {
                return _text;
            }
        }
    }
}
