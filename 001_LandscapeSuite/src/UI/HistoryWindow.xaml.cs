using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The record sheet for a project's transmittals: the issues that went out,
    /// what they held, the reply that came back (or that has not), and the
    /// withdrawal of the newest issue.
    ///
    /// What was built is not here — it is the Sheets window's Report.
    /// </summary>
    public partial class HistoryWindow : Window
    {
        /// <summary>
        /// The one open window. Open reuses it for the same project and closes it for any other, so
        /// at most one window is shown at a time.
        /// </summary>
        private static HistoryWindow _open;

        /// <summary>
        /// Raised after a reply is logged or an issue withdrawn, so whatever
        /// shows the project's issues can repaint.
        /// </summary>
        public static event Action IssuesChanged;

        /// <summary>The outcomes a reply can be logged with; the last closes an issue that got none.</summary>
        public static readonly string[] Outcomes = { "Approved", "Approved with Comments", "Rejected",
            "Resubmit Requested", "No Reply — Closed" };

        /// <summary>The index in <see cref="Outcomes"/> of the outcome that closes an issue without a reply.</summary>
        private const int NoReply = 4;

        private readonly Project _p;
        private Action _onChanged;
        private string _pick; // the issue whose span the page shows

        /// <summary>
        /// Reopening rather than opening a second copy: the window already open
        /// for the same project is refreshed and brought forward, and one open
        /// for another project is closed first.
        /// </summary>
        public static void Open(Project p, string revId, Action onChanged)
        {
            if (p == null) return;
            // Projects are matched by Id rather than by reference, because each caller may hold
            // its own Project object for the same project.
            if (_open != null && _open._p != null && _open._p.Id == p.Id)
            {
                // A null callback keeps the one already held. This lets a caller with nothing to
                // notify (OpenForCurrent passes null) reopen the window without cutting off the
                // palette's callback.
                if (onChanged != null) _open._onChanged = onChanged;
                _open.Refresh();
                if (!string.IsNullOrEmpty(revId)) _open.PickRev(revId);
                _open.Activate();
                return;
            }
            // A window for another project is closed before the new one is built. A failure while
            // closing is swallowed so the new window still opens.
            if (_open != null) { try { _open.Close(); } catch { } }
            var w = new HistoryWindow(p, revId) { _onChanged = onChanged };
            _open = w;
            // The field is cleared only if it still points at this window. A replaced window that
            // closes late must not clear its successor.
            w.Closed += (s, a) => { if (ReferenceEquals(_open, w)) _open = null; };
            w.Show();
        }

        /// <summary>
        /// For the command line and anything else that has no palette: the
        /// current project, or the reason there is not one.
        /// </summary>
        public static string OpenForCurrent()
        {
            var p = Db.GetCurrentProject();
            if (p == null) return "No project is open. Open one, then LSISSUES.";
            Open(p, null, null);
            return null;
        }

        /// <summary>
        /// Closes the window if one is open. Returns whether one was open.
        /// </summary>
        public static bool CloseOpen()
        {
            // The field is cleared before Close. The Closed handler then finds no match and leaves
            // it alone.
            var w = _open; _open = null;
            if (w == null) return false;
            try { w.Close(); } catch { }
            return true;
        }

        public HistoryWindow(Project p) : this(p, null) { }

        public HistoryWindow(Project p, string revId)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            _p = p;
            // A modeless window with no owner goes behind AutoCAD's window and
            // coming back means Ctrl+Tab.
            try
            {
                new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            Title = "Issues — " + (p == null ? "" : p.Code);
            JobCode.Text = p == null ? "" : p.Code;
            _pick = revId;
            Refresh();
            // A modeless window belongs to whichever project it was opened for.
            Activated += (sender, e) =>
            {
                var now = Db.GetCurrentProject();
                // The window closes on activation when the current project is gone or differs,
                // compared by Id ordinal. The project it was opened for is held in _p and never
                // changes.
                if (_p != null && (now == null
                    || !string.Equals(now.Id, _p.Id, StringComparison.Ordinal)))
                {
                    // Deferred, so the window is not closed from inside its own activation.
                    Dispatcher.BeginInvoke(new Action(() => { try { Close(); } catch { } }));
                }
            };
        }

        // ----- render

        private List<ProjectRevision> _revs = new List<ProjectRevision>();
        private List<ProjectSheet> _sheets = new List<ProjectSheet>();
        // Reply details not yet logged, per issue id, so a half-typed date is not
        // thrown away while looking at another issue.
        private readonly Dictionary<string, Draft> _drafts =
            new Dictionary<string, Draft>(StringComparer.Ordinal);

        private void Refresh()
        {
            if (_p == null) return;
            _revs = Db.GetRevisions(_p.Id);
            _sheets = Db.GetSheets(_p.Id);
            // Keep the issue that was being looked at, or the one waiting longest
            // unanswered — which is what this window exists to show.
            if (_pick == null || _revs.Find(r => r.Id == _pick) == null)
            {
                ProjectRevision waiting = null;
                foreach (var r in _revs)
                    if (r.WaitingDays >= 0
                        && (waiting == null || r.WaitingDays > waiting.WaitingDays)) waiting = r;
                // With nothing waiting, the first issue is picked, which is the newest in this
                // list. With no issues, the pick is null and the page shows a hint.
                _pick = waiting != null ? waiting.Id : (_revs.Count > 0 ? _revs[0].Id : null);
            }
            Render();
        }

        private void PickRev(string id)
        {
            _pick = id;
            Render();
        }

        /// <summary>The picked issue, or null while there are none.</summary>
        private ProjectRevision Picked() { return _revs.Find(r => r.Id == _pick); }

        private void Render()
        {
            // A partial issue does not move the set, so the set's letter comes from the latest
            // full issue and not simply from the newest issue.
            var latest = Db.LatestFull(_revs);        // the latest full issue: where the set stands
            var next = _p == null ? "A" : Db.NextRev(_p.Id);  // the set's next letter
            if (_p != null && SheetRevs.OwnLetters())
            {
                int draftNo;
                string nextIssue = _p == null ? "Issue 1" : IssueName.Next(_p.Id, out draftNo);
                Summary.Text = (_revs.Count == 0
                    ? "nothing issued yet · each sheet its own letter"
                    : "last " + _revs[0].Label + " · next " + nextIssue + " · each sheet its own letter");
                NextLine.Text = "Letters are never reused · each sheet counts its own · a withdrawn issue burns each sent sheet's letter · next " + nextIssue;
            }
            else
            {
                Summary.Text = (_revs.Count == 0
                    ? "nothing issued yet"
                    : "set at Rev " + (latest == null ? "—" : latest.Rev) + " · next letter " + next);
                NextLine.Text = "Letters are never reused · a withdrawn letter stays burnt · next " + next;
            }
            ListCount.Text = _revs.Count.ToString();

            ToolLeft.Children.Clear();
            ToolLeft.Children.Add(Hn.ToolBtn(this, "Open Sheets ▸",
                "The Sheets window, where the next issue starts.", null, OpenSheets));
            ToolLeft.Children.Add(Hn.VSep(this));
            if (_revs.Count > 0)
            {
                // Only the newest issue, at the head of the list, gets a Withdraw button. An older
                // issue can never be reached from here.
                var newest = _revs[0];
                var wd = Hn.ToolBtn(this, "Withdraw " + newest.Label + "…",
                    newest.IsOwn
                        ? "Only the newest issue can be withdrawn. You type its number to confirm; each sheet it sent keeps its letter burnt — its next is the one after."
                        : "Only the newest issue can be withdrawn. You type the letter to confirm; " + newest.Rev + " stays burnt.",
                    null, () => Withdraw(newest));
                wd.Foreground = Hn.Br(this, "HnDelta");
                ToolLeft.Children.Add(wd);
            }

            List.Children.Clear();
            if (_revs.Count == 0)
                List.Children.Add(new TextBlock
                {
                    Text = "Nothing has been issued yet. Issue from the Sheets window and it is recorded here.",
                    FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8),
                    TextWrapping = TextWrapping.Wrap,
                });
            foreach (var r in _revs) List.Children.Add(Item(r));

            Detail.Children.Clear();
            // Render clears the page. The hint from the last render is dropped so that Gate, when
            // no issue is picked, does not write into a control no longer shown.
            _whenHint = null;
            var p = Picked();
            if (p == null)
            {
                Detail.Children.Add(Hn.Hint(this, "Pick an issue on the left."));
                LogBtn.IsEnabled = false; LogBtn.Content = "Log the Reply";
                Foot("ok", _revs.Count == 0 ? "Nothing issued yet" : "Pick an issue");
                return;
            }
            Detail.Children.Add(About(p));
            Detail.Children.Add(WentOut(p));
            // The reply group is the last on the page, so its margin is set to zero.
            var rep = Reply(p); rep.Margin = new Thickness(0);
            Detail.Children.Add(rep);
            Gate(p);
        }

        // ----- left: the list, newest first

        private UIElement Item(ProjectRevision r)
        {
            bool sel = r.Id == _pick;
            int count, of; Count(r, out count, out of);
            // The plural follows the "of" total when one is known. For example, 1 of 12 reads "1
            // of 12 sheets", because 12 decides the plural.
            string line1 = r.IsOwn
                ? count + (of > 0 ? " of " + of : "") + " sheet" + ((of > 0 ? of : count) == 1 ? "" : "s") + " · own letters"
                : (r.IsPartial
                    ? "partial · " + count + (of > 0 ? " of " + of + " then" : " sheet" + (count == 1 ? "" : "s"))
                    : "full set · " + count + " sheet" + (count == 1 ? "" : "s"));
            string line2; string tone;
            if (!string.IsNullOrEmpty(r.ResponseReceived))
            {
                line2 = line1 + " · ✓ " + Outcome(r.Outcome); tone = "HnOk";
            }
            else if (r.WaitingDays >= 0)
            {
                line2 = line1 + " · no reply · " + r.WaitingDays + " day" + (r.WaitingDays == 1 ? "" : "s");
                tone = "HnAmber";
            }
            else { line2 = line1 + " · no reply recorded"; tone = "HnInk3"; }

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The issue's number or letter, larger than the two lines beside it.
            g.Children.Add(new TextBlock
            {
                Text = r.IsOwn ? (r.IssueNo > 0 ? r.IssueNo.ToString(CultureInfo.InvariantCulture) : r.Rev) : r.Rev,
                ToolTip = r.Label,
                FontFamily = new FontFamily("Consolas"), FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var nm = new StackPanel();
            nm.Children.Add(new TextBlock
            {
                Text = (string.IsNullOrEmpty(r.Purpose) ? "Issued" : r.Purpose) + " · " + Iso.Short(r.Date),
                FontSize = 11.5, Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            nm.Children.Add(new TextBlock
            {
                Text = line2, FontSize = 11, Foreground = Hn.Br(this, sel ? "HnSelDim" : tone),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(nm, 1);
            g.Children.Add(nm);

            var cb = new Border { Child = g, Padding = new Thickness(8, 4, 8, 4) };
            cb.Background = Hn.Br(this, sel ? "HnSel" : "HnSunken");
            cb.BorderBrush = Hn.Br(this, "HnRowLine");
            cb.BorderThickness = new Thickness(0, 0, 0, 1);
            cb.Cursor = Cursors.Hand;
            string id = r.Id;
            // Clicking the row already picked does nothing, which avoids a full repaint.
            cb.MouseLeftButtonUp += (sender, e) => { if (_pick != id) PickRev(id); };
            return cb;
        }

        /// <summary>
        /// How many sheets an issue held, and of how many: from the issue's own
        /// record where it was kept, else the sheets carrying its letter, else
        /// the count written in its description.
        /// </summary>
        private void Count(ProjectRevision r, out int count, out int of)
        {
            int cited;
            // A null result means the issue kept no record of its own. The count then falls back
            // to the sheets now carrying its letter, and then to the description.
            var own = SheetOps.ReadIssueSheets(r.Id, out cited);
            of = cited;
            if (own != null) { count = own.Count; return; }
            var named = SheetsOf(r);
            // When both fallbacks find nothing, the count is 0.
            count = named.Count > 0 ? named.Count : CountIn(r.Description);
        }

        /// <summary>The listed name for what was replied — the stored string when it matches none.</summary>
        private static string Outcome(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "replied";
            foreach (var o in Outcomes)
                if (string.Equals(o, stored, StringComparison.OrdinalIgnoreCase)) return o;
            // A stored outcome that matches no listed name but starts with "No re" is shown as the
            // no-reply outcome. Any other unknown string is shown as stored.
            return stored.StartsWith("No re", StringComparison.OrdinalIgnoreCase)
                ? Outcomes[NoReply] : stored;
        }

        // ----- right: about → what went out → the reply

        private Border About(ProjectRevision r)
        {
            var t = Hn.Table(this, 110);
            Hn.Row(this, t, "Purpose", string.IsNullOrEmpty(r.Purpose) ? "Issued" : r.Purpose);
            int count, of; Count(r, out count, out of);
            // What it amounts to, in words rather than four numbers.
            var latest = Db.LatestFull(_revs);
            var amount = Iso.Short(r.Date) + " · " + (r.IsOwn
                ? count + (of > 0 ? " of " + of : "") + " sheet" + ((of > 0 ? of : count) == 1 ? "" : "s") + ", each at its own letter"
                : (r.IsPartial
                    ? "partial, " + count + " sheet" + (count == 1 ? "" : "s") + (of > 0 ? " of " + of : "")
                    : "the full set, " + count + " sheet" + (count == 1 ? "" : "s")));
            var wodSub = new StackPanel();
            wodSub.Children.Add(new TextBlock
            {
                Text = amount, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
            });
            wodSub.Children.Add(new TextBlock
            {
                Text = r.IsOwn
                    ? "a sheet that changed, a new one or one for a new purpose went up a letter; one reissued unchanged kept its own"
                    : (r.IsPartial
                    ? "a partial issue keeps its letter but does not move the set"
                    : (latest != null && latest.Id == r.Id
                        ? "the set is at Rev " + r.Rev
                        : "the set moved to Rev " + r.Rev)),
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap,
            });
            Hn.RowCell(this, t, "Went Out", wodSub);
            string note = NoteOf(r.Description);
            if (note.Length > 0) Hn.Row(this, t, "Note", note);
            // When the reply is owed and how long it has waited — shown while
            // it is still owed.
            if (!string.IsNullOrEmpty(r.ResponseDue) && string.IsNullOrEmpty(r.ResponseReceived))
                Hn.Row(this, t, "Reply Due", Iso.Short(r.ResponseDue)
                    + (r.WaitingDays >= 0 ? " · " + r.WaitingDays + " day" + (r.WaitingDays == 1 ? "" : "s") + ", no reply" : ""),
                    false, r.WaitingDays >= 0 ? "amber" : null);
            return Hn.Group(this, r.Label,
                r.IsOwn ? "each sheet its own letter" : (r.IsPartial ? "partial" : "full set"), null, t);
        }

        /// <summary>
        /// What went out at an issue: the issue's own record where it was kept,
        /// else the sheets now carrying its letter, else the names in its
        /// description.
        /// </summary>
        private Border WentOut(ProjectRevision r)
        {
            var items = new StackPanel { Margin = new Thickness(8, 6, 8, 4) };

            // The sheets, grouped by the drawing file they came from.
            int citedWos;
            var own = SheetOps.ReadIssueSheets(r.Id, out citedWos);
            var byFile = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            Action<string, string, string> add = (f, num, label) =>
            {
                List<string[]> list;
                // Sheets without a path are grouped under the empty key. Paths are matched
                // ignoring case, so two spellings of one file share a group. The order list keeps
                // files in first-seen order.
                if (!byFile.TryGetValue(f ?? "", out list))
                {
                    list = new List<string[]>(); byFile[f ?? ""] = list; order.Add(f ?? "");
                }
                list.Add(new[] { num, label });
            };
            string note;
            if (own != null)
            {
                string style = "stage+letter";
                try { style = SheetSet.LoadNaming().RevStyle; } catch { }
                foreach (var s in own)
                {
                    var ps = _sheets.Find(x => x.Id == s.Id);
                    // An empty stored letter falls back to the issue's letter. A null one also
                    // leaves off the letter suffix and the number's letter.
                    var rev = !string.IsNullOrEmpty(s.Rev) ? s.Rev : r.Rev;
                    var letter = s.Rev != null
                        ? "  · " + SheetRevs.Print(rev, s.Code ?? "", style) + (s.Kind == "reissued" ? " reissued" : "")
                        : "";
                    // Where the sheet stands now, when a later issue took it to
                    // another stage or a higher letter than it went out at here.
                    string now = null;
                    if (ps != null && !string.IsNullOrEmpty(ps.Rev)
                        && !string.Equals(ps.Rev, rev, StringComparison.OrdinalIgnoreCase))
                    {
                        // A sheet counts as out again when its stage differs from the one recorded
                        // or its letter ranks higher. RevValue ranks B = 2 below AA = 27, so a
                        // plain string compare would rank them wrongly.
                        bool later = ps.RevStage != (s.Code ?? ps.RevStage)
                                     || RevValue(ps.Rev) > RevValue(rev);
                        if (later) now = "  · out again at " + SheetRevs.Print(ps.Rev, ps.RevStage ?? "", style);
                    }
                    add(s.Path, s.Number + (s.Rev != null ? " " + SheetRevs.Print(rev, s.Code ?? "", style) : ""),
                        (string.IsNullOrEmpty(s.Number) ? "" : s.Number + "  ") + s.Title + letter + now);
                }
                note = "As recorded when " + r.Label + " went out · kept when the sheets go out again";
            }
            else
            {
            var names = SheetsOf(r);
            foreach (var nm in names)
            {
                string wos = string.IsNullOrEmpty(nm.IssuedNumber) ? nm.Number : nm.IssuedNumber;
                string title = string.IsNullOrEmpty(nm.IssuedTitle) ? nm.Title : nm.IssuedTitle;
                add(nm.Path, wos, (string.IsNullOrEmpty(wos) ? "" : wos + "  ") + title + (nm.MovedSinceIssue ? "  → now " + nm.Number : ""));
            }
            // When no sheet carries the letter any more, the names are read from the description.
            // They have no file, so they fall into the unnamed group.
            if (names.Count == 0)
                foreach (var nm in NamesIn(r.Description)) add("", nm, nm);
            // An empty byFile means neither the register nor the description named a sheet, so
            // only the count in the description remains.
            note = byFile.Count == 0
                ? "This issue is older than the record, and its sheets have gone out again since: only the count is known"
                : "Read from the register today · this issue is older than the record kept at each issue";
            }

            int total = 0;
            foreach (var f in order) total += byFile[f].Count;

            foreach (var f in order)
            {
                if (f.Length > 0)
                {
                    var head = new TextBlock { Margin = new Thickness(0, 2, 0, 3) };
                    head.Inlines.Add(new Run(Path.GetFileNameWithoutExtension(f))
                    {
                        FontFamily = new FontFamily("Consolas"), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk2"),
                    });
                    head.Inlines.Add(new Run(" · " + byFile[f].Count + " sheet" + (byFile[f].Count == 1 ? "" : "s"))
                    {
                        FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                    });
                    items.Children.Add(head);
                }
                var wp = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                foreach (var nm in byFile[f])
                {
                    var ch = Hn.Chip(this, nm[1], true);
                    ch.Margin = new Thickness(0, 0, 4, 4);
                    wp.Children.Add(ch);
                }
                items.Children.Add(wp);
            }
            items.Children.Add(new TextBlock
            {
                Text = note,
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 2, 0, 2),
                TextWrapping = TextWrapping.Wrap,
            });
            // The "in N drawings" part appears only when the first group has a file path. Names
            // read from a description never claim a drawing.
            return Hn.Group(this, "What Went Out",
                total + " sheet" + (total == 1 ? "" : "s")
                + (order.Count > 0 && order[0].Length > 0 ? " in " + order.Count + " drawing" + (order.Count == 1 ? "" : "s") : ""),
                null, items);
        }

        /// <summary>
        /// One draft per issue, made on first view and reused on every later render until the reply
        /// is logged. Render rebuilds every control, so the draft is the only place typed values
        /// survive.
        /// </summary>
        private Draft DraftOf(ProjectRevision r)
        {
            Draft d;
            if (_drafts.TryGetValue(r.Id, out d)) return d;
            d = new Draft
            {
                Outcome = string.IsNullOrEmpty(r.Outcome) ? Outcomes[1] : Outcome(r.Outcome),
                Dir = r.ReplyDir ?? "",
                When = string.IsNullOrEmpty(r.ResponseReceived) ? Iso.Short(Iso.Today()) : Iso.Short(r.ResponseReceived),
            };
            _drafts[r.Id] = d;
            return d;
        }

        private sealed class Draft
        {
            public string Outcome, Dir, When;
            // Whether the reply has been touched, as against sitting at the
            // defaults a window opens with — only then does the footer show
            // what still blocks logging it.
            public bool Touched;
        }

        private Border Reply(ProjectRevision r)
        {
            var d = DraftOf(r);
            var t = Hn.Table(this, 110);

            // The outcome.
            var pills = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            foreach (var o in Outcomes)
            {
                string s = o;
                var b = Hn.Pill(this, o, string.Equals(d.Outcome, o, StringComparison.Ordinal),
                    () => { d.Outcome = s; d.Touched = true; Render(); });
                b.Margin = new Thickness(0, 1, 4, 1);
                pills.Children.Add(b);
            }
            Hn.RowCell(this, t, "Outcome", pills);

            // Only the no-reply outcome is exempt from needing a folder. Every other outcome needs
            // one before it can be logged.
            bool isThread = d.Outcome != Outcomes[NoReply];
            var dirRow = new DockPanel { LastChildFill = true };
            var browse = Hn.BtnSmall(this, "Browse…", () =>
            {
                using (var fd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fd.Description = "The folder holding " + r.Label + "'s reply — the mail, the marked-up set";
                    fd.ShowNewFolderButton = true;
                    // Any failure setting a stored folder as the start is ignored, and the dialog
                    // opens where it would by default.
                    if (d.Dir.Length > 0)
                    { try { fd.SelectedPath = d.Dir; } catch { } }
                    else
                    {
                        var root = DialogStart.ProjectFolder();
                        if (root != null) fd.SelectedPath = root;
                    }
                    if (fd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    d.Dir = fd.SelectedPath ?? "";
                    d.Touched = true;
                    Render();
                }
            });
            browse.VerticalAlignment = VerticalAlignment.Center;
            browse.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right);
            dirRow.Children.Add(browse);
            // Open is offered only for a folder that exists now. A stored folder that has since
            // gone still shows its path.
            if (d.Dir.Length > 0 && System.IO.Directory.Exists(d.Dir))
            {
                string openDir = d.Dir;
                var open = Hn.BtnSmall(this, "Open", () => OpenFolder(openDir));
                open.VerticalAlignment = VerticalAlignment.Center;
                open.Margin = new Thickness(6, 0, 0, 0);
                DockPanel.SetDock(open, Dock.Right);
                dirRow.Children.Add(open);
            }
            var dirStack = new StackPanel();
            dirStack.Children.Add(new TextBlock
            {
                Text = !isThread ? "nothing to point at" : (d.Dir.Length == 0 ? "Not chosen yet" : d.Dir),
                FontSize = 11.5,
                FontFamily = d.Dir.Length > 0 && isThread ? new FontFamily("Consolas") : SystemFonts.MessageFontFamily,
                Foreground = !isThread ? Hn.Br(this, "HnInk3") : (d.Dir.Length == 0 ? Hn.Br(this, "HnDelta") : (Brush)Brushes.White),
                TextWrapping = TextWrapping.Wrap,
            });
            dirStack.Children.Add(new TextBlock
            {
                Text = isThread ? "the mail, the marked-up set · the record of why"
                                : "a closed issue with no reply has nothing to attach",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
            });
            dirRow.Children.Add(dirStack);
            Hn.RowCell(this, t, "Folder", dirRow);

            // The date it came in, typed the way a client says it. Read on every
            // keystroke, so what is logged is always what the box says.
            var when = new DockPanel { LastChildFill = true };
            var box = new TextBox
            {
                Text = d.When, Width = 90, Height = 22,
                FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 4, 0),
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                Foreground = Hn.Br(this, "HnInk"), BorderThickness = new Thickness(1),
            };
            DockPanel.SetDock(box, Dock.Left);
            when.Children.Add(box);
            _whenHint = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0), FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            };
            when.Children.Add(_whenHint);
            // Typing calls Gate, not Render. A render would rebuild this box mid-keystroke and
            // lose the caret.
            box.TextChanged += (sender, e) => { d.When = box.Text; d.Touched = true; Gate(r); };
            Hn.RowCell(this, t, "Received", when);

            return Hn.Group(this, "The Reply",
                !string.IsNullOrEmpty(r.ResponseReceived) ? "logged " + Iso.Short(r.ResponseReceived) : "any issue can take its reply", null, t);
        }

        private TextBlock _whenHint;

        // ----- the gate

        private void Gate(ProjectRevision r)
        {
            var d = DraftOf(r);
            // A null day marks the date as unreadable. It blocks logging ahead of the folder
            // check.
            string day = ParseDay(d.When);
            if (_whenHint != null)
            {
                _whenHint.Text = day != null ? "type it as you say it · 12 Sep, or 2026-09-12" : "does not read as a date · try 12 Sep, or 2026-09-12";
                _whenHint.Foreground = day != null ? Hn.Br(this, "HnInk3") : Hn.Br(this, "HnDelta");
            }
            bool already = !string.IsNullOrEmpty(r.ResponseReceived);
            LogBtn.Content = (already ? "Change the Reply to " : "Log the Reply to ") + r.Label;

            bool isThread = d.Outcome != Outcomes[NoReply];
            string why =
                day == null ? "The date does not read. Type 12 Sep, or 2026-09-12." :
                (isThread && d.Dir.Length == 0 ? "Choose the reply folder first: it is the record of why." : null);

            // Log_Click checks the same two conditions again, so the button's state is not the
            // only guard.
            LogBtn.IsEnabled = why == null;
            // The reason a disabled button shows, instead of leaving it dark.
            ToolTipService.SetShowOnDisabled(LogBtn, true);
            LogBtn.ToolTip = why;

            // An untouched draft shows the issue's status rather than a complaint, so opening an
            // issue is not met with an error.
            if (why != null && d.Touched) Foot("bad", why);
            else if (already) Foot("ok", r.Label + " · " + Outcome(r.Outcome) + " · received " + Iso.Short(r.ResponseReceived));
            else if (r.WaitingDays >= 0)
                Foot("amber", r.Label + " · " + r.WaitingDays + " day" + (r.WaitingDays == 1 ? "" : "s")
                    + ", no reply" + (string.IsNullOrEmpty(r.ResponseDue) ? "" : " · due " + Iso.Short(r.ResponseDue)));
            else Foot("ok", r.Label + " · no reply recorded");
        }

        private void Foot(string tone, string text)
        {
            FootLine.Text = text;
            FootDot.Fill = Hn.Br(this, tone == "ok" ? "HnOk" : (tone == "amber" ? "HnAmber" : "HnDelta"));
        }

        // ----- reading what an issue held, and saying what one is

        /// <summary>The sheets carrying an issue's letter.</summary>
        private List<ProjectSheet> SheetsOf(ProjectRevision r)
        {
            var by = new List<ProjectSheet>();
            foreach (var s in _sheets)
                if (string.Equals(s.Rev, r.Rev, StringComparison.OrdinalIgnoreCase)) by.Add(s);
            return by;
        }

        /// <summary>The 7 in "Rev D, full issue — 7 sheet(s) full", when there is one.</summary>
        private static int CountIn(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return 0;
            // For "— 7 sheet(s)", the scan runs back over the digits before " sheet(s)" and takes
            // "7". With no digits there, the substring is empty, TryParse fails and the result is
            // 0.
            int i = desc.IndexOf(" sheet(s)", StringComparison.Ordinal);
            if (i < 0) return 0;
            int s = i; while (s > 0 && char.IsDigit(desc[s - 1])) s--;
            int n;
            return int.TryParse(desc.Substring(s, i - s), out n) ? n : 0;
        }

        /// <summary>The sheets named in "Rev D, full issue — 7 sheet(s): L-101 DD, …".</summary>
        private static List<string> NamesIn(string desc)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(desc)) return names;
            int i = desc.IndexOf(" sheet(s): ", StringComparison.Ordinal);
            if (i < 0) return names;
            // 11 is the length of " sheet(s): ", so the remainder starts at the first name.
            string rest = desc.Substring(i + 11);
            // The list ends at " — ", where the note begins. Without it the list runs to the end.
            int end = rest.IndexOf(" — ", StringComparison.Ordinal);
            if (end >= 0) rest = rest.Substring(0, end);
            foreach (var part in rest.Split(','))
                if (part.Trim().Length > 0) names.Add(part.Trim());
            return names;
        }

        /// <summary>What the issue was given to say, after the counts.</summary>
        private static string NoteOf(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return "";
            // A description not in the generated "Full issue" or "Partial issue" form is all note.
            if (!desc.StartsWith("Full issue", StringComparison.Ordinal) &&
                !desc.StartsWith("Partial issue", StringComparison.Ordinal)) return desc;
            int i = desc.IndexOf(" sheet(s)", StringComparison.Ordinal);
            if (i < 0) return "";
            int dash = desc.IndexOf(" — ", i, StringComparison.Ordinal);
            // Adding 3 skips " — ". With no dash after the counts there is no note.
            return dash < 0 ? "" : desc.Substring(dash + 3).Trim();
        }

        private void OpenFolder(string dir)
        {
            try
            {
                if (System.IO.Directory.Exists(dir))
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                else
                    Foot("bad", "That folder is not there any more · " + dir);
            }
            catch (Exception ex) { Foot("bad", ex.Message); }
        }

        /// <summary>The leading letters of a rev as a number: A = 1 … Z = 26, AA = 27.</summary>
        private static int RevValue(string rev)
        {
            // Reading stops at the first character that is not a letter, so "C2" is 3 and "2C" is
            // 0. Null or blank gives 0.
            int v = 0;
            var s = (rev ?? "").Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = char.ToUpperInvariant(s[i]);
                if (c < 'A' || c > 'Z') break;
                // For "AA": 1, then 1 × 26 + 1 = 27. A long run of letters can overflow int.
                v = v * 26 + (c - 'A' + 1);
            }
            return v;
        }

        /// <summary>The supplied string as its ISO day, or null when it does not read as one.</summary>
        private static string ParseDay(string t)
        {
            t = (t ?? "").Trim();
            DateTime d;
            // The exact forms are tried first, then a general invariant parse. A form without a
            // year takes the current year. Every accepted date is stored as yyyy-MM-dd, so "12 Sep
            // 2026" becomes 2026-09-12.
            if (DateTime.TryParseExact(t,
                    new[] { "yyyy-MM-dd", "d MMM yyyy", "d MMM", "dd MMM", "d MMMM", "d MMMM yyyy" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return null;
        }

        // ----- the two actions that record anything

        private void Changed()
        {
            // A failing callback is noted and not rethrown, so the static event below is still
            // raised.
            if (_onChanged != null)
                try { _onChanged(); } catch (Exception ex) { Fault.Note("HistoryWindow onChanged", ex); }
            RaiseIssuesChanged();
        }

        internal static void RaiseIssuesChanged()
        {
            // The handler is copied to a local so it cannot become null between the check and the
            // call.
            var h = IssuesChanged;
            if (h != null) try { h(); } catch (Exception ex) { Fault.Note("HistoryWindow.IssuesChanged", ex); }
        }

        private void Log_Click(object sender, RoutedEventArgs e)
        {
            var r = Picked();
            if (r == null) return;
            var d = DraftOf(r);
            string day = ParseDay(d.When);
            bool isThread = d.Outcome != Outcomes[NoReply];
            // A failed check repaints the reason instead of logging.
            if (day == null || (isThread && d.Dir.Length == 0)) { Gate(r); return; }
            try
            {
                Db.SetRevisionResponse(r.Id, day, d.Outcome);
                // A no-reply outcome with an empty folder leaves any stored folder as it was. A
                // thread reply always writes its folder.
                if (isThread || d.Dir.Length > 0) Db.SetRevisionReplyDir(r.Id, d.Dir);
                // The draft is dropped so the next render builds a new one from what was stored.
                _drafts.Remove(r.Id);
                Refresh();
                Foot("ok", "Reply logged on " + r.Label + " · " + d.Outcome + " · " + Iso.Short(day)
                    + (d.Dir.Length > 0 ? " · " + Path.GetFileName(d.Dir.TrimEnd('\\', '/')) : ""));
                Changed();
            }
            catch (Exception ex) { Foot("bad", ex.Message); }
        }

        // ----- the rest of the issue's life, which belongs in the place it was issued from

        private void OpenSheets()
        {
            try
            {
                if (SheetsWindow.IsOpenFor(_p)) { SheetsWindow.Front(_p); return; }
                // Otherwise the palette turns to its Sheets view.
                var v = PluginEntry.View;
                if (v != null) v.ShowSheets();
            }
            catch (Exception ex) { Fault.Note("HistoryWindow — Open Sheets", ex); }
        }

        /// <summary>
        /// Withdraw a SENT issue. Only the newest may go — an issue sent after it
        /// would still stand over the sheets. Its sheets come back to the letters
        /// they carried before it.
        ///
        /// The letter itself stays burnt: the next issue is the one after it. Typing
        /// the letter (or the issue's number) to confirm is the guard.
        /// </summary>
        private void Withdraw(ProjectRevision r)
        {
            // Counted from the issue's own record of what it sent, one letter per
            // sheet where each sheet carries its own.
            string token = r.IsOwn ? (r.IssueNo > 0 ? r.IssueNo.ToString(CultureInfo.InvariantCulture) : r.Rev) : r.Rev;
            int count;
            string what;
            if (r.IsOwn)
            {
                // Only entries whose kind goes up a letter are counted and listed. A sheet
                // reissued unchanged spent no letter.
                var entries = (IssueSheetsRecord.Read(r.Id) ?? new List<IssueSheetsRecord.Entry>())
                    .Where(e => SheetRevs.GoesUp(e.Kind)).ToList();
                count = entries.Count;
                string style = "stage+letter";
                try { style = SheetSet.LoadNaming().RevStyle; } catch { }
                // At most six sheets are spelled out, and the rest are given as a count.
                var detail = string.Join(" · ", entries.Take(6).Select(e =>
                    e.Number + " " + SheetRevs.Print(e.Rev, e.Code ?? "", style)
                    + " burnt, back to " + (string.IsNullOrEmpty(e.PrevRev)
                        ? "new"
                        : SheetRevs.Print(e.PrevRev, e.PrevCode ?? "", style))));
                what = "Puts *" + count + " sheet" + (count == 1 ? "" : "s")
                    + "* back to the letters they carried before — their letters,"
                    + " numbers and titles. Each sent sheet's letter is burnt: its"
                    + " next is the one after (letters are never reused)." + (detail.Length > 0
                        ? " " + detail + (entries.Count > 6 ? " · and " + (entries.Count - 6) + " more" : "") + "."
                        : "")
                    + (string.IsNullOrEmpty(r.ResponseReceived) ? "" : " The logged reply goes with it.");
            }
            else
            {
                count = SheetsOf(r).Count;
                if (count == 0) count = CountIn(r.Description);
                // Read for the words only; the letter is not spent here.
                string next = Db.NextRev(_p.Id);
                what = "Rolls *" + count + " sheet" + (count == 1 ? "" : "s")
                    + "* stamped *" + r.Rev + "* back to what they said before — their letters, numbers and titles."
                    + " The letter *" + r.Rev + "* is burnt: the next issue will be *" + next + "*."
                    + (string.IsNullOrEmpty(r.ResponseReceived) ? "" : " The logged reply goes with it.");
            }

            var ask = new AskWindow(this, "Withdraw " + r.Label + "?",
                "Only the newest issue can be withdrawn. This cannot be undone with Ctrl+Z.",
                "Withdraw " + (r.IsOwn ? r.Label : r.Rev));
            ask.Para(what);

            // Type the letter to confirm — withdrawing burns a letter, so a
            // stray click must not be the whole answer. Gated below.
            var confirm = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var cwhat = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center };
            cwhat.Inlines.Add(new Run("type "));
            cwhat.Inlines.Add(new Run(token)
            { Foreground = Hn.Br(this, "HnDelta"), FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold });
            cwhat.Inlines.Add(new Run(" to confirm  "));
            confirm.Children.Add(cwhat);
            var box = new TextBox
            {
                Width = 44, Height = 22, FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                TextAlignment = TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnDelta"),
                Foreground = Hn.Br(this, "HnInk"),
            };
            string gate = r.IsOwn ? "Type the number " + token + " first." : "Type the letter " + token + " first.";
            // The typed token is trimmed and compared ignoring case, so "d" confirms Rev D.
            box.TextChanged += (sender, e) => ask.Gate(
                string.Equals(box.Text.Trim(), token, StringComparison.OrdinalIgnoreCase), gate);
            confirm.Children.Add(box);
            ask.Body.Children.Add(confirm);
            ask.Danger();
            // The confirm button starts blocked until the token is typed.
            ask.Gate(false, gate);
            ask.Loaded += (sender, e) => box.Focus();

            if (ask.ShowDialog() != true) return;
            try
            {
                // The issue is withdrawn through the project store. A failure leaves the draft,
                // pick and list as they were and shows the message.
                SheetOps.Withdraw(_p, r);
                _drafts.Remove(r.Id);
                // The pick is cleared because the withdrawn issue is gone, so Refresh chooses
                // afresh.
                _pick = null;
                Refresh();
                // The set's letter is read after Refresh, so it reflects the set without the
                // withdrawn issue.
                var live = Db.LatestFull(_revs);
                Foot("ok", r.IsOwn
                    ? r.Label + " withdrawn · " + count + " sheet" + (count == 1 ? "" : "s") + " back to their letters, each sent letter burnt"
                    : "Rev " + r.Rev + " withdrawn · the set is at Rev " + (live == null ? "—" : live.Rev) + " · " + r.Rev + " stays burnt");
                Changed();
            }
            catch (Exception ex) { Foot("bad", ex.Message); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
