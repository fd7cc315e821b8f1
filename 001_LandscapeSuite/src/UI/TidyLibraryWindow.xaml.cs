using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Offers to move this seat's library into a folder of its own: counts what the move takes,
    /// copies with progress and a way to stop, and switches to the new folder once the copy is done.
    /// A move that does not finish leaves the old library untouched.
    /// </summary>
    public partial class TidyLibraryWindow : Window
    {
        readonly string _oldRoot;
        LibraryMove.Plan _plan;
        CancellationTokenSource _stop;
        bool _running;

        /// <summary>What happened, to say alongside the fire-and-forget line.</summary>
        public string Said { get; private set; }

        /// <summary>Shows the offer modally.</summary>
        /// <param name="oldRoot">This seat's library folder.</param>
        /// <param name="beforeCopy">Called once, right before the first file is touched — closes any open project.</param>
        public static bool Offer(string oldRoot, Action beforeCopy, out TidyLibraryWindow w)
        {
            w = new TidyLibraryWindow(oldRoot) { BeforeCopy = beforeCopy };
            return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(w) == true;
        }
        public Action BeforeCopy;

        public TidyLibraryWindow(string oldRoot)
        {
            InitializeComponent();

            // Null becomes empty, and a trailing backslash is dropped so the old and new roots
            // compare as plain folder paths.
            _oldRoot = (oldRoot ?? "").TrimEnd('\\');
            Target.Text = LibraryMove.DefaultTarget(_oldRoot);

            // If the main window handle is not available, the dialog still opens, just without an
            // owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Application.MainWindow.Handle; } catch { }

            Loaded += (a, b) => Count();

            Closing += (s, e) =>
            {   // Mid-copy, closing means stop.
                // While copying, closing the window keeps it open and only asks the copy to stop.
                // Finished runs later and re-enables the controls.
                if (_running) { e.Cancel = true; _stop?.Cancel(); Say("Stopping at the next file…", false); }
            };

            Hold.Text = "Before you press: other seats sharing this library should not be working in it while it moves; afterwards they follow its note to the new library by themselves. " +
                        "The suite is held while the copy runs (the MB are being counted).";

            NeverGrow.Hold(this, () =>
            {   // One cell that grows in rows taller than its siblings moves every button under it.
                NeverGrow.Text(Numbers, LongestNumbers());
                // The text is measured once with a very large byte count, so the row is sized for
                // its longest wording and never grows later.
                NeverGrow.Text(Hold, LibraryMove.HoldWords(new LibraryMove.Plan { Bytes = 104_856_551_424L }));
            });
        }

        /// <summary>The longest line <see cref="Refresh"/> can leave in <see cref="Numbers"/>.</summary>
        static string LongestNumbers()
        {
            return "1,718 MB copied to F:\\WORK\\LANDSCAPE\\lisp\\LandscapeSuite\\Office Library · 22,747 files checked · 19,195 stored paths rewritten " +
                   "(19,195 made relative) · a copy of the database first · the old folder is kept until you remove it. About 3 minutes.";
        }

        void Say(string text, bool bad) { Foot.Text = text ?? ""; Foot.Foreground = B(bad ? "HnAmber" : "HnInk3"); Foot.ToolTip = text; }
        Brush B(string key) => (Brush)FindResource(key);

        void Count()
        {
            // The box is read here on the UI thread. The counting task must not touch controls.
            string target = Target.Text;
            Numbers.Text = "Counting what the new library takes…";
            Go.IsEnabled = false;
            Task.Factory.StartNew(() =>
            {
                // A failed count becomes a refused plan, so Refresh shows the reason and Tidy
                // stays off instead of the task faulting.
                try { return LibraryMove.Build(_oldRoot, target); }
                catch (Exception x) { Fault.Note("TidyLibraryWindow — the plan was not read", x); return new LibraryMove.Plan { OldRoot = _oldRoot, NewRoot = target, Refused = x.Message }; }
            }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => { _plan = t.Result; Refresh(); })));
        }

        void Refresh()
        {
            // During a copy the plan's NewRoot must not follow edits to the box.
            if (_plan == null || _running) return;
            if (_plan.Refused != null) { Numbers.Text = "Nothing to tidy: " + _plan.Refused + "."; Go.IsEnabled = false; return; }
            // The target is taken from the box on every edit. The counts stay those of the first
            // count and are not redone for the new folder.
            _plan.NewRoot = (Target.Text ?? "").Trim().TrimEnd('\\');
            Numbers.Text = LibraryMove.Numbers(_plan);
            Hold.Text = LibraryMove.HoldWords(_plan);

            string problem = LibraryMove.TargetProblem(_plan.OldRoot, _plan.NewRoot);
            Go.IsEnabled = problem == null; Go.ToolTip = problem;
            if (problem != null) { Say(problem, true); return; }
            // If a stopped earlier copy is found in the target, the next run carries it on instead
            // of starting over.
            if (LibraryMove.IsOurUnfinished(_plan.NewRoot, _plan.OldRoot)) Say("An earlier try stopped here: it goes on where it stopped.", false);
            else Say("Enter: Tidy · Esc: Not Now", false);
        }

        void Target_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Refresh();

        void Change_Click(object sender, RoutedEventArgs e)
        {   // A chooser for the parent folder; the name stays the one in the box.
            try { using (var d = new System.Windows.Forms.FolderBrowserDialog { Description = "Pick the folder the new library goes in (its name is in the box; change it there)" }) {
                // An empty or malformed path throws here. The chooser then just opens at its
                // default folder.
                try { d.SelectedPath = Path.GetDirectoryName(Target.Text.Trim().TrimEnd('\\')); } catch { }
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string name = Path.GetFileName(Target.Text.Trim().TrimEnd('\\'));
                // When the box has no folder name, the library gets "Office Library".
                Target.Text = Path.Combine(d.SelectedPath, !string.IsNullOrEmpty(name) ? name : "Office Library");
            } } catch (Exception x) { Say(x.Message, true); }
        }

        void Stay_Click(object sender, RoutedEventArgs e)
        {
            if (_running) { _stop?.Cancel(); Say("Stopping at the next file…", false); return; }
            Hn.EndDialog(this, false);
        }

        void Go_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second start while one is running and against a start before the
            // count arrives.
            if (_running || _plan == null || !Go.IsEnabled) return;
            _running = true; _stop = new CancellationTokenSource();
            Go.IsEnabled = Target.IsEnabled = Change.IsEnabled = false;

            // Nothing is closed until the Go — cancelling the offer must not empty this drawing.
            if (!Closed && BeforeCopy != null)
            {
                try { BeforeCopy(); } catch (Exception x) { Fault.Note("TidyLibraryWindow — the open project was not closed first", x); }
                // Set even when BeforeCopy threw, so the project is offered to close at most once,
                // including on Try Again.
                Closed = true;
            }

            Stay.Content = "Stop";
            Say("Copying…", false);

            // Copied into locals so the background work never reads fields the UI thread may
            // change.
            var plan = _plan; var tok = _stop.Token; var inv = CultureInfo.InvariantCulture;
            // Progress is posted to the dispatcher and formatted in the invariant culture, e.g.
            // "1,234 of 22,747 files".
            Task.Factory.StartNew(() => LibraryMove.Execute(plan, p => Dispatcher.BeginInvoke(new Action(() =>
                Say(p.Step + " · " + p.Done.ToString("#,##0", inv) + " of " + p.Total.ToString("#,##0", inv) + " files · " + LibraryMove.Mb(p.Bytes) + " of " + LibraryMove.Mb(p.TotalBytes), false))), tok),
                  TaskCreationOptions.LongRunning)
              .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => Finished(t.Result))));
        }

        /// <summary>Set by <see cref="Go_Click"/> once the open project has been offered to close, as the copy starts.</summary>
        public bool Closed { get; private set; }

        void Finished(LibraryMove.Outcome o)
        {
            _running = false;
            Stay.Content = "Close";
            // A null outcome is reported as a stopped copy. Either way the old library was not
            // switched away from.
            if (o == null || !o.Done)
            {   // Nothing half-moved: the old library is untouched. Give the folder back, and Go becomes Try Again.
                Target.IsEnabled = Change.IsEnabled = true; Go.Content = "Try Again"; Go.IsEnabled = true;
                Say("Not moved: " + (o == null ? "the copy stopped" : o.Why) + " · the old library is in use, untouched", true);
                return;
            }
            try
            {
                // If switching fails after a good copy, Tidy stays off, NewRoot stays null and the
                // dialog stays open.
                Said = LibraryMove.SwitchTo(_plan);
                NewRoot = _plan.NewRoot;
                // A support-path failure is only noted. The move still counts as done.
                try { HatchImporter.EnsureSupportPath(); } catch (Exception x) { Fault.Note("TidyLibraryWindow — the support path", x); }
                Hn.EndDialog(this, true);
            }
            catch (Exception x) { Go.IsEnabled = false; Say("Copied and checked, but " + x.Message, true); }
        }

        /// <summary>Where the drawings are after it, or null if it did not move.</summary>
        public string NewRoot { get; private set; }

        /// <summary>The old library this was offered to tidy.</summary>
        public string OldRoot => _oldRoot;
    }
}
