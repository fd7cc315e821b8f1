/*
 * Lets the user turn a CommentDraft into a kept comment row. The left column shows each snapped
 * spot's picture and view facts, and the right column holds editable fields. Every edit writes
 * straight back into the draft. Choosing an option rebuilds the whole right column from the draft,
 * and SyncKeep then refreshes the Keep label and whether Keep is enabled. The constructor reads
 * the project code, project file path and people list once, and Keep needs that file path.
 * Keep_Click creates a new row or updates an existing one, then sets Result, Kept or Held before
 * closing; the other buttons only set Result, which the caller reads after the dialog ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using Person = LandscapeSuite.Core.People.Person;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The comment window: the snapped view on the left; the words, who fixes it,
    /// where it came from, when, and photos on the right.
    /// </summary>
    public partial class CommentWindow : Window
    {
        /// <summary>
        /// A window closed without any button leaves Result at its default value, Cancelled.
        /// </summary>
        public enum Outcome { Cancelled, Kept, Again, AddSpot, Held }
        public Outcome Result { get; private set; }

        /// <summary>The row Keep wrote — null unless it kept one.</summary>
        public Comment Kept { get; private set; }

        /// <summary>The row already here Update would have lost. The panel opens the conflict
        /// after this window has closed.</summary>
        public Comment Held { get; private set; }

        /// <summary>
        /// When the caller passes a draft, the window edits that same object in place as the user
        /// types.
        /// </summary>
        private readonly CommentDraft _d;
        /// <summary>
        /// _home is the project file path; it stays null when there is no current project or the
        /// lookup throws, and Keep then stays disabled.
        /// </summary>
        private readonly string _home, _code;
        private readonly List<Person> _people;
        private TextBox _words;
        /// <summary>
        /// Who Fixes It candidates are split into segment rows of this size; for example, Anyone,
        /// Me and five others make seven, which gives a row of four and a row of three.
        /// </summary>
        private const int WhoPerRow = 4;

        public CommentWindow(CommentDraft draft)
        {
            InitializeComponent();
            _d = draft ?? new CommentDraft();

            Project pr = null;
            // A failed project lookup is swallowed and treated the same as having no project.
            try { pr = Db.GetCurrentProject(); } catch { }
            // The project code is preferred and the name is the fallback, so an empty Code shows
            // the Name.
            _code = pr == null ? "the project" : (string.IsNullOrEmpty(pr.Code) ? pr.Name : pr.Code);
            _home = pr == null ? null : Db.ProjectFileOf(pr.Id);
            _people = string.IsNullOrEmpty(_home) ? new List<Person>() : People.ReadAll(_home);

            Title = "Comment";
            // The number is worked out from the rows read now, so it can go stale before Keep is
            // pressed.
            CodeChip.Text = NextNo();

            var first = _d.Spots.Count > 0 ? _d.Spots[0] : null;
            // Shows the first spot's file name without extension, its space (defaulting to Model)
            // and a count of extra spots; three spots on a drawing named Site give "Site · Model ·
            // +2".
            WhereChip.Text = first == null ? "" :
                Path.GetFileNameWithoutExtension(first.Drawing) + " · "
                + (string.IsNullOrEmpty(first.Space) ? "Model" : first.Space)
                + (_d.Spots.Count > 1 ? " · +" + (_d.Spots.Count - 1) : "");
            FootLine.Text = "Everyone on " + _code + " sees it within about 10 s · the drawing is not touched";

            BuildLeft();
            BuildRight();
            SyncKeep();
            // the words take the focus once the window is shown
            Loaded += delegate { try { _words.Focus(); } catch { } };
        }

        /// <summary>
        /// Takes the highest stored Number plus one; an empty store gives 1, and any read failure
        /// shows "C-?" instead.
        /// </summary>
        private string NextNo()
        {
            try
            {
                int top = 0;
                foreach (Comment c in CommentStore.ReadAll(_home)) if (c.Number > top) top = c.Number;
                return Comment.Words(top + 1);
            }
            catch { return "C-?"; }
        }

        // ─── the drawing, before anyone writes (the frame) ───────────────
        private void BuildLeft()
        {
            LeftHost.Children.Clear();

            // Pictures and Pointing are matched to Spots by index, so a shorter list leaves the
            // later spots with no picture and "the frame".
            for (int i = 0; i < _d.Spots.Count; i++)
            {
                var sp = _d.Spots[i];
                byte[] pic = i < _d.Pictures.Count ? _d.Pictures[i] : null;

                var shot = new Border
                {
                    Background = Hn.Br(this, "HnShot"),
                    Height = 155, Margin = new Thickness(0, 0, 0, 6),
                    BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                };
                BitmapImage img = Picture(pic);
                if (img != null) shot.Child = new Image { Source = img, Stretch = Stretch.Uniform };
                else shot.Child = new TextBlock
                {
                    Text = "no picture (the view is kept)", Foreground = Hn.Br(this, "HnInk3"),
                    FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                LeftHost.Children.Add(shot);

                var t = Hn.Table(this, 82);
                // Abs gives a positive size whichever order the corners were snapped in; X0 = 10
                // and X1 = 4 give 6.0.
                double w = Math.Abs(sp.X1 - sp.X0), h = Math.Abs(sp.Y1 - sp.Y0);
                Hn.Row(this, t, "View", w.ToString("0.0", CultureInfo.InvariantCulture) + " × " +
                    h.ToString("0.0", CultureInfo.InvariantCulture) + ", " + sp.UcsWords + " UCS");
                // Layers is a '|'-joined list: empty counts 0, and "A|B|C" counts 3.
                int onN = string.IsNullOrEmpty(sp.Layers) ? 0 : sp.Layers.Split('|').Length;
                Hn.Row(this, t, "Layers", "as on screen (" + onN + " on, a list)");
                string ptw = i < _d.Pointing.Count ? _d.Pointing[i] : "";
                Hn.Row(this, t, "Pointing At", string.IsNullOrEmpty(ptw) ? "the frame" : ptw);
                Hn.Row(this, t, "Found By", string.IsNullOrEmpty(sp.FoundBy) ? "Snapped by hand" : sp.FoundBy);
                // The size is whole kilobytes by integer division (150000 bytes shows 146 KB); the
                // 640 × 400 text is fixed, not read from the bytes.
                Hn.Row(this, t, "Picture", pic == null ? "none" : "640 × 400 · " + (pic.Length / 1024) + " KB");

                LeftHost.Children.Add(Hn.Group(this,
                    _d.Spots.Count > 1 ? "Spot " + (i + 1) + " · " + Path.GetFileNameWithoutExtension(sp.Drawing) : "What the Snap Holds",
                    null, null, t));
            }

            LeftHost.Children.Add(Hn.Hint(this,
                "The drawing is not touched. The view, the picture and the words are kept beside " +
                Path.GetFileName(_home ?? "the project file") + "."));
        }

        /// <summary>
        /// Returns null for missing, empty or undecodable bytes, and the caller then shows a
        /// placeholder. OnLoad decodes the pixels during EndInit, so the stream can be disposed
        /// straight after, and Freeze makes the image read-only.
        /// </summary>
        private static BitmapImage Picture(byte[] b)
        {
            if (b == null || b.Length == 0) return null;
            try
            {
                var bi = new BitmapImage();
                using (var ms = new MemoryStream(b))
                {
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                }
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        // ─── the group column ────────────────────────────────────────────
        private void BuildRight()
        {
            // Rebuilt after each choice, so every value must live in _d: the text box is recreated
            // too, with its text taken back from _d.Words.
            RightHost.Children.Clear();

            _words = new TextBox
            {
                Text = _d.Words ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                Height = 76, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // Each keystroke updates the draft and re-checks whether Keep is allowed.
            _words.TextChanged += delegate { _d.Words = _words.Text; SyncKeep(); };
            var wc = new StackPanel();
            wc.Children.Add(_words);
            if (_d.From == "client") wc.Children.Add(Hn.Hint(this,
                "Typed as the client wrote it. Our response goes in the Response column when it is fixed."));
            RightHost.Children.Add(Hn.Group(this, "The Comment", null, null, wc));

            // Who Fixes It
            var cands = new List<string[]> { new[] { "Anyone", "", "Anyone" } };
            cands.Add(new[] { "Me", Seat.Id ?? "", People.FullName });
            // Skips the user's own entry, which Me already covers, and anyone marked Left, then
            // sorts case-insensitively by name.
            foreach (Person p in _people.Where(x => !x.Mine && !x.Left).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                cands.Add(new[] { p.First.Length > 0 ? p.First : p.Name, p.SeatId ?? "", p.Name });

            var who = new StackPanel();
            who.Children.Add(Hn.Hint(this, "people on " + _code + " · it can be changed"));
            for (int i = 0; i < cands.Count; i += WhoPerRow)
            {
                var row = cands.Skip(i).Take(WhoPerRow).ToList();
                // Each row finds the chosen seat id on its own, so only the row holding it shows a
                // selection and the other rows get -1; a null For matches Anyone's empty id.
                int sel = row.FindIndex(o => string.Equals(_d.For ?? "", o[1], StringComparison.Ordinal));
                var seg = Hn.Seg(this, row.Select(o => o[0]).ToArray(), sel, j =>
                {
                    var o = row[j];
                    _d.For = o[1];
                    // An empty seat id keeps the name "Anyone"; any other pick stores the full
                    // name.
                    _d.ForName = o[1].Length == 0 ? "Anyone" : o[2];
                    BuildRight();
                    SyncKeep();
                });
                // Gives each button the full name as a tooltip, matching buttons to candidates by
                // position.
                for (int k = 0; k < seg.Children.Count && k < row.Count; k++)
                    if (seg.Children[k] is Button b) b.ToolTip = row[k][2];
                who.Children.Add(seg);
            }
            RightHost.Children.Add(Hn.Group(this, "Who Fixes It", null, null, who));

            // From
            var fr = new StackPanel();
            var froms = new[] { "me", "client", "colleague" };
            // A null or unknown From gives IndexOf -1, which Max turns into 0; "Me, Checking" then
            // shows as selected while _d.From stays unchanged until a click.
            int fi = Math.Max(0, Array.IndexOf(froms, _d.From));
            fr.Children.Add(Hn.Seg(this, new[] { "Me, Checking", "The Client", "A Colleague" }, fi, j =>
            {
                _d.From = froms[j];
                BuildRight();
                SyncKeep();
            }));
            if (_d.From == "client")
            {
                // the newest reply the client logged leads this one
                var latest = LatestReply();
                if (latest == null)
                {
                    fr.Children.Add(Hn.Hint(this,
                        "No reply is logged in Issues yet: the comment is kept as the client's, linked when a reply is logged."));
                }
                else
                {
                    // Written into the draft each time the column is built with From set to
                    // client; Rev "C" with no outcome gives "Rev C · replied".
                    _d.Reply = "Rev " + latest.Rev + " · " + (string.IsNullOrEmpty(latest.Outcome) ? "replied" : latest.Outcome);
                    var rp = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                    if (!string.IsNullOrEmpty(latest.ReplyDir))
                    {
                        // The path is copied into a local for the button's closure.
                        string ws = latest.ReplyDir;
                        Button folder = Hn.BtnSmall(this, "the reply folder ›", () =>
                        {
                            // The folder opens only if it still exists, and failures are noted
                            // through Fault rather than shown to the user.
                            try { if (Directory.Exists(ws)) Process.Start("explorer.exe", "\"" + ws + "\""); }
                            catch (Exception ex) { Core.Fault.Note("CommentWindow — the reply folder", ex); }
                        });
                        DockPanel.SetDock(folder, Dock.Right);
                        rp.Children.Add(folder);
                    }
                    rp.Children.Add(new TextBlock
                    {
                        Text = _d.Reply, Foreground = Hn.Br(this, "HnInk2"),
                        FontSize = 11, VerticalAlignment = VerticalAlignment.Center
                    });
                    fr.Children.Add(rp);
                }
            }
            RightHost.Children.Add(Hn.Group(this, "From", null, null, fr));

            // When
            var when = new StackPanel();
            var bi = new CheckBox
            {
                Content = "Must Be Done Before the Next Issue", IsChecked = _d.BeforeIssue,
                Foreground = Hn.Br(this, "HnInk")
            };
            // SyncKeep is not called here because the Keep label and its enabled state do not
            // depend on this flag.
            bi.Checked += delegate { _d.BeforeIssue = true; };
            bi.Unchecked += delegate { _d.BeforeIssue = false; };
            when.Children.Add(bi);
            when.Children.Add(Hn.Hint(this, "Issue lists it under Before It Goes; nothing else stops."));
            RightHost.Children.Add(Hn.Group(this, "When", null, null, when));

            // Photos
            var ph = new StackPanel();
            var wrap = new WrapPanel();
            // Photos that fail to decode are left out of the strip but still count toward the
            // three.
            foreach (byte[] p in _d.Photos)
            {
                BitmapImage bi2 = Picture(p);
                if (bi2 != null) wrap.Children.Add(new Border
                {
                    Width = 72, Height = 54, Margin = new Thickness(0, 0, 6, 6),
                    Background = Hn.Br(this, "HnShot"), Child = new Image { Source = bi2, Stretch = Stretch.UniformToFill }
                });
            }
            ph.Children.Add(wrap);
            var add = Hn.BtnSmall(this, "Add a Photo…", AddPhoto);
            // Three photos at most: the button is disabled at three, and the group header shows "n
            // of 3".
            add.IsEnabled = _d.Photos.Count < 3;
            add.ToolTip = add.IsEnabled ? "A site photo, a client's sketch, a screenshot: shrunk to 1280 px on the way in" : "Three photos at most";
            add.HorizontalAlignment = HorizontalAlignment.Left;
            ph.Children.Add(add);
            RightHost.Children.Add(Hn.Group(this, "Photos", _d.Photos.Count + " of 3", null, ph));
        }

        /// <summary>The newest reply the client logged: the one with an outcome and
        /// the latest date. None, and it is the client's first word.</summary>
        private ProjectRevision LatestReply()
        {
            // Only revisions with an Outcome count. Dates are compared as ordinal strings, so they
            // must sort as text, and >= lets a later entry in the list win a tie. Any failure
            // returns null.
            try
            {
                string pid = Db.CurrentProjectId();
                ProjectRevision best = null;
                foreach (ProjectRevision r in Db.GetRevisions(pid))
                    if (r != null && !string.IsNullOrEmpty(r.Outcome) && (best == null || string.CompareOrdinal(r.Date ?? "", best.Date ?? "") >= 0))
                        best = r;
                return best;
            }
            catch { return null; }
        }

        private void AddPhoto()
        {
            // The dialog allows several files, but the loop stops at three; with two photos kept
            // and three chosen, only the first chosen file is added.
            if (_d.Photos.Count >= 3) return;
            var d = new OpenFileDialog
            {
                Title = "Add a Photo", Multiselect = true,
                Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff"
            };
            DialogStart.At(d, DialogStart.ProjectFolder());
            if (d.ShowDialog(this) != true) return;
            foreach (string f in d.FileNames)
            {
                if (_d.Photos.Count >= 3) break;
                byte[] b = null;
                // A file that fails to read or shrink is noted and skipped, and the remaining
                // files still load.
                try { b = PhotoShrink.Shrink(f, File.ReadAllBytes(f)); }
                catch (Exception ex) { Core.Fault.Note("CommentWindow — a photo", ex); }
                if (b != null && b.Length > 0) _d.Photos.Add(b);
            }
            // Rebuilt so the strip and count update; SyncKeep is not needed because photos do not
            // affect Keep.
            BuildRight();
        }

        // ─── where the comment will be kept ──────────────────────────────
        private void SyncKeep()
        {
            // An empty seat id reads "Anyone", the user's own seat reads "Me", and anyone else is
            // shown by a short name.
            string who = string.IsNullOrEmpty(_d.For) ? "Anyone"
                : Seat.IsMe(_d.For) ? "Me"
                : FirstOf(_d.ForName);
            KeepText.Text = "Keep " + CodeChip.Text + " for " + who;
            // Keep needs non-blank words, at least one spot and a project file; the tooltip names
            // the project file first when both are missing.
            bool ok = !string.IsNullOrWhiteSpace(_d.Words) && _d.Spots.Count > 0 && !string.IsNullOrEmpty(_home);
            KeepBtn.IsEnabled = ok;
            KeepBtn.Opacity = ok ? 1 : 0.4;
            KeepBtn.ToolTip = ok ? null
                : string.IsNullOrEmpty(_home) ? "no project file is open" : "write the comment first";
        }

        private static string FirstOf(string name)
            => People.Short(name);

        /// <summary>
        /// Shows a status message in the footer; bad turns the dot to the HnDelta brush.
        /// </summary>
        private void Foot(bool bad, string text)
        {
            FootLine.Text = text;
            FootDot.Fill = Hn.Br(this, bad ? "HnDelta" : "HnOk");
        }

        private void Keep_Click(object sender, RoutedEventArgs e)
        {
            string why;
            var line = _d.ToLine();
            Comment kept;
            // A line with no Row creates a new comment; otherwise HealthComment.Keep updates the
            // row it names.
            if (string.IsNullOrEmpty(line.Row))
            {
                kept = CommentStore.Create(_home, line, _d.Pictures, _d.Photos, out why);
            }
            else
            {
                Comment clash;
                kept = HealthComment.Keep(_home, line, _d.Pictures, _d.Photos, out clash, out why);
                // the only failure left is two people having taken the number, and that
                // belongs on the panel: the conflict screen is there for everyone
                if (kept == null && clash != null) { Held = clash; Result = Outcome.Held; CommentDraft.Waiting = null; Hn.EndDialog(this, false); return; }
            }
            // Any other failure keeps the window open with the reason in the footer, so the draft
            // can be kept again.
            if (kept == null) { Foot(true, "Not kept — " + why); return; }
            Kept = kept;
            Result = Outcome.Kept;
            CommentDraft.Waiting = null;
            // Marks the new row as seen for this project; a failure is ignored because the comment
            // is already saved.
            try { Core.SeatLook.Seen(Db.CurrentProjectId(), kept); } catch { }
            Hn.EndDialog(this, true);
        }

        private void Again_Click(object sender, RoutedEventArgs e)
        {
            // Again, AddSpot and Cancel only set Result and close with false; the caller acts on
            // Result.
            Result = Outcome.Again;
            Hn.EndDialog(this, false);
        }

        private void Spot_Click(object sender, RoutedEventArgs e)
        {
            Result = Outcome.AddSpot;
            Hn.EndDialog(this, false);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = Outcome.Cancelled;
            Hn.EndDialog(this, false);
        }
    }
}
