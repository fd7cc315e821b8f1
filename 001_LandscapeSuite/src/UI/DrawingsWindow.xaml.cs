/*
 * A WPF window lists one project's drawings on the left and shows the picked drawing on a card on
 * the right. RenderList sorts the rows into folds: Needs a Look, then work files and sheet files
 * folded by category. Per-file facts are read one file per idle dispatcher pass and kept in _facts
 * and _stamp, and each repaint turns them into a RowInfo through Info. The card's settings are
 * held in _dirty and the _…W and _…Pick fields until SaveCard writes them, and LeaveCard asks
 * before any move that would drop them. The static _open keeps one window per project, and
 * SeatsChanged repaints it when another seat's ask changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AutoCad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    // The project's drawings, answering "what is in this project, where is each
    // one, and which sheets do these drawings put on the paper?".
    // Drawings are one row per drawing file, not one per layout; the card on the
    // right keeps a drawing's settings until Save.
    public partial class DrawingsWindow : Window
    {
        /// <summary>
        /// Cached asks and answers for the project file, read again when older than 3 seconds;
        /// setting _asks to null forces a fresh read on the next row.
        /// </summary>
        private List<SeatAsk.Ask> _asks;
        private List<SeatAsk.Answer> _answers;
        /// <summary>
        /// When _asks and _answers were last read; AskReading compares it with the clock.
        /// </summary>
        private DateTime _asksAt;
        /// <summary>
        /// Facts of the drawing on the card, read again each time RenderCard builds a new card;
        /// null when nothing is picked.
        /// </summary>
        private DrawingFacts _f;
        /// <summary>
        /// The drawing the card is built for, or null when the pick matches no listed drawing.
        /// </summary>
        private ProjectDrawing _d;
        /// <summary>
        /// While this is true, Mark ignores every pick, so _dirty and the Save button stay as they
        /// are.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Path the card was last built for. RenderCard keeps the card as it is when this matches
        /// the pick and edits are pending; setting it to null forces a rebuild.
        /// </summary>
        private string _cardPath;
        /// <summary>
        /// Static hook that ShowsGroup calls with "sheetfiles:relative:" and the drawing's path;
        /// when it is null, the user is told to type the command instead.
        /// </summary>
        public static Action<string> SheetFileDoor;
        /// <summary>
        /// Host of the Set Up Once table. PaintSetUp swaps its child so one setting can repaint
        /// without rebuilding the whole card.
        /// </summary>
        private Border _setUpHost;
        /// <summary>
        /// Pending scale denominator for the card; 0 means no scale waits for Save.
        /// </summary>
        private double _scaleW;
        /// <summary>
        /// Pending unit: null for no change, "follow" to follow the project, otherwise a short unit
        /// name such as "mm" or "ft".
        /// </summary>
        private string _unitW;
        /// <summary>
        /// True while a site frame pick waits for Save; with _siteFrameW null it means the kept
        /// frame is to be cleared.
        /// </summary>
        private bool _siteW;
        private HatchSite.Frame _siteFrameW;
        /// <summary>
        /// The key plan used to paint sheet pictures; _picKpRead records that it was tried once, so
        /// a failed load is not retried on every picture.
        /// </summary>
        private SheetSet.KeyPlan _picKp;
        private bool _picKpRead;
        private readonly Project _p;
        private readonly Action _changed;
        private readonly Func<List<CountRow>> _counts;
        private readonly Func<List<BlockDef>> _blocks;
        private readonly Func<List<Category>> _cats;
        /// <summary>
        /// Latest full revision of the project. Edited-after-issue checks, sheet states and chip
        /// words compare against it.
        /// </summary>
        private ProjectRevision _lastFull;
        /// <summary>
        /// Set in OnClosed; the idle read chain, ReadFacts and SeatsChanged stop once it is true.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// True while the idle read chain runs. Foot shows it, and LookNews ignores list passes
        /// made during it.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// Path of the picked row, compared case-insensitively; null means nothing is picked.
        /// </summary>
        private string _pick;
        /// <summary>
        /// The one open window. Open brings it forward for the same project and closes it for
        /// another.
        /// </summary>
        private static DrawingsWindow _open;
        /// <summary>
        /// Roster of people, cached by PeopleLines for 5 seconds and cleared by SeatsChanged.
        /// </summary>
        private List<People.Person> _people;
        private DateTime _peopleAt;
        /// <summary>
        /// Kind as stored and as picked on the card; when they differ, "Kind" sits in _dirty.
        /// </summary>
        private string _kindStored = "Plan";
        private string _kindPick = "Plan";
        /// <summary>
        /// Names of the pending settings, in the order they were picked. Save's label, the footer
        /// line and the Set Up Once count all come from it.
        /// </summary>
        private readonly List<string> _dirty = new List<string>();
        /// <summary>
        /// Text of the find box; a non-blank value filters the rows and keeps every fold with a
        /// match open.
        /// </summary>
        private string _q = "";
        private string _roleStored = "Work";
        private string _rolePick = "Work";
        /// <summary>
        /// Whether the drawing follows the project's unit as stored; ResetSetUp sets it and a
        /// pending _unitW overrides it.
        /// </summary>
        private bool _follow = true;
        /// <summary>
        /// Stored and picked category; an empty string means the category comes from the file name.
        /// </summary>
        private string _catStored = "";
        private string _catPick = "";
        private List<ProjectDrawing> _dwgs = new List<ProjectDrawing>();
        private List<ProjectSheet> _sheets = new List<ProjectSheet>();
        /// <summary>
        /// Project stamp read from each file, keyed case-insensitively by path; a path is absent
        /// until read or when its file carried no stamp.
        /// </summary>
        private readonly Dictionary<string, string> _stamp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths of the rows in the order they are on screen, rebuilt by RenderList through AddRow;
        /// the arrow keys walk it.
        /// </summary>
        private readonly List<string> _order = new List<string>();
        /// <summary>
        /// Decoded thumbnails shared by every window, keyed by the preview bytes; Thumb empties it
        /// whole once it holds more than 400 entries.
        /// </summary>
        private static readonly Dictionary<byte[], ImageSource> _thumbs = new Dictionary<byte[], ImageSource>();
        /// <summary>
        /// The _dirty names that belong to the Set Up Once table; PaintSetUp counts only these in
        /// its waiting line.
        /// </summary>
        private static readonly List<string> SetUpNames = new List<string> { "Scale", "Unit", "Kind", "Role", "Category", "Site Frame" };

        // ── The ask on a row: asking the seat that holds a drawing ───────
        // The band sits on the card under its head; the row carries only a
        // small button.
        private DrawingAsk.Reading AskReading(string path)
        {
            // No ask exists while multiple seats are off, or without a path or project; null here
            // means the row shows no ask button and no band.
            if (!ManySeats.On || string.IsNullOrEmpty(path) || _p == null) return null;
            try
            {
                string file = Db.ProjectFileOf(_p.Id);
                if (string.IsNullOrEmpty(file)) return null;
                // Two rows painted 2 seconds apart share one read of the asks; a row painted 4
                // seconds after the read triggers a new one.
                if (_asks == null || (DateTime.Now - _asksAt).TotalSeconds > 3)
                {
                    _asks = SeatAsk.Asks(file, null);
                    _answers = SeatAsk.Answers(file, null);
                    _asksAt = DateTime.Now;
                }
                // WhoWords reaches PeopleLines, which fills _people as a side effect, so ReadingOf
                // gets a roster even on the first row.
                if (_people == null) WhoWords(path);   // keeps a recent roster
                return DrawingAsk.ReadingOf(path, file, _people, _asks, _answers);
            }
            catch (Exception ex) { Fault.Note("Drawings — the ask for a drawing", ex); return null; }
        }

        // The small button that comes to the top of its own row.
        private UIElement AskPiece(RowInfo r)
        {
            if (r == null || r.AskR == null) return null;
            // When Asks is false the ask has already been made, so the row shows a grey "Asked ✓"
            // chip, and the card's band offers Take Back.
            if (!r.AskR.Asks)
            {
                var chip = ToneChip("Asked ✓", ChipTone.Grey);
                chip.Margin = new Thickness(0, 3, 0, 0);
                chip.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                return chip;
            }
            // The row's drawing is copied into a local so the click handler acts on this row even
            // after RowInfo objects are rebuilt.
            var d = r.D;
            var b = Hn.BtnSmall(this, r.AskR.Ask, () => AskForDrawing(d));
            b.Height = 20; b.FontSize = 10.5;
            b.Padding = new Thickness(8, 0, 8, 0);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            b.Margin = new Thickness(0, 3, 0, 0);
            b.ToolTip = r.AskR.HolderName + " sees your ask within about 10 s and answers Save and Close It, In 10 Minutes or Not Now; meanwhile you read it (LSASKDWG).";
            return b;
        }

        // The band across the card's full width.
        private UIElement AskBand(RowInfo r)
        {
            if (r == null || r.AskR == null) return null;
            var rd = r.AskR;
            // The reading's own card text wins; an empty card falls back to a sentence built from
            // the holder's first name and the short file name.
            string line = rd.Card.Length > 0 ? rd.Card :
                rd.HolderFirst + " can save and close " + rd.Short + " for you; meanwhile you read it.";

            var dp = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 6, 0, 0) };
            var d = r.D;
            // The same band either makes the ask or takes it back, chosen by whether an ask is
            // still open to make.
            var b = rd.Asks
                ? Hn.BtnSmall(this, rd.Ask, () => AskForDrawing(d))
                : Hn.BtnSmall(this, "Take Back My Ask", () => TakeBackDrawing(d));
            b.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            b.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(b, Dock.Right);
            dp.Children.Add(b);

            var tx = new TextBlock
            {
                Text = line, FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            dp.Children.Add(tx);
            return dp;
        }

        private void AskForDrawing(ProjectDrawing d)
        {
            if (_p == null || d == null) return;
            // AskFor reports through set whether the ask was recorded; that picks an ok or warn
            // tone for the footer.
            bool set; string words = DrawingAsk.AskFor(_p.Id, d.Path, out set);
            Say(words, set ? "ok" : "warn");
            // The same words are echoed to the plugin's view line; any failure there is ignored so
            // the ask still completes.
            try { var p = PluginEntry.View; if (p != null) p.SayLine("seat › " + words); } catch { }
            // Dropping the cached asks makes the next AskReading read them again, so the repaint
            // shows the new ask at once.
            _asks = null;
            RepaintAsks();
            try { ReadingStatusPane.Update(); } catch { }
        }

        private void TakeBackDrawing(ProjectDrawing d)
        {
            if (_p == null || d == null) return;
            string words = DrawingAsk.TakeBack(_p.Id, d.Path);
            Say(words, "ok");
            try { var p = PluginEntry.View; if (p != null) p.SayLine("seat › " + words); } catch { }
            _asks = null;
            RepaintAsks();
            try { ReadingStatusPane.Update(); } catch { }
        }

        // One repaint, same guard as the list's.
        private void RepaintAsks()
        {
            RenderList();
            // The card is rebuilt only when nothing is pending, so a repaint caused by a seat poll
            // never drops unsaved settings.
            if (_dirty.Count == 0) RenderCard();
        }

        // Hooked by the reading pane: listed rows repaint as a poll sees the ask.
        internal static void SeatsChanged()
        {
            var o = _open;
            // Does nothing when no window is open, it is closing, or it has no project.
            if (o == null || o._closed || o._p == null) return;
            try
            {
                o._asks = null; o._people = null;   // fresh sight at once, not in 5 s
                o.RepaintAsks();
            }
            catch (Exception ex) { Fault.Note("Drawings — repainted after the asks", ex); }
        }

        private void RenderCard()
        {
            // Picked looks the current _pick up in _dwgs; a pick no longer listed yields null and
            // the card shows a hint.
            ProjectDrawing next = Picked();
            if (next != null && _dirty.Count > 0
                && string.Equals(_cardPath, next.Path, StringComparison.OrdinalIgnoreCase))
            {
                // Repaint of the card a poll repainted — unsaved settings stay.
                return;
            }
            // Recording the path here lets the next repaint of the same drawing, with edits
            // pending, return early above.
            _cardPath = next == null ? null : next.Path;
            Right.Children.Clear();
            _d = next;
            if (_d == null)
            {
                _f = null;
                Right.Children.Add(new Border { Padding = new Thickness(10),
                    Child = Hn.Hint(this, _dwgs.Count == 0 ? "No drawing to show yet." : "Pick a drawing on the left.") });
                SaveBtn.IsEnabled = false;
                return;
            }
            // Any pending edits belong to the card being replaced; leaving them was already
            // confirmed through LeaveCard or the early return above.
            _dirty.Clear();
            // A read failure still builds a facts object carrying the error and whether the file
            // exists, so the card can be drawn from it.
            try { _f = DrawingFactsReader.Read(_d.Path); }
            catch (Exception ex) { Fault.Note("DrawingsWindow.Card read", ex); _f = new DrawingFacts { Path = _d.Path, Exists = File.Exists(_d.Path ?? ""), Error = ex.Message }; }
            // Pending picks are reset to the stored values of the newly picked drawing before the
            // Set Up Once table is painted.
            ResetSetUp();

            Right.Children.Add(CardHead());
            Right.Children.Add(StandsBand());
            var ask = RoleAsk();          // the ones that ask come first
            if (ask != null) { ((FrameworkElement)ask).Margin = new Thickness(0, 8, 0, 0); Right.Children.Add(ask); }

            // A sheet file gets What It Shows and Its Layouts; a work file gets Shown On instead.
            // A failed role check counts as a work file.
            bool sheet = false;
            try { sheet = DrawingRole.IsSheet(_d.Path); } catch { sheet = false; }
            if (sheet)
            {
                var shows = ShowsGroup();
                if (shows != null) { ((FrameworkElement)shows).Margin = new Thickness(0, 8, 0, 0); Right.Children.Add(shows); }
                var lays = LayoutsGroup();
                lays.Margin = new Thickness(0, 8, 0, 0);
                Right.Children.Add(lays);
            }
            else
            {
                var shown = ShownOnGroup();
                shown.Margin = new Thickness(0, 8, 0, 0);
                Right.Children.Add(shown);
            }
            var setUp = (FrameworkElement)SetUpGroup();
            setUp.Margin = new Thickness(0, 8, 0, 0);
            Right.Children.Add(setUp);
            // SyncSave runs last so the Save button and footer reflect the cleared _dirty and any
            // scale warning for this drawing.
            SyncSave();
        }

        // ── Its layouts: every layout this file holds, sheets first, then the
        //   ones that stand outside the set until they join ───────────────
        private Border LayoutsGroup()
        {
            // The file's sheets in the set, sorted by number and then layout name.
            var sheets = SheetsOf(_d);
            var the = new List<string>();
            var known = _f != null && _f.Layouts != null ? _f.Layouts : new List<string>();
            // Layouts read from the file that no sheet of the set names, matched
            // case-insensitively; with layouts A, B, C and one sheet on A, this leaves B and C.
            foreach (var l in known)
            {
                bool joined = false;
                foreach (var s in sheets)
                    if (string.Equals(s.Layout, l, StringComparison.OrdinalIgnoreCase)) { joined = true; break; }
                if (!joined) the.Add(l);
            }

            var body = new StackPanel();
            body.Children.Add(LayRow("Sheet", "Layout", "Since the Issue", null, true, null));
            var d = _d;   // the card is for one file; the buttons ask about THAT one
            foreach (var s in sheets)
            {
                var e = s;
                string ink;
                // SheetState gives the state text and the ink key the row colours it with.
                var state = SheetState(s, d, _f, out ink);
                var op = Hn.BtnSmall(this, "Open Here ▸", () => OpenOn(d, e.Layout));
                op.ToolTip = "Opens the drawing on this layout.";
                // Opening is offered only while the file is at its path.
                op.IsEnabled = !_d.Missing;
                // A blank sheet number shows as "not numbered" in amber.
                string num = string.IsNullOrWhiteSpace(s.Number) ? null : s.Number;
                body.Children.Add(LayRow(num ?? "not numbered",
                    string.IsNullOrEmpty(s.Title) ? s.Layout : s.Title,
                    state, ink, false, op, num == null ? "HnAmber" : null));
            }
            var block = SheetSet.OfficeTitleBlockName();
            foreach (var l in the)
            {
                var name = l;
                // LayoutJoinsSet decides which tooltip and state words the layout gets; both
                // variants still offer Add to the Set.
                bool noTb = !SheetSet.LayoutJoinsSet(l, _f, block);
                var add = Hn.BtnSmall(this, "Add to the Set", () => AddToSet(d, name));
                add.ToolTip = noTb
                    ? "It carries no office title block, so it did not join by itself. Add puts it in the set; Sheets numbers and titles it."
                    : "This layout joins the set; Sheets numbers and titles it.";
                body.Children.Add(LayRow("not a sheet", l,
                    noTb ? "no title block · stays out" : "not in the set", "HnInkOff", false, add, "HnInkOff"));
            }
            // The hint depends on whether the file exists: with it found but no layout read, it
            // says so; otherwise it points to Locate.
            if (sheets.Count == 0 && the.Count == 0)
                body.Children.Add(new Border { Padding = new Thickness(8, 6, 8, 6),
                    Child = Hn.Hint(this, _f != null && _f.Exists ? "No layout read from the file." : "The file is not at its path — Locate… it to read its layouts.") });
            // Two sheets and one other layout give "3 layouts · 2 sheets · Sheets numbers and
            // titles them".
            int n = sheets.Count + the.Count;
            return Hn.Group(this, "Its Layouts",
                n + " layout" + (n == 1 ? "" : "s") +
                " · " + sheets.Count + " sheet" + (sheets.Count == 1 ? "" : "s") + " · Sheets numbers and titles them",
                null, body);
        }

        /// <summary>
        /// Four fixed columns of 96, star, 150 and 104; the head row is shorter, smaller and grey,
        /// and the action, when given, sits right-aligned in the last column.
        /// </summary>
        private Border LayRow(string num, string title, string state, string stateInk, bool head, UIElement act, string numInk = null)
        {
            var grid = new Grid
            {
                Margin = new Thickness(8, 0, 8, 0),
                MinHeight = head ? 22 : 26,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            Func<string, string, bool, TextBlock> cell = (text, ink, mono) =>
            {
                var tb = new TextBlock
                {
                    Text = text ?? "", FontSize = head ? 10 : 11,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Hn.Br(this, head ? "HnInk3" : (ink ?? "HnInk")),
                };
                // Only the number column of a body row uses Consolas; the head stays in Segoe UI.
                tb.FontFamily = mono && !head ? new FontFamily("Consolas") : new FontFamily("Segoe UI");
                return tb;
            };
            var tNum = cell(num, numInk ?? "HnInk2", true); Grid.SetColumn(tNum, 0); grid.Children.Add(tNum);
            var tTitle = cell(title, "HnInk", false); Grid.SetColumn(tTitle, 1); grid.Children.Add(tTitle);
            var tState = cell(state, stateInk ?? "HnInk2", false); Grid.SetColumn(tState, 2); grid.Children.Add(tState);
            if (act != null)
            {
                var a = act as FrameworkElement;
                if (a != null) { a.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; a.VerticalAlignment = System.Windows.VerticalAlignment.Center; }
                Grid.SetColumn(act, 3);
                grid.Children.Add(act);
            }
            return new Border
            {
                Child = grid,
                Background = head ? Hn.Br(this, "HnPanel") : Brushes.Transparent,
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
            };
        }


        // ── A change waits for Save ──────────────────────────────────────
        // Picking a setting marks the row; the card's Save does the job.
        private void Mark(string what, bool on)
        {
            // A pick equal to the stored value calls this with on false, which clears the mark, so
            // picking back undoes a change.
            if (_busy) return;
            if (on) { if (!_dirty.Contains(what)) _dirty.Add(what); }
            else _dirty.Remove(what);
            SyncSave();
        }

        private void SyncSave()
        {
            // Save is enabled only with something pending and a drawing on the card.
            SaveBtn.IsEnabled = _dirty.Count > 0 && _d != null;
            // Three pending settings label the button "Save 3 Changes"; one or none leave it as
            // "Save".
            SaveBtn.Content = _dirty.Count > 1 ? "Save " + _dirty.Count + " Changes" : "Save";
            // Pending edits take the footer first; the scale warning below appears only on a clean
            // card.
            if (_dirty.Count > 0) { SayDirty(); return; }
            // A clean card still says when its scale cannot be acted on.
            if (_d == null || _d.Missing || _f == null || !_f.Exists) return;
            double t, a; ScaleFacts(out t, out a);
            // Pair compares the tags' typed denominator with AutoCAD's annotation scale; NotSet
            // and Disagree raise a footer warning, any other result leaves the footer as it is.
            double shown; var pair = SetUpOnce.Pair(t, a, out shown);
            if (pair == ScalePair.NotSet)
                Say("1 thing needs you on " + _d.FileName + " · Scale: tags cannot be sized", "warn");
            else if (pair == ScalePair.Disagree)
                Say("1 thing needs you on " + _d.FileName + " · Scale: the tags and AutoCAD's annotation scale disagree", "warn");
        }

        private void SayDirty()
        {
            if (_d == null) { return; }
            // With Scale and Unit pending this reads "2 changes on the file wait for Save · Scale
            // · Unit", in the order they were picked.
            Say(_dirty.Count + " change" + (_dirty.Count == 1 ? "" : "s") + " on " + _d.FileName + " wait for Save · " + string.Join(" · ", _dirty.ToArray()), "warn");
        }

        private List<string> CardChanges()
        {
            // A copy is handed out, so the close guard cannot change _dirty through it.
            return _d == null ? new List<string>() : new List<string>(_dirty);
        }

        // ── Turning the page: one pending card needs one decision ────────
        // Leaving asks once: save, throw the changes away, or keep editing.
        private void DropCard()
        {
            // Throwing changes away clears the marks and resets every pending pick to the stored
            // values.
            _dirty.Clear();
            ResetSetUp();
        }

        private bool LeaveCard()
        {
            // Nothing pending means the move goes ahead without asking.
            if (_dirty.Count == 0 || _d == null) return true;
            string when;
            string names = CloseGuard.NamesLine(_dirty, out when);
            var pick = Ask.Three(this, "Go On Without Saving?",
                CloseGuard.Sentence(_d.FileName, _dirty.Count), names,
                "Save and Go On", "Throw Them Away", "Keep Editing");
            // Keep Editing cancels the move and leaves the card and its picks untouched.
            if (pick == AskAnswer.Cancel) return false;
            if (pick == AskAnswer.Second) { DropCard(); return true; }
            // Save and Go On lets the move proceed only if the save left nothing pending.
            SaveCard();
            return _dirty.Count == 0;
        }

        private void Save_Click(object sender, RoutedEventArgs e) { SaveCard(); }

        private void SaveCard()
        {
            // With nothing pending there is nothing to write, and the list is not reloaded.
            if (_d == null || _dirty.Count == 0) return;
            var notes = new List<string>();
            string file = _d.FileName;

            // Kind and Role are saved through their own setters; each removes its mark even when
            // the save fails, and the failure goes into the notes.
            if (_dirty.Contains("Kind"))
            {
                try { DrawingKind.Set(_d.Path, _kindPick); _kindStored = _kindPick;
                      notes.Add("kind → " + _kindPick + (_kindPick == "Detail" ? " (it places on the kind table's Detail rows)" : "")); }
                catch (Exception ex) { notes.Add("kind NOT saved — " + ex.Message); }
                _dirty.Remove("Kind");
            }
            if (_dirty.Contains("Role"))
            {
                try { DrawingRole.Set(_d.Path, _rolePick); _roleStored = _rolePick;
                      notes.Add("role → " + _rolePick + (_rolePick == "Sheet" ? " (nothing is counted or drawn here; its xrefs are checked)" : "")); }
                catch (Exception ex) { notes.Add("role NOT saved — " + ex.Message); }
                _dirty.Remove("Role");
            }
            // Category and site frame handle their own marks and notes.
            SaveCategory(notes);
            SaveSite(notes);

            // What is left (unit, scale) is written into the drawing file itself.
            if (_dirty.Count > 0)
            {
                string projUnit = ThumbnailService.ProjectUnitName();
                string ackKey = ThumbnailService.UnitAckKeyFor(_d.Path);
                // A pending unit choice wins over the stored follow state; unitPick is set only
                // for an explicit unit, never for "follow".
                bool follow = _unitW != null ? _unitW == "follow" : _follow;
                string unitPick = _unitW != null && _unitW != "follow" ? _unitW : null;
                // The unit switch is kept as a setting under the drawing's key: "1" when it keeps
                // its own unit, empty to follow, written only when it differs from what is on.
                if (_dirty.Contains("Unit") && projUnit != null && ackKey != null)
                {
                    bool own = !follow;
                    try
                    {
                        if (ThumbnailService.UnitAckOn(_d.Path) != own)
                        {
                            Db.SetSetting(ackKey, own ? "1" : "");
                            notes.Add(own ? "keeps its own unit — noted" : "follows the project");
                        }
                    }
                    catch (Exception ex) { notes.Add("unit switch not saved — " + ex.Message); }
                }
                // The drawing-file edits run as one command, under the act lock.
                string path = _d.Path;
                // 0 means the scale was not touched, which skips the scale block inside the
                // command.
                double scalePick = _dirty.Contains("Scale") ? _scaleW : 0;
                // The lambda updates this facts object, so the card shows the written unit and
                // scale without reading the file again.
                var fd = _f;
                LandscapeSuite.Core.ActCommands.Run("LSDWGPROPS", () =>
                {
                    Autodesk.AutoCAD.ApplicationServices.Document doc = null;
                    try
                    {
                        // The drawing's open document is looked up by case-insensitive name; doc
                        // stays null when the file is not open in this session.
                        foreach (Autodesk.AutoCAD.ApplicationServices.Document g in AutoCad.DocumentManager) if (string.Equals(g.Name, path, StringComparison.OrdinalIgnoreCase)) { doc = g; break; }
                    }
                    catch { }
                    using (UndoGroup.ActLock(doc))
                    {
                        // The unit is written only when the drawing keeps its own unit, one was
                        // picked, and it differs from what the file declares.
                        if (!follow && unitPick != null && unitPick != fd.DeclaredUnit)
                        {
                            var set = Autodesk.AutoCAD.DatabaseServices.UnitsValue.Undefined;
                            // A name outside these five leaves the value Undefined, and nothing is
                            // written.
                            switch (unitPick)
                            {
                                case "mm": set = Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters; break;
                                case "cm": set = Autodesk.AutoCAD.DatabaseServices.UnitsValue.Centimeters; break;
                                case "m": set = Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters; break;
                                case "in": set = Autodesk.AutoCAD.DatabaseServices.UnitsValue.Inches; break;
                                case "ft": set = Autodesk.AutoCAD.DatabaseServices.UnitsValue.Feet; break;
                            }
                            if (set != Autodesk.AutoCAD.DatabaseServices.UnitsValue.Undefined)
                            {
                                string sv, werr;
                                if (LandscapeSuite.Core.DrawingFactsReader.SetDeclaredUnit(path, set, out sv, out werr))
                                {
                                    // On success the declared unit in the shared facts is updated
                                    // to match what was written.
                                    fd.DeclaredUnit = unitPick;
                                    notes.Add("unit → " + unitPick + " (" + sv + ")");
                                }
                                else notes.Add("unit NOT written — " + werr);
                            }
                        }
                        // Scale travels as a pair: the tags' denominator and AutoCAD's
                        // named annotation scale when the scale list has that ratio.
                        bool scaleToRestyle = false;
                        if (scalePick > 0)
                        {
                            // Rung gives the paper wording of the denominator used in the notes.
                            string paper = SetUpOnce.Rung(scalePick);
                            // The tags' denominator is written only when it really differs: with
                            // 200 stored and 250 picked, it is written and a tag restyle is due.
                            if (Math.Abs(Ink.TypedDenominator(path) - scalePick) > 1e-9)
                            { Ink.SetTypedDenominator(path, scalePick); notes.Add("scale → " + paper + " for the tags"); scaleToRestyle = true; }
                            // ListEntryFor finds the named annotation scale for that ratio in the
                            // file's scale list; null means the list lacks it, and the annotation
                            // scale is left alone.
                            string want = SetUpOnce.ListEntryFor(scalePick, fd.ScaleList);
                            if (want == null)
                                notes.Add("AutoCAD's scale list has no " + paper + " yet: its annotation scale stays " + (fd.CannoScale ?? "as it is"));
                            else if (!string.Equals(want, fd.CannoScale, StringComparison.Ordinal))
                            {
                                string sv, werr;
                                if (LandscapeSuite.Core.DrawingFactsReader.SetAnnoScale(path, want, out sv, out werr))
                                { fd.CannoScale = want; notes.Add("AutoCAD's annotation scale → " + want + " (" + sv + ")"); scaleToRestyle = true; }
                                else notes.Add("AutoCAD's annotation scale NOT written — " + werr);
                            }
                        }
                        // Tags are re-drawn only when a scale value was actually written above.
                        if (scaleToRestyle)
                        {
                            var front = AutoCad.DocumentManager.MdiActiveDocument;
                            bool inFront = false;
                            try
                            {
                                // The open document is compared by full path with the front one;
                                // any path error leaves inFront false.
                                inFront = doc != null && front != null &&
                                    string.Equals(System.IO.Path.GetFullPath(front.Name ?? ""), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
                            }
                            catch { }
                            // Tags are re-drawn now only when this drawing is in front; otherwise
                            // TagsMustFollow is raised and the note says when the re-draw happens.
                            if (inFront)
                            {
                                try
                                {
                                    int unused;
                                    int rt = CalloutPlacer.RestyleAll(out unused);
                                    // Twelve re-drawn tags with two unused gives "12 tag(s)
                                    // re-drawn at the new scale · 2 point at nothing, left for
                                    // Project Health".
                                    notes.Add(rt > 0
                                        ? rt + " tag(s) re-drawn at the new scale" + (unused > 0 ? " · " + unused + " point at nothing, left for Project Health" : "")
                                        : "no tags to re-draw");
                                }
                                catch (Exception ex) { Fault.Note("DrawingsWindow.autoRestyleOnScale", ex); notes.Add("tags NOT re-drawn — " + ex.Message); }
                            }
                            else
                            {
                                notes.Add(doc == null ? "tags re-draw when you open this drawing" : "tags re-draw when this drawing is the one in front of you");
                                TagsMustFollow = true;
                            }
                        }
                    }
                });
            }

            // After the writes the marks are cleared, the lists are read again, and _cardPath is
            // dropped so Render builds a fresh card.
            _dirty.Clear();
            _dwgs = Db.GetProjectDrawings(_p.Id);
            _sheets = Db.GetSheets(_p.Id);
            _cardPath = null;
            Render();
            Say("Saved " + file + (notes.Count > 0 ? " · " + string.Join(" · ", notes.ToArray()) : ""), "ok");
            // ReadFacts reads any listed path not yet in _facts, continuing the idle reads.
            ReadFacts();
            // The owner's change callback runs last; its exceptions are swallowed so the save
            // still reports.
            if (_changed != null) { try { _changed(); } catch { } }
        }

        // ── One seat's folds ─────────────────────────────────────────────
        // This machine's folds, kept under its own key.
        private HashSet<string> _folds;
        private HashSet<string> _lookSeen;   // the Needs a Look rows a poll has shown, per seat

        private static string Machine()
        {
            // The machine name keys this seat's folds; a null or failing name falls back to
            // "seat".
            try { return Environment.MachineName ?? "seat"; } catch { return "seat"; }
        }

        private void ReadFolds()
        {
            // Folds are read once per window; a failed read leaves every fold open and is noted.
            if (_folds != null) return;
            try { _folds = DrawingsFolds.Parse(Db.GetSetting(DrawingsFolds.FoldKey(Machine()))); }
            catch (Exception ex) { _folds = DrawingsFolds.Parse(null); Fault.Note("DrawingsWindow — the seat's folds were not read; all open", ex); }
            // The rows Needs a Look has already shown, kept under their own key; a failure starts
            // from an empty set.
            try { _lookSeen = DrawingsFolds.Parse(Db.GetSetting(DrawingsFolds.SeenKey(Machine()))); }
            catch { _lookSeen = DrawingsFolds.Parse(null); }
        }

        private void KeepFolds()
        {
            // Written only when the text differs from what is kept.
            try { Db.SetSettingIfChanged(DrawingsFolds.FoldKey(Machine()), DrawingsFolds.Write(_folds)); }
            catch (Exception ex) { Fault.Note("DrawingsWindow — the seat's folds were not kept", ex); }
        }

        // A find shows everything that has the word; the folds until you clear it.
        private void ToggleFold(string id)
        {
            // While a find is typed, fold clicks are ignored; text of only spaces counts as no
            // find.
            if (string.IsNullOrEmpty(id) || _q.Trim().Length > 0) return;
            ReadFolds();
            // Remove returns false when the id was not folded, so the click adds it: one call
            // folds or unfolds.
            if (!_folds.Remove(id)) _folds.Add(id);
            KeepFolds();
            RenderList();
        }

        // `Needs a Look` opens its fold by itself when a new row appears in it.
        private void LookNews(List<string> keys)
        {
            if (_reading || keys == null) return;     // the reading's own pass is not news
            ReadFolds();
            // When new rows appear in Needs a Look and that group was folded, it is unfolded and
            // the folds are saved.
            if (DrawingsFolds.LookOpensItself(_lookSeen, keys) && _folds.Remove("look"))
                KeepFolds();
            // The keys go through Write and Parse so they compare in the same form as the stored
            // set.
            var now = DrawingsFolds.Parse(DrawingsFolds.Write(keys));
            // An unchanged set is not written back.
            if (now.SetEquals(_lookSeen)) return;
            _lookSeen = now;
            try { Db.SetSettingIfChanged(DrawingsFolds.SeenKey(Machine()), DrawingsFolds.Write(keys)); }
            catch (Exception ex) { Fault.Note("DrawingsWindow — the rows Needs a Look showed were not kept", ex); }
        }

        // The project's drawing categories, in the order they are kept.
        private CatContext _tabCtx;

        private List<string> CatOrder()
        {
            if (_tabCtx == null) ReadTabContext();
            // Category names in stored order; null categories are skipped, null names become
            // empty, and any failure yields an empty order.
            try { return _tabCtx == null || _tabCtx.Cats == null ? new List<string>() : _tabCtx.Cats.Where(c2 => c2 != null).Select(c2 => c2.Name ?? "").ToList(); }
            catch { return new List<string>(); }
        }

        // ── The card's head: its picture, its name and its acts ──────────
        private UIElement CardHead()
        {
            // Info builds the same row facts the list uses, so the head and the row agree on
            // number, title and role.
            var r = Info(_d);
            var d = _d;
            var head = new DockPanel { LastChildFill = true, Height = 140 };
            var pic = new Border
            {
                Width = 220, Height = 140,
                Background = Hn.Br(this, "HnWindow"),
                BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
            };
            // A missing file shows a red "?" instead of a picture.
            if (_d.Missing)
            {
                pic.BorderBrush = Hn.Br(this, "HnDelta");
                pic.Child = new TextBlock { Text = "?", FontSize = 40, FontWeight = FontWeights.Bold,
                    Foreground = Hn.Br(this, "HnDelta"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            }
            else
            {
                // PictureOf returns null when there is neither a saved picture nor a sheet to draw
                // from.
                var img = PictureOf(_d.Path, 218, 138, Stretch.Uniform);
                pic.Child = img ?? new TextBlock { Text = "no saved picture", FontSize = 10.5,
                    Foreground = Hn.Br(this, "HnInk3"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            }
            string year = _f != null ? _f.FormatYear ?? "" : "";
            // The tooltip names the file's AutoCAD format year when the facts carry one.
            pic.ToolTip = year.Length == 0 ? "The drawing's own saved picture" : "Format: AutoCAD " + year;
            DockPanel.SetDock(pic, Dock.Left);
            head.Children.Add(pic);

            var side = new DockPanel { LastChildFill = false, Margin = new Thickness(14, 0, 0, 0) };
            var tag = new StackPanel { Orientation = Orientation.Horizontal, Height = 18, Margin = new Thickness(0, 2, 0, 0) };
            // The swatch appears only when a category resolves, from the card's stored category or
            // the file name.
            var cat = TabCatOf(_d).Cat;
            if (cat != null)
                tag.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
                    Background = HexBrush(cat.Colour), Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center });
            if (r.Number.Length > 0) tag.Children.Add(NumberChip(r.Number));
            tag.Children.Add(new TextBlock
            {
                Text = (cat == null ? "No Category" : cat.Name) + " · " + (r.Sheet ? "Sheet File" : "Work File"),
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk2"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            DockPanel.SetDock(tag, Dock.Top);
            side.Children.Add(tag);

            var title = new TextBlock
            {
                Text = r.Title, FontSize = 18, FontWeight = FontWeights.SemiBold,
                LineHeight = 22, MaxHeight = 44, TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 8, 0, 0),
                Foreground = Hn.Br(this, "HnInk"),
            };
            DockPanel.SetDock(title, Dock.Top);
            side.Children.Add(title);

            var name = new TextBlock
            {
                Text = _d.FileName, FontFamily = new FontFamily("Consolas"), FontSize = 10.5,
                Margin = new Thickness(0, 5, 0, 0), Foreground = Hn.Br(this, "HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = _d.Path,
            };
            DockPanel.SetDock(name, Dock.Top);
            side.Children.Add(name);

            var saved = new TextBlock
            {
                Text = SavedLine(), FontSize = 10.5, Margin = new Thickness(0, 3, 0, 0),
                Foreground = Hn.Br(this, "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis,
            };
            DockPanel.SetDock(saved, Dock.Top);
            side.Children.Add(saved);

            var acts = new StackPanel { Orientation = Orientation.Horizontal };
            // A missing file offers Locate in place of Open.
            if (_d.Missing) acts.Children.Add(Spaced(Hn.Btn(this, "Locate…", () => LocateNow(d))));
            else acts.Children.Add(Spaced(Hn.Btn(this, "Open", () => OpenOn(d, null))));
            var snap = Hn.Btn(this, "Take a Snapshot…", () => TakeSnapshot(d));
            snap.IsEnabled = !_d.Missing;
            acts.Children.Add(Spaced(snap));
            // Make the Sheet Files is offered only for a work file at its path.
            if (!r.Sheet && !_d.Missing)
                acts.Children.Add(Spaced(Hn.Btn(this, "Make the Sheet Files…", () => MakeSheetFilesFor(d))));
            // The button is declared first so its own click handler can hand it to MoreMenu as the
            // menu's anchor.
            Button more = null;
            more = Hn.Btn(this, "⋯", () => MoreMenu(d, more));
            more.MinWidth = 0;
            more.Padding = new Thickness(10, 0, 10, 0);
            more.ToolTip = "Change the Path… · Show in Explorer · Remove From the Project…";
            acts.Children.Add(more);
            DockPanel.SetDock(acts, Dock.Bottom);
            side.Children.Add(acts);
            head.Children.Add(side);
            return head;
        }

        private static Button Spaced(Button b)
        {
            b.MinWidth = 0;
            b.Margin = new Thickness(0, 0, 6, 0);
            return b;
        }

        // When it was saved and by whom, and who has it open.
        private string SavedLine()
        {
            // A missing file shows where the list expects it instead of save facts.
            if (_d.Missing) return "Not at " + _d.Path;
            if (_f == null) return "";
            string by = (_f.SavedBy ?? "").Trim();
            // A file stamped as saved today at 09:12 reads "Saved today 09:12", followed by " by "
            // and the saver when SavedBy is set.
            string saved = string.IsNullOrEmpty(_f.FileStamp) ? "" : "Saved " + ShortWhen(_f.FileStamp) + (by.Length > 0 ? " by " + by : "");
            string who = WhoWords(_d.Path);
            // Open state, in order: open in this session, another seat per the roster, the lock
            // holder's words, else closed.
            string open = _f.OpenHere ? "open here" : who != null ? who : _f.LockedElsewhere ? HeldWords(_d, _f) : "closed";
            return Join(saved, open);
        }

        private void MoreMenu(ProjectDrawing d, Button at)
        {
            var m = new ContextMenu();
            var path = new MenuItem { Header = "Change the Path…" };
            DropMenu.On(path, () => LocateNow(d));
            m.Items.Add(path);
            var show = new MenuItem { Header = "Show in Explorer", IsEnabled = !d.Missing };
            show.Click += (s, a) =>
            {
                // Explorer's /select argument opens the folder with the file selected.
                try { Process.Start("explorer.exe", "/select,\"" + d.Path + "\""); }
                catch (Exception ex) { Say("Explorer did not open: " + ex.Message, "warn"); }
            };
            m.Items.Add(show);
            m.Items.Add(new Separator());
            var rm = new MenuItem { Header = "Remove From the Project…" };
            DropMenu.On(rm, () => Remove(d));
            m.Items.Add(rm);
            try { DarkMenu.Apply(m, this); } catch { }
            m.PlacementTarget = at;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        }

        // A snapshot is a command: it runs in the drawing in front.
        private void TakeSnapshot(ProjectDrawing d)
        {
            if (d == null) return;
            try
            {
                var doc = AutoCad.DocumentManager.MdiActiveDocument;
                if (doc == null) { Say("Open a drawing first: a snapshot is taken by a command (LSSNAP)", "warn"); return; }
                // The drawing is handed to the snapshot UI before the command runs, so LSSNAP
                // knows which drawing to take.
                SnapshotUi.NextDrawing = d.Path;
                LandscapeSuite.Core.QueuedCommand.Mark();
                // The two leading ^C characters cancel any command in progress before LSSNAP
                // starts in the front drawing.
                doc.SendStringToExecute("\x3\x3_.LSSNAP ", true, false, true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow.TakeSnapshot", ex); Say("The snapshot was not taken: " + ex.Message, "bad"); }
        }

        // ── Where it stands: one band, its state and its act ─────────────
        private UIElement StandsBand()
        {
            // The band's words, colour and act come from the row state that Info computes for the
            // card's drawing.
            var w = Info(_d);
            string status, aside, reply;
            int shows = w.Showing;
            string forPaper = _p == null ? "" : _p.Code;
            switch (w.State)
            {
                case DwgState.NotAtPath:
                    reply = "red";
                    status = "Not at Its Path · the file is not where the list says";
                    aside = "Locate… points the list at it (saved at once); nothing is searched for you.";
                    break;
                case DwgState.OtherProject:
                    reply = "red";
                    status = "Stamped for Another Project · its stamp names another project";
                    aside = "Move It Here… asks first, then moves it to " + forPaper + "; its counts leave the other project.";
                    break;
                case DwgState.NotStamped:
                    reply = "amber";
                    status = "Not Stamped · on the list, never opened since it was added";
                    aside = "Open & Stamp opens it; the stamp is written on its next save.";
                    break;
                // On No Sheet is normal for a work file and shows as Ready; for a sheet file it is
                // amber, with Add to the Set suggested.
                case DwgState.OnNoSheet:
                    if (!w.Sheet) { reply = "ok"; status = "Ready" + (_f != null && _f.OpenHere ? " · open here" : "") + " · stamped " + forPaper + " · no sheet yet"; aside = ""; }
                    else { reply = "amber"; status = "On No Sheet · stamped " + forPaper + " · no sheet shows it yet"; aside = "Its own layouts can join the set: Add to the Set."; }
                    break;
                case DwgState.OpenElsewhere:
                    reply = "grey"; status = w.Chip + " · read only here";
                    aside = "Read only here until it is closed there; Set Up Once still edits the project's facts.";
                    break;
                case DwgState.ReadOnly:
                    reply = "grey"; status = "Read Only · the file cannot be written";
                    aside = "Nothing is written into it: no stamp; it stays on the list.";
                    break;
                case DwgState.ChangedSinceIssue:
                    reply = "amber"; status = w.Chip + " · something changed after the issue";
                    aside = "It goes at its next letter when you issue.";
                    break;
                default:
                    reply = "ok";
                    if (_f == null) { status = "Reading the file…"; aside = ""; }
                    else
                    {
                        status = "Ready" + (_f.OpenHere ? " · open here" : "") + " · stamped " + forPaper + " · " +
                                 (w.Sheet ? "a sheet file in the set" : "shown on " + shows + " sheet" + (shows == 1 ? "" : "s"));
                        aside = "";
                    }
                    break;
            }
            // red, amber and grey map to their ink keys; every other reply uses the ok colour.
            Brush st = reply == "red" ? Hn.Br(this, "HnDelta")
                     : reply == "amber" ? Hn.Br(this, "HnAmber")
                     : reply == "grey" ? Hn.Br(this, "HnInk3") : Hn.Br(this, "HnOk");
            var band = new DockPanel { LastChildFill = true };
            var dot = new Ellipse { Width = 6, Height = 6, Fill = st, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 9, 0) };
            DockPanel.SetDock(dot, Dock.Left);
            band.Children.Add(dot);
            // An act button appears only when the state has one; DoAct acts on the same RowInfo.
            if (w.Act.Length > 0)
            {
                var rr = w;
                var act = Hn.BtnSmall(this, w.Act, () => DoAct(rr));
                act.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                act.Margin = new Thickness(10, 0, 0, 0);
                DockPanel.SetDock(act, Dock.Right);
                band.Children.Add(act);
            }
            var words = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            words.Children.Add(new TextBlock { Text = status, FontSize = 12, Foreground = Hn.Br(this, "HnInk"), TextWrapping = TextWrapping.Wrap });
            if (aside.Length > 0)
                words.Children.Add(new TextBlock { Text = aside, FontSize = 10.5, Margin = new Thickness(0, 2, 0, 0), Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap });
            // When someone else holds the file, the ask band sits under the words.
            var who = AskBand(w);
            if (who != null) words.Children.Add(who);
            band.Children.Add(words);
            // A grey state uses the panel ground and divider; every other tone draws its colour as
            // the border over a 14% tint of the sunken ground.
            return new Border
            {
                Child = band, MinHeight = 34,
                Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(11, 8, 10, 8),
                CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1),
                BorderBrush = reply == "grey" ? Hn.Br(this, "HnDivider") : st,
                Background = reply == "grey" ? Hn.Br(this, "HnPanel") : Tint(st, Hn.Br(this, "HnSunken"), 0.14),
            };
        }

        private string ShowsLine(DrawingFacts f)
        {
            // No xrefs gives "Sheet · "; the first unfound xref is named alone; otherwise every
            // xref name is listed.
            if (f == null || f.Xrefs == null || f.Xrefs.Count == 0) return "Sheet · ";
            foreach (var x in f.Xrefs) if (x != null && !x.Found) return x.Name + " not found · ";
            var names = new System.Collections.Generic.List<string>();
            foreach (var x in f.Xrefs) if (x != null) names.Add(x.Name);
            return "shows " + string.Join(" · ", names.ToArray()) + " · ";
        }

        private static string Saved(string path)
        {
            // Last write time as "d MMM HH:mm"; a failure reads "up to date".
            try { return "saved " + File.GetLastWriteTime(path).ToString("d MMM HH:mm", CultureInfo.InvariantCulture); }
            catch { return "up to date"; }
        }

        private Border ShownOnGroup()
        {
            var body = new StackPanel();
            // The set's sheets that show this work file, from the sheet index; empty until the
            // index is read.
            var cards = ShownOnNow(_d.Path);
            int here = 0;
            foreach (var c in cards)
            {
                var this2 = c;
                LandscapeSuite.Data.ProjectSheet my = null;
                // A sheet entry is matched to a project sheet by the same file and a
                // case-insensitive, trimmed layout name, to find its revision.
                foreach (var s in _sheets)
                    if (s != null && DrawingPath.Same(s.Path, c.File)
                        && string.Equals((s.Layout ?? "").Trim(), (c.Layout ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    { my = s; break; }
                string state = my != null && !string.IsNullOrEmpty(my.Rev) ? "Rev " + Letter(my) : "Not Issued";
                // here counts only the matched sheets that carry a revision, for the group's
                // issued count.
                if (my != null && !string.IsNullOrEmpty(my.Rev)) here++;
                var op = Hn.BtnSmall(this, "Open ▸",
                    () => { bool ok; Say(SheetOps.OpenOn(this2.File, this2.Layout, out ok), ok ? "ok" : "warn"); });
                op.Height = 18; op.FontSize = 10.5;
                op.Padding = new Thickness(7, 0, 7, 0);
                body.Children.Add(ShownRow(c.File, c.Label,
                    string.IsNullOrWhiteSpace(c.Title) ? DrawingsList.PlainTitle(c.File) : c.Title,
                    c.Layout, state, op));
            }

            // Its own sheets, beside the sheet files that show it.
            var own = SheetsOf(_d);
            var d = _d;
            foreach (var s in own)
            {
                var sheet = s;
                var op = Hn.BtnSmall(this, "Open ▸", () => OpenOn(d, sheet.Layout));
                op.Height = 18; op.FontSize = 10.5;
                op.Padding = new Thickness(7, 0, 7, 0);
                body.Children.Add(ShownRow(_d.Path,
                    string.IsNullOrWhiteSpace(s.Number) ? s.Layout : s.Number,
                    string.IsNullOrEmpty(s.Title) ? s.Layout : s.Title,
                    s.Layout + " · its own",
                    string.IsNullOrEmpty(s.Rev) ? "Not Issued" : "Rev " + Letter(s),
                    op));
            }

            if (body.Children.Count == 0)
            {
                // Quiet while the sheet files are still being read: empty at
                // first is a state, not a finding.
                var why = new StackPanel();
                why.Children.Add(Hn.Hint(this, _d.Missing ? "Its sheets are read when the file is found again." :
                    (_index == null ? "Reading the sheet files…" : "No sheet file shows it yet. Make the Sheet Files puts it on sheets.")));
                // The Make button is offered only once the index is read and the file is at its
                // path.
                if (!_d.Missing && _index != null)
                {
                    var mk = Hn.BtnSmall(this, "Make the Sheet Files…", () => MakeSheetFilesFor(d));
                    mk.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    mk.Margin = new Thickness(0, 6, 0, 0);
                    why.Children.Add(mk);
                }
                body.Children.Add(new Border { Padding = new Thickness(10, 6, 10, 6), Child = why });
            }
            int n = cards.Count + own.Count;
            // Three sheets with one issued read "3 sheets · 1 issued"; none shows "on no sheet"
            // with an amber group.
            string no = n == 0 ? "on no sheet"
                : n + " sheet" + (n == 1 ? "" : "s") + (here == 0 ? " · none issued yet" : " · " + here + " issued");
            return Hn.Group(this, "Shown On", no, n == 0 ? "amber" : null, body);
        }

        private Border ShownRow(string file, string num, string title, string cut, string state, UIElement act)
        {
            // Six columns: a small picture, the number, the title, the layout, the state and the
            // act.
            var grid = new Grid { Height = 24 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            var thumb = new Border
            {
                Width = 28, Height = 18, Margin = new Thickness(8, 0, 0, 0),
                Background = Hn.Br(this, "HnWindow"),
                BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1),
            };
            thumb.Child = PictureOf(file, 26, 16, Stretch.Uniform);
            grid.Children.Add(thumb);
            Func<string, string, int, bool, TextBlock> cell = (t, ink, c, mono) =>
            {
                var tb = new TextBlock { Text = t ?? "", FontSize = mono ? 10.5 : 11.5,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Hn.Br(this, ink) };
                if (mono) { tb.FontFamily = new FontFamily("Consolas"); tb.FontWeight = FontWeights.Bold; }
                Grid.SetColumn(tb, c);
                return tb;
            };
            grid.Children.Add(cell(num, "HnInk", 1, true));
            grid.Children.Add(cell(title, "HnInk", 2, false));
            var cu = cell(cut, "HnInk3", 3, false); cu.FontSize = 10.5;
            grid.Children.Add(cu);
            var st = cell(state, "HnInk2", 4, false);
            st.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            st.Margin = new Thickness(0, 0, 10, 0);
            grid.Children.Add(st);
            var ac = act as FrameworkElement;
            if (ac != null)
            {
                ac.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                ac.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                ac.Margin = new Thickness(0, 0, 6, 0);
                Grid.SetColumn(ac, 5);
                grid.Children.Add(ac);
            }
            return new Border
            {
                Child = grid,
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
            };
        }

        private void RenderList()
        {
            // The walk order is rebuilt together with the rows, so the arrow keys follow what the
            // screen shows.
            Rows.Children.Clear();
            _order.Clear();
            // The category context is read on every list paint, so category edits appear at once.
            ReadTabContext();
            if (_p == null) { return; }
            if (_dwgs.Count == 0)
            {
                Rows.Children.Add(new Border { Padding = new Thickness(10),
                    Child = Hn.Hint(this, "No drawings in this project yet: ＋ Add Drawings above. Their layouts are read as they join; the set is made in Sheets ▸.") });
                return;
            }
            ReadFolds();
            // norm collects Needs a Look rows, paper collects work files and pile collects sheet
            // files.
            var norm = new List<RowInfo>();
            var paper = new List<RowInfo>();
            var pile = new List<RowInfo>();       // NeedsALook · WorkFiles · SheetFiles
            var lookKeys = new List<string>();    // what a poll may listen on
            foreach (var d in _dwgs)
            {
                if (d == null) { continue; }
                var r = Info(d);
                var gr = DrawingsList.GroupOf(r.State, r.Sheet);
                // Look keys are taken before the find filter, so a find cannot hide a new Needs a
                // Look row from LookNews.
                if (gr == DwgGroup.NeedsALook)
                    lookKeys.Add(DrawingsFolds.LookRowKey(d.Path, r.State));
                // A row fits when any of number, title, file name, fact line, chip or category
                // matches the find.
                bool fits = DrawingsList.Matches(_q, new[] { r.Number, r.Title, d.FileName, r.Facts, r.Chip, r.Cat });
                if (!fits) continue;
                (gr == DwgGroup.NeedsALook ? norm : (gr == DwgGroup.SheetFiles ? pile : paper)).Add(r);
            }
            LookNews(lookKeys);                    // a new file opens its group unasked
            // Needs a Look rows sort by the rank of their state, and rows of equal rank keep the
            // list's order.
            var look = norm.Select((x, i) => new { r = x, i })
                .OrderBy(x => DrawingsList.LookRank(x.r.State)).ThenBy(x => x.i)
                .Select(x => x.r).ToList();
            foreach (var g2 in DrawingsList.GroupsShown(look.Count, paper.Count, pile.Count))
            {
                string id = DrawingsFolds.SectionOf(g2);
                var bucket = g2 == DwgGroup.NeedsALook ? look : (g2 == DwgGroup.WorkFiles ? paper : pile);
                // Shut takes the find text into account, so a find can open a folded group.
                bool shut = DrawingsFolds.Shut(_folds, id, _q);
                Rows.Children.Add(GroupHead(DrawingsList.GroupWords(g2), bucket.Count, g2 == DwgGroup.NeedsALook, id, shut));
                if (shut) continue;
                if (g2 == DwgGroup.NeedsALook)    // one list, not folded by category
                {
                    foreach (var r2 in bucket) AddRow(r2);
                    continue;
                }
                // The other groups are folded again by category, in the kept category order.
                foreach (var bucket3 in DrawingsFolds.ByCategory(bucket, (RowInfo x) => x.Cat, CatOrder()))
                {
                    string cid = DrawingsFolds.Id(id, bucket3.Key);
                    bool catShut = DrawingsFolds.Shut(_folds, cid, _q);
                    // The category head takes its colour from its first row.
                    Rows.Children.Add(CatHead(bucket3.Key, bucket3.Value.Count > 0 ? bucket3.Value[0].CatColour : null,
                        bucket3.Value.Count, cid, catShut));
                    if (!catShut) foreach (var inCat in bucket3.Value) AddRow(inCat);
                }
            }
            // The drawing list is not empty here, so an empty pane means the find matched no row.
            if (Rows.Children.Count == 0)
                Rows.Children.Add(new Border
                {
                    Padding = new Thickness(12, 14, 12, 14),
                    Child = Hn.Hint(this, "No drawing has \"" + _q.Trim() + "\" in its title or file name · Esc clears the find"),
                });
        }

        // One row and its place in the walk. Order is what the screen shows.
        private void AddRow(RowInfo r)
        {
            // Only rows that are actually shown join the walk, so the arrow keys skip folded rows.
            _order.Add(r.D.Path);
            Rows.Children.Add(DrawingRow(r));
        }

        private Border GroupHead(string text, int n, bool look, string id, bool shut)
        {
            var dp = new DockPanel { LastChildFill = true, Margin = new Thickness(8, 0, 10, 0) };
            var arrow = new TextBlock
            {
                Text = shut ? "▸" : "▾", Width = 14, FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            DockPanel.SetDock(arrow, Dock.Left);
            dp.Children.Add(arrow);
            var cn = new TextBlock
            {
                Text = n.ToString(), FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            DockPanel.SetDock(cn, Dock.Right);
            dp.Children.Add(cn);
            dp.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = look ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            var b = new Border
            {
                Child = dp, Height = 24,
                Background = Hn.Br(this, "HnHeader"),
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = _q.Trim().Length > 0 ? "Every fold holding a match is open while you find · Esc clears the find" : (shut ? "Open " + text : "Fold " + text),
            };
            // The click folds or unfolds this group under its id; ToggleFold ignores it while a
            // find is typed.
            b.MouseLeftButtonUp += (sender, e) => ToggleFold(id);
            return b;
        }

        // An inner fold, named by its drawing category and coloured by that
        // category's own chip; open while a find has a match inside.
        private Border CatHead(string name, string colour, int n, string id, bool shut)
        {
            var dp = new DockPanel { LastChildFill = true, Margin = new Thickness(18, 0, 10, 0) };
            var arrow = new TextBlock
            {
                Text = shut ? "▸" : "▾", Width = 14, FontSize = 10, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            DockPanel.SetDock(arrow, Dock.Left);
            dp.Children.Add(arrow);
            // The "No Category" fold gets an empty outlined swatch instead of a colour.
            bool none = string.Equals(name, "No Category", StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 10, Height = 10, Margin = new Thickness(0, 0, 7, 0), CornerRadius = new CornerRadius(2),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = none || string.IsNullOrEmpty(colour) ? System.Windows.Media.Brushes.Transparent : HexBrush(colour),
                BorderBrush = Hn.Br(this, "HnDivider"),
                BorderThickness = new Thickness(none ? 1 : 0),
            };
            DockPanel.SetDock(swatch, Dock.Left);
            dp.Children.Add(swatch);
            var cn = new TextBlock
            {
                Text = n.ToString(), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            DockPanel.SetDock(cn, Dock.Right);
            dp.Children.Add(cn);
            dp.Children.Add(new TextBlock
            {
                Text = name, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk2"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var b = new Border
            {
                Child = dp, Height = 22,
                Background = Hn.Br(this, "HnPanel"),
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = _q.Trim().Length > 0 ? "Every fold holding a match is open while you find · Esc clears the find"
                    : (shut ? "Open " + name : "Fold " + name),
            };
            b.MouseLeftButtonUp += (sender, e) => ToggleFold(id);
            return b;
        }

        // Every fact of one row, gathered once per repaint.
        private readonly Dictionary<string, DrawingFacts> _facts = new Dictionary<string, DrawingFacts>(StringComparer.OrdinalIgnoreCase);
        // One scan of the sheet files, reused for every row in the repaint.
        private List<SheetEntry> _index;

        private RowInfo Info(ProjectDrawing d)
        {
            var r = new RowInfo { D = d };
            DrawingFacts f;
            // f stays null until the idle reads reach this path.
            _facts.TryGetValue(d.Path ?? "", out f);
            string stamp;
            if (!_stamp.TryGetValue(d.Path ?? "", out stamp)) stamp = null;
            // Read means the facts exist, the file was found and no error was recorded.
            r.Read = f != null && f.Exists && f.Error == null;
            try { r.Sheet = DrawingRole.IsSheet(d.Path); } catch { r.Sheet = false; }
            var held = SheetsOf(d);
            // Holds is the number of its own sheets, counted only for a sheet file.
            r.Holds = r.Sheet ? held.Count : 0;                 // the drawings this sheet file draws
            // Only a work file counts sheets that show it; a sheet file's Showing is its own
            // sheets alone.
            int shown = r.Sheet ? 0 : ShownOnCount(d);   // the sheets that put it on paper
            // A work file with no own sheets shown on two sheet files gets Showing = 0 + 2 = 2.
            r.Showing = held.Count + shown;
            bool readOnly = false;
            if (r.Read) { try { readOnly = ReadOnlyDrawing.Is(false, d.Path); } catch { readOnly = false; } }
            bool edited = false;
            try { edited = EditedAfterIssue(d, f); } catch { edited = false; }
            // A missing file counts as read here, so it goes to Not at Its Path and not to a
            // reading state.
            r.State = DrawingsList.StateOf(d.Missing, stamp, _p.Id,
                f != null && f.LockedElsewhere, readOnly, r.Read || d.Missing, r.Showing, edited);
            // A file this seat could NOT read is not "on no sheet": saying so
            // would compare nothing. The state is Ready.
            if (!r.Read && !d.Missing && r.State == DwgState.OnNoSheet)
                r.State = DwgState.Ready;
            // A file held elsewhere gets the holder's words; other states take chip words, which
            // may name the last full revision.
            r.Chip = r.State == DwgState.OpenElsewhere ? HeldWords(d, f)
                : DrawingsList.ChipWords(r.State, r.Sheet, _lastFull == null ? null : _lastFull.Label);
            r.Act = DrawingsList.ActWords(r.State, r.Sheet);
            // SplitName splits the file name into its number and title parts.
            var ds = DrawingsList.SplitName(d.FileName);
            r.Number = ds[0]; r.Title = ds[1];
            // A sheet file with no number in its name borrows the number of its first sheet.
            if (r.Sheet && held.Count > 0 && !string.IsNullOrWhiteSpace(held[0].Number) && r.Number.Length == 0)
                r.Number = held[0].Number.Trim();
            var ch = TabCatOf(d).Cat;
            r.Cat = ch != null ? ch.Name ?? "" : "";
            r.CatColour = ch != null ? ch.Colour : null;
            // Rows outside the category folds carry their category on the fact line.
            string cat = DrawingsList.GroupOf(r.State, r.Sheet) == DwgGroup.NeedsALook ? r.Cat : "";
            string saved = f == null || string.IsNullOrEmpty(f.FileStamp) ? "" : "Saved " + ShortWhen(f.FileStamp);
            switch (r.State)
            {
                case DwgState.NotAtPath:
                    string dir = "";
                    // The folder is shown as its last two parts; the hover gives the full folder.
                    try { dir = System.IO.Path.GetDirectoryName(d.Path) ?? ""; } catch { dir = ""; }
                    r.Facts = Join("last seen in " + DrawingsList.LastTwoFolders(dir), cat);
                    r.FactsHover = "last seen at " + dir + "\\";
                    break;
                case DwgState.OtherProject:
                    r.Facts = "its stamp names another project · moving it asks first";
                    break;
                case DwgState.NotStamped:
                    r.Facts = Join(saved, "on no project yet");
                    break;
                case DwgState.OpenElsewhere:
                    r.Facts = r.Chip + " · read only here";
                    break;
                case DwgState.ReadOnly:
                    r.Facts = "the file is read-only · nothing is written into it";
                    break;
                case DwgState.OnNoSheet:
                    if (!r.Sheet)
                        r.Facts = Join(f != null && f.OpenHere ? "In front" : "", saved, "Work File", cat);
                    else
                    {
                        // Counts layouts other than Model: a file with Model and two named layouts
                        // gives "2 layouts".
                        int laid = f == null || f.Layouts == null ? 0 : f.Layouts.Count(l => !string.Equals(l, "Model", StringComparison.OrdinalIgnoreCase));
                        r.Facts = Join(saved, r.Sheet ? "Sheet File" : "Work File",
                            laid + " layout" + (laid == 1 ? "" : "s"));
                    }
                    break;
                default:
                    if (f == null) { r.Facts = "reading the file…"; }
                    else if (r.Sheet)
                        r.Facts = Join(ShowsWords(f), cat);
                    else
                        r.Facts = Join(f.OpenHere ? "In front" : "", saved, "Work File", cat);
                    break;
            }
            // Another seat in the file puts its words first on the line; for a file held elsewhere
            // they replace the line.
            string who = WhoWords(d.Path);
            if (who != null)
                r.Facts = r.State == DwgState.OpenElsewhere ? who + " · read only here" : Join(who, r.Facts);
            // The ask reading is made only when someone else is in the file.
            r.AskR = who == null ? null : AskReading(d.Path);
            if (r.AskR != null && r.AskR.Card.Length > 0) r.Facts = r.AskR.Card;   // the asker sees themselves
            // The right-hand fact is set for a readable Ready row, or for the quiet no-sheet case;
            // otherwise it stays empty.
            if (r.State == DwgState.Ready && r.Read)
                r.Fact = r.Sheet ? SheetFileFact(held) : DrawingsList.SheetsFact(r.Showing);
            else if (DrawingsList.QuietNoSheet(r.State, r.Sheet))
                r.Fact = DrawingsList.RowFact(r.State, r.Sheet, r.Showing);     // On No Sheet is a finding
            return r;
        }

        private static double TextWidth(TextBlock tb, string text)
        {
            // Text is measured with the block's own typeface and its DPI scale; without a positive
            // scale the constructor without one is used.
            var tf = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
            double dpiScale = 1.0;
            try { dpiScale = VisualTreeHelper.GetDpi(tb).PixelsPerDip; } catch { dpiScale = 1.0; }
            var ft = dpiScale > 0
                ? new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, tb.FontSize, Brushes.Black, dpiScale)
                : new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, tb.FontSize, Brushes.Black);
            return ft.WidthIncludingTrailingWhitespace;
        }

        private static string Join(params string[] parts)
        {
            // Blank parts are dropped: Join("", "Saved today 09:12", "Work File") gives "Saved
            // today 09:12 · Work File".
            return string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray());
        }

        private string ShowsWords(DrawingFacts f)
        {
            try
            {
                var paths = new List<string>();
                foreach (var d in _dwgs)
                    if (d != null && !string.IsNullOrEmpty(d.Path)) paths.Add(d.Path);
                var names = new List<string>();
                // Only project drawings the sheet file shows are named, by number when the name
                // has one, else by title, each once.
                foreach (var s in SheetFiles.ShownBy(f, paths))
                {
                    if (s.Theirs) continue;
                    var n = DrawingsList.SplitName(s.Listed);
                    string word = n[0].Length > 0 ? n[0] : n[1];
                    if (!names.Contains(word)) names.Add(word);
                }
                return names.Count == 0 ? "Shows no drawing of the project" : "Shows " + string.Join(" · ", names.ToArray());
            }
            catch { return ""; }
        }

        private static string SheetFileFact(List<ProjectSheet> mine)
        {
            // The first sheet in the given order that carries a revision gives the letter; none
            // gives "Not Issued".
            foreach (var s in mine)
                if (s != null && !string.IsNullOrEmpty(s.Rev)) return "Rev " + Letter(s);
            return "Not Issued";
        }

        // The current drawing list's paths, for the two sheet-file scans below.
        private List<string> ListedPaths()
        {
            return _dwgs == null ? new List<string>() : _dwgs
                .Where(x => x != null && !string.IsNullOrEmpty(x.Path)).Select(x => x.Path).ToList();
        }

        // The sheets of the set's sheet files that put this work file on paper.
        private List<SheetEntry> ShownOnNow(string work)
        {
            // Empty until the sheet index is read, or for an empty path.
            return _index == null || string.IsNullOrEmpty(work)
                ? new List<SheetEntry>()
                : DrawingsList.ShownOnInSet(work, _index, _sheets, ListedPaths(), DrawingRole.IsSheet);
        }

        private int ShownOnCount(ProjectDrawing d)
        {
            if (d == null || string.IsNullOrEmpty(d.Path)) return 0;
            // keys holds the files already counted through the index, so a sheet file is not
            // counted twice by the xref pass below.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int here = 0;
            foreach (var e in ShownOnNow(d.Path)) { here++; keys.Add(DrawingPath.Key(e.File) ?? e.File); }
            // A listed sheet file whose xrefs show it adds its own sheets.
            try
            {
                var listed = ListedPaths();
                foreach (var dd in _dwgs)
                {
                    if (dd == null || string.IsNullOrEmpty(dd.Path) || DrawingPath.Same(dd.Path, d.Path)) continue;
                    string k = DrawingPath.Key(dd.Path) ?? dd.Path;
                    if (keys.Contains(k)) continue;
                    DrawingFacts f;
                    // Only listed sheet files whose facts are already read are checked.
                    if (!DrawingRole.IsSheet(dd.Path) || !_facts.TryGetValue(dd.Path, out f) || f == null) continue;
                    foreach (var s in SheetFiles.ShownBy(f, listed))
                        if (!s.Theirs && DrawingPath.Same(s.Listed, d.Path)) { here += SheetsOf(dd).Count; break; }
                }
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow — the sheets that show a drawing", ex); }
            return here;
        }

        private void ReadIndex()
        {
            // A failed read leaves the index null, which ReadFacts takes as not yet read.
            try { _index = LandscapeSuite.Drawing.Laying.SheetCatalog.Entries(true); }
            catch (Exception ex) { Fault.Note("DrawingsWindow — the sheet index", ex); _index = null; }
        }

        private Border DrawingRow(RowInfo r)
        {
            var d = r.D;
            // The picked row gets the selection ground and a thick left edge.
            bool picked = string.Equals(d.Path, _pick, StringComparison.OrdinalIgnoreCase);
            var dp = new DockPanel { LastChildFill = true };
            var rowBar = CategoryBar(d, 45);
            DockPanel.SetDock(rowBar, Dock.Left);
            dp.Children.Add(rowBar);

            // The drawing's own saved picture. Missing: a dashed box + "?".
            var pic = Picture(d, r);
            pic.Margin = new Thickness(8, 4, 10, 4);
            DockPanel.SetDock(pic, Dock.Left);
            dp.Children.Add(pic);

            // On the right: the status word or the sheet fact, then the act.
            var titles = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0) };
            // A status chip wins over the sheet fact; only one of them shows above the act.
            if (r.Chip.Length > 0)
                titles.Children.Add(ToneChip(r.Chip, DrawingsList.Tone(r.State)));
            else if (r.Fact.Length > 0)
            {
                bool quiet = DrawingsList.QuietNoSheet(r.State, r.Sheet);
                titles.Children.Add(new TextBlock
                {
                    Text = r.Fact, FontSize = quiet ? 10 : 10.5,
                    Foreground = picked ? Hn.Br(this, "HnInk") : (quiet ? Hn.Br(this, "HnInk3") : Hn.Br(this, "HnInk2")),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                });
            }
            if (r.Act.Length > 0)
            {
                var rr = r;
                var act = Hn.BtnSmall(this, r.Act, () => DoAct(rr));
                act.Height = 20; act.FontSize = 10.5;
                act.Padding = new Thickness(8, 0, 8, 0);
                act.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                act.Margin = new Thickness(0, 3, 0, 0);
                titles.Children.Add(act);
            }
            var ask = AskPiece(r);      // who can save and close it
            if (ask != null) titles.Children.Add(ask);
            if (r.Sheet && r.Holds > 0)
            {
                // A sheet file's row also says how many sheets it holds.
                string owner = d.Path;
                var been = new TextBlock
                {
                    Text = SheetsPicked.HoldsWords(r.Holds), FontSize = 10.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(127, 163, 201)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 2, 0, 0),
                    ToolTip = "Opens Sheets on the " + SheetsHome.Sheets(r.Holds) + " inside " + (d.FileName ?? "this file"),
                };
                // Marking the click handled keeps the row's own button-up handler from also
                // picking the row.
                been.MouseLeftButtonUp += (sender, e) => { e.Handled = true; OpenSheetsOn(owner); };
                titles.Children.Add(been);
            }
            DockPanel.SetDock(titles, Dock.Right);
            dp.Children.Add(titles);

            var lines = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var nameLine = new DockPanel { LastChildFill = true, Height = 17 };
            if (r.Number.Length > 0)
            {
                var num = NumberChip(r.Number);
                DockPanel.SetDock(num, Dock.Left);
                nameLine.Children.Add(num);
            }
            nameLine.Children.Add(new TextBlock
            {
                Text = r.Title, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = d.Missing ? Hn.Br(this, "HnInk3") : Hn.Br(this, "HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            lines.Children.Add(nameLine);
            string tightArg;
            // Before layout there is no width, so the line is first set without measuring;
            // SizeChanged below fits it.
            string one = DrawingsList.RowLine(r.Facts, out tightArg);
            var facts = new TextBlock
            {
                Text = one, FontSize = 10.5, Margin = new Thickness(0, 2, 0, 0),
                Foreground = picked ? Hn.Br(this, "HnInk2") : Hn.Br(this, "HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            string tipFacts = r.FactsHover ?? tightArg;
            if (!string.IsNullOrEmpty(tipFacts)) facts.ToolTip = tipFacts;
            // The fact line is fitted to the width it is laid out at.
            string fullFacts = r.Facts;
            // Each width change refits the fact line with measured text, one pixel short of the
            // width, and takes the tooltip from what was cut.
            facts.SizeChanged += (sender, e) => {
                try {
                    double w = facts.ActualWidth; if (w <= 0) return;
                    string tight;
                    string line = DrawingsList.RowLine(fullFacts, tt => TextWidth(facts, tt), w - 1, out tight);
                    if (line != facts.Text) facts.Text = line;
                    string tip = r.FactsHover ?? tight;
                    facts.ToolTip = string.IsNullOrEmpty(tip) ? null : tip;
                } catch (Exception ex) { Fault.Note("DrawingsWindow — the row line was not measured", ex); }
            };
            lines.Children.Add(facts);
            dp.Children.Add(lines);
            var card = new Border
            {
                Child = dp, Height = 46, Tag = d.Path,
                ToolTip =
                    d.FileName + TabWordsLine(d),
                Background = picked ? Hn.Br(this, "HnSel") : Brushes.Transparent,
                BorderBrush = picked ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnRowLine"),
                BorderThickness = picked ? new Thickness(3, 0, 0, 1) : new Thickness(0, 0, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Only rows that are not picked react to the mouse passing over them.
            if (!picked)
            {
                card.MouseEnter += (sender, e) => card.Background = Hn.Br(this, "HnStrip");
                card.MouseLeave += (sender, e) => card.Background = Brushes.Transparent;
            }
            // The first click picks; a double click opens.
            bool pressed = false;
            card.MouseLeftButtonDown += (sender, e) =>
            {
                // A double click opens, and clears pressed so the following button-up does not
                // also pick.
                if (e.ClickCount == 2)
                {
                    pressed = false;
                    OpenOn(d, null);
                    e.Handled = true;
                    return;
                }
                pressed = true;
            };
            // A pick happens on button-up only after a button-down on this same row.
            card.MouseLeftButtonUp += (sender, e) =>
            {
                if (pressed)
                {
                    pressed = false;
                    PickAsking(d.Path);
                }
            };
            card.ContextMenu = RowMenu(d);
            return card;
        }

        private Border NumberChip(string num)
        {
            return new Border
            {
                Height = 16, Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 6, 0),
                CornerRadius = new CornerRadius(2),
                Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnDivider"), BorderThickness = new Thickness(1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = num, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontWeight = FontWeights.Bold, FontSize = 10.5,
                    Foreground = Hn.Br(this, "HnInk"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
            };
        }

        // A status word standing beside the title: tone sets the word colour
        // and, for red and amber, a tinted ground.
        private Border ToneChip(string words, ChipTone tone)
        {
            var b = Hn.Chip(this, words, false);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            var txt = b.Child as TextBlock;
            // Red and amber draw the word and border in their colour over a 16% tint; every other
            // tone is grey on the panel.
            if (tone == ChipTone.Red || tone == ChipTone.Amber)
            {
                var ink = Hn.Br(this, tone == ChipTone.Red ? "HnDelta" : "HnAmber");
                b.BorderBrush = ink;
                b.Background = Tint(ink, Hn.Br(this, "HnSunken"), 0.16);
                if (txt != null) txt.Foreground = ink;
            }
            else
            {
                b.BorderBrush = Hn.Br(this, "HnDivider");
                b.Background = Hn.Br(this, "HnPanel");
                if (txt != null) txt.Foreground = Hn.Br(this, "HnInk3");
            }
            return b;
        }

        // The tone of an accent over a ground, at a share.
        private static Brush Tint(Brush over, Brush under, double share)
        {
            // Anything other than solid brushes returns the ground unchanged.
            var o = over as SolidColorBrush; var u = under as SolidColorBrush;
            if (o == null || u == null) return under;
            // Each channel is mixed as accent × share + ground × (1 − share); a red of 200 over 40
            // at 0.16 gives 32 + 33.6 ≈ 66.
            Func<byte, byte, byte> mix = (x, y) => (byte)Math.Round(x * share + y * (1 - share));
            Brush b = new SolidColorBrush(Color.FromRgb(
                mix(o.Color.R, u.Color.R), mix(o.Color.G, u.Color.G), mix(o.Color.B, u.Color.B)));
            // Freezing makes the brush read-only, so it can be shared freely across elements.
            b.Freeze();
            return b;
        }

        // ── The Picture column ───────────────────────────────────────────
        // A thumbnail is the drawing's OWN saved picture in a framed box.
        // Missing: a dashed box + "?" (a file that is gone).
        private FrameworkElement Picture(ProjectDrawing d, RowInfo r)
        {
            // A fixed 56 × 36 box; a missing file gets a dashed red outline with "?".
            const double w = 56, h = 36;
            var grid = new Grid { Width = w, Height = h };
            if (d.Missing)
            {
                grid.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Stroke = Hn.Br(this, "HnDelta"),
                    StrokeDashArray = new DoubleCollection { 3, 2 }, StrokeThickness = 1,
                });
                grid.Children.Add(new TextBlock { Text = "?", FontSize = 16, FontWeight = FontWeights.Bold,
                    Foreground = Hn.Br(this, "HnDelta"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                return grid;
            }
            var box = new Border
            {
                Background = Hn.Br(this, "HnWindow"),
                BorderBrush = Hn.Br(this, "HnEdge2"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
            };
            grid.Children.Add(box);

            // Only a file whose facts were read gets a picture inside the frame.
            if (r.Read)
                box.Child = PictureOf(d.Path, 54, 34, Stretch.Uniform);
            return grid;
        }

        private static System.Windows.Media.ImageSource Thumb(string path, int width)
        {
            return Thumb(path);
        }

        private static System.Windows.Media.ImageSource Thumb(string path)
        {
            // The preview bytes come from the file; no bytes means no picture.
            byte[] png; try { png = DwgPreview.Read(path); } catch { png = null; }
            if (png == null) return null;
            System.Windows.Media.ImageSource src;
            // A cached entry is returned at once, which can be a null from an earlier failed
            // decode.
            if (_thumbs.TryGetValue(png, out src)) return src;
            try
            {
                var img = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new MemoryStream(png))
                {
                    img.BeginInit();
                    img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;  // the stream is used only here
                    img.StreamSource = ms;
                    img.EndInit();
                }
                // A frozen bitmap can be shared across windows and threads.
                img.Freeze();
                src = img;
            }
            catch { src = null; }
            // Past 400 entries the cache is emptied whole rather than trimmed.
            if (_thumbs.Count > 400) _thumbs.Clear();
            _thumbs[png] = src;
            return src;
        }

        private ContextMenu RowMenu(ProjectDrawing d)
        {
            var m = new ContextMenu();
            var o = new MenuItem { Header = "Open", IsEnabled = !d.Missing };
            o.Click += (s, a) => OpenOn(d, null);
            m.Items.Add(o);
            m.Items.Add(new Separator());
            var rm = new MenuItem { Header = "Remove From the Project…" };
            rm.Click += (s, a) => Remove(d);
            m.Items.Add(rm);
            try { DarkMenu.Apply(m, this); } catch { }
            return m;
        }

        // A band's own act, by the band's own word.
        private void DoAct(RowInfo r)
        {
            if (_p == null || r == null || r.D == null) return;
            // States without an act here do nothing.
            switch (r.State)
            {
                case DwgState.NotAtPath: LocateNow(r.D); break;
                case DwgState.NotStamped: OpenAndStamp(r.D); break;
                case DwgState.OtherProject: MoveHere(r.D); break;
                case DwgState.OnNoSheet: AddOwnToSet(r.D); break;
            }
        }

        // Points the list at where the file is now.
        private void LocateNow(ProjectDrawing d)
        {
            // A pending card is settled first; Keep Editing cancels the locate.
            if (!LeaveCard()) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Where is " + d.FileName + " now?",
                Filter = "AutoCAD drawings (*.dwg)|*.dwg", Multiselect = false,
                FileName = d.FileName,
            };
            DialogStart.At(dlg, DialogStart.FolderOf(d.Path) ?? DialogStart.Drawings());
            if (dlg.ShowDialog() != true) return;
            // Picking the path the list already has changes nothing.
            if (string.Equals(dlg.FileName, d.Path, StringComparison.OrdinalIgnoreCase)) { Say("That is already its path."); return; }
            try
            {
                string was = d.Path;
                LandscapeSuite.Data.Db.RelocateProjectDrawing(_p.Id, was, dlg.FileName);
                // Cached facts and stamp under the old path are dropped, so the file is read again
                // under its new one.
                _facts.Remove(was ?? ""); _stamp.Remove(was ?? "");
                // The pick follows the file to its new path.
                if (string.Equals(_pick, was, StringComparison.OrdinalIgnoreCase)) _pick = dlg.FileName;
                Say(DrawingsList.PlainTitle(dlg.FileName) + " is found at " + dlg.FileName +
                    " · saved · its sheets, numbers and history kept", "ok");
            }
            catch (Exception ex) { Say("The path was not changed: " + ex.Message, "bad"); return; }
            Refresh(); ReadFacts();
        }

        // A row's Open & Stamp: open the drawing and write the project stamp.
        private void OpenAndStamp(ProjectDrawing d)
        {
            // The stamp is written only after the open succeeded.
            bool ok; string r = SheetOps.OpenOn(d.Path, null, out ok);
            if (!ok) { Say(r, "warn"); return; }
            string words;
            var wrote = ProjectStamp.WriteLive(d.Path, _p.Id, out words);
            TagsMustFollow = true;   // the drawing may be the one in front: its tags follow ours
            // Dropping the cached facts and stamp makes ReadFacts read this file again.
            _facts.Remove(d.Path ?? ""); _stamp.Remove(d.Path ?? "");
            Say(wrote == ProjectStamp.StampWrite.Written
                ? DrawingsList.PlainTitle(d.FileName) + " is open and stamped " + _p.Code + " · written on its next save"
                : DrawingsList.PlainTitle(d.FileName) + " is open · the stamp is written as it comes in front", "ok");
            ReadFacts();
        }

        // A row's Move It Here…: the drawing leaves the other project's list
        // and is stamped for this one.
        private void MoveHere(ProjectDrawing d)
        {
            var dlg = new AskWindow(this, "Move It Here?",
                "A drawing lives in one project at a time: it leaves the other project's drawing list and counts in " + _p.Code + " from now on.",
                "Move It to " + _p.Code);
            dlg.Para("*" + d.FileName + "* is stamped for another project. Move it to " + _p.Code + "?");
            if (dlg.ShowDialog() != true) return;
            try
            {
                string who;
                // left holds the codes of the projects the drawing left; who names a project that
                // could not be checked.
                var left = LandscapeSuite.Data.Db.LeaveOtherProjects(_p.Id, d.Path, out who);
                foreach (var code in left)
                    try { Fault.Act("drawings › " + d.FileName + " left " + code + "'s drawing list (moved to " + _p.Code + ")"); }
                    catch { }
                string live;
                var wrote = ProjectStamp.WriteLive(d.Path, _p.Id, out live);
                TagsMustFollow = true;   // moved-in drawing may be in front: its tags follow ours
                _facts.Remove(d.Path ?? ""); _stamp.Remove(d.Path ?? "");
                Say(d.FileName + " moved to " + _p.Code + " · saved" +
                    (wrote == ProjectStamp.StampWrite.Written ? " · stamped" : " · stamped when next opened") +
                    (who != null ? " · couldn't check " + who : ""), "ok");
            }
            catch (Exception ex) { Say("Not moved: " + ex.Message, "bad"); return; }
            Refresh(); ReadFacts();
        }

        // A sheet file on no sheet: its own named layouts join the set. A work
        // file goes to Make the Sheet Files instead.
        private void AddOwnToSet(ProjectDrawing d)
        {
            bool sheetFile = false;
            // A failed role check counts as a work file, which goes to Make the Sheet Files.
            try { sheetFile = d != null && DrawingRole.IsSheet(d.Path); } catch { sheetFile = false; }
            if (!sheetFile) { MakeSheetFilesFor(d); return; }
            DrawingFacts f; _facts.TryGetValue(d.Path ?? "", out f);
            // Only named layouts other than Model can join; unread facts yield none.
            var own = f == null || f.Layouts == null ? new List<string>()
                : f.Layouts.Where(l => !string.IsNullOrEmpty(l) && !string.Equals(l, "Model", StringComparison.OrdinalIgnoreCase)).ToList();
            if (own.Count == 0) { Say(DrawingsList.PlainTitle(d.FileName) + " has no layout to join the set · a sheet file that shows it puts it on a sheet", "warn"); return; }
            try
            {
                // JoinLayouts returns how many joined; 0 means all were already in the set.
                int added = SheetSet.JoinLayouts(_p, d.Path, own.ToArray(), null, true);
                _sheets = LandscapeSuite.Data.Db.GetSheets(_p.Id);
                Say(added > 0 ? string.Join(" · ", own.ToArray()) + " joined the set · saved · numbered as they joined" : "Already in the set",
                    added > 0 ? "ok" : null);
                Render();
                if (_changed != null) { try { _changed(); } catch { } }
            }
            catch (Exception ex) { Say(ex.Message, "warn"); }
        }

        // Make the Sheet Files is a command: it runs in the drawing in front.
        private void MakeSheetFilesFor(ProjectDrawing d)
        {
            try
            {
                var doc = AutoCad.DocumentManager.MdiActiveDocument;
                if (doc == null) { Say("Open a drawing first: Make the Sheet Files is a command (LSMAKESHEETS)", "warn"); return; }
                // The drawing is handed over before the command, so it knows which work file to
                // make sheets for.
                MakeTheirFilesWindow.AskFor(d != null ? d.Path : null);
                LandscapeSuite.Core.QueuedCommand.Mark();
                doc.SendStringToExecute("\x3\x3_.LSMAKESHEETS ", true, false, true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow.MakeSheetFilesFor", ex); Say("Make the Sheet Files did not start: " + ex.Message, "bad"); }
        }

        // ── Find, and the keys of the list ───────────────────────────────
        private void Find_Changed(object sender, TextChangedEventArgs e)
        {
            _q = FindBox.Text ?? "";
            // The placeholder shows only while the box is empty.
            FindHint.Visibility = _q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderList();
        }

        // Typing anywhere outside a text field finds.
        private void TypeToFind(object sender, TextCompositionEventArgs e)
        {
            // Control characters are left to the key handlers.
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
            // Typing in a text field or combo box stays there; anywhere else it goes to the find
            // box.
            if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox || Keyboard.FocusedElement is ComboBoxItem) return;
            FindBox.Focus();
            FindBox.Text = FindBox.Text + e.Text;
            FindBox.CaretIndex = FindBox.Text.Length;
            e.Handled = true;
        }

        private bool ListKey(KeyEventArgs e)
        {
            var focus = Keyboard.FocusedElement as DependencyObject;
            bool onCard = focus != null && Right.IsAncestorOf(focus);
            // Esc clears the find unless focus is on the card.
            if (e.Key == Key.Escape && FindBox.Text.Length > 0 && !onCard)
            {
                FindBox.Text = "";
                e.Handled = true;
                return true;
            }
            // Enter and Delete belong to the card, combos and buttons while they have focus.
            if (onCard || focus is ComboBox || focus is ComboBoxItem || focus is Button) return false;
            if (e.Key == Key.Return)
            {
                var d = Picked();
                if (d == null) return false;
                // Enter locates a missing drawing and opens any other.
                if (d.Missing) LocateNow(d); else OpenOn(d, null);
                e.Handled = true;
                return true;
            }
            // Remove asks before anything is removed.
            if (e.Key == Key.Delete && !(focus is TextBox))
            {
                var d = Picked();
                if (d == null) return false;
                Remove(d);
                e.Handled = true;
                return true;
            }
            return false;
        }

        // ── The role question: a drawing that looks like a sheet file ────
        private static int SuiteItems(string path)
        {
            try
            {
                int n = 0;
                // A row counts when it has a quantity or more than 0.005 of area or length; a row
                // with only 0.003 of area does not count.
                foreach (var c in Db.GetDrawingCounts(path))
                    if (c != null && (c.Qty > 0 || c.AreaM2 > 0.005 || c.LenM > 0.005)) n++;
                // A failed read answers 1, as if the drawing held something.
                return n;
            }
            catch { return 1; }
        }

        private UIElement RoleAsk()
        {
            // Asked only once per drawing, only for a work file, and only when the contents look
            // like a sheet file.
            if (_d == null || _f == null || DrawingRole.Asked(_d.Path)) return null;
            if (DrawingRole.IsSheet(_d.Path)) return null;
            if (DrawingRole.LooksLikeSheet(_f, SuiteItems(_d.Path), SheetSet.OfficeTitleBlockName()) == null) return null;
            string path = _d.Path;
            var warn = Hn.Warn(this, DrawingRole.Question(path, _f) + " A Sheet file is never counted, tagged or drawn into; its xrefs are checked.",
                "amber", new[] { "Yes, a Sheet File", "No, a Work File" }, i =>
                {
                    try
                    {
                        // The first button sets Sheet, the second Work.
                        DrawingRole.Set(path, i == 0 ? "Sheet" : "Work");
                        Say(System.IO.Path.GetFileNameWithoutExtension(path) + (i == 0 ? " is a Sheet file — kept on its card" : " is a Work file — kept on its card"), "ok");
                    }
                    catch (Exception ex) { Fault.Note("DrawingsWindow.RoleAsk", ex); Say("the answer was not kept — " + ex.Message, "warn"); }
                    // Dropping _cardPath forces the card to rebuild with the new role.
                    _cardPath = null;
                    RenderList();
                    RenderCard();
                });
            warn.Margin = new Thickness(0, 0, 0, 8);
            return warn;
        }

        // ── What a sheet file shows: its xrefs, each with where it stands ─
        private UIElement ShowsGroup()
        {
            if (_f == null || _f.Xrefs == null || _f.Xrefs.Count == 0) return null;
            var paths = new List<string>();
            foreach (var dd in _dwgs) if (dd != null) paths.Add(dd.Path);
            // ShownBy matches each xref of the sheet file against the listed drawing paths.
            var shown = SheetFiles.ShownBy(_f, paths);
            int work = 0, theirs = 0, look = 0;
            var body = new StackPanel();
            foreach (var s in shown)
            {
                var x = s.Xref;
                if (s.Theirs) theirs++; else work++;
                string state;
                string tone = null;
                // An unfound xref is marked bad and a full-path one amber; both count toward look.
                if (!x.Found) { state = "not found · " + x.SavedPath; tone = "bad"; look++; }
                else if (x.FullPath) { state = "found · a full path: breaks on another PC"; tone = "amber"; look++; }
                else state = "found · " + Saved(x.FoundPath);
                if (s.Theirs) state = "theirs · " + state;

                var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 2, 0, 4) };
                var how = new TextBlock
                {
                    Text = x.Overlay ? "Overlay" : "Attach", Width = 64, FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Top,
                };
                DockPanel.SetDock(how, Dock.Right);
                row.Children.Add(how);
                var words = new StackPanel();
                words.Children.Add(new TextBlock { Text = s.Name, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
                words.Children.Add(new TextBlock { Text = x.SavedPath ?? "", FontFamily = new FontFamily("Consolas"), FontSize = 10.5,
                    Foreground = Hn.Br(this, "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis });
                words.Children.Add(new TextBlock { Text = state, FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = tone == "bad" ? Hn.Br(this, "HnDelta") : tone == "amber" ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk2") });
                row.Children.Add(words);
                body.Children.Add(row);
            }
            bool full = false;
            // Any found xref stored with a full path brings the Open & Make Relative button.
            foreach (var s in shown) if (s.Xref.Found && s.Xref.FullPath) full = true;
            if (full)
            {
                string path = _d.Path;
                var rel = Hn.BtnSmall(this, "Open & Make Relative", () =>
                {
                    // Read at click time, so a hook set later still works.
                    var door = SheetFileDoor;
                    if (door == null) { Say("Make the Paths Relative is typed: LSXREFRELATIVE in this drawing", "warn"); return; }
                    door("sheetfiles:relative:" + path);
                    Say("opening " + System.IO.Path.GetFileNameWithoutExtension(path) + " · its full paths re-pointed by relative ones (one Ctrl+Z) · save it to keep it", "ok");
                });
                rel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                rel.ToolTip = "Re-points every full-path xref of this drawing by a relative path (..\\Work\\…) — the sheet then opens on any PC and inside a whole-set snapshot. LSXREFRELATIVE, one Ctrl+Z.";
                rel.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(rel);
            }
            if (DrawingRole.IsSheet(_d.Path))
                body.Children.Add(Hn.Hint(this, System.IO.Path.GetFileNameWithoutExtension(_d.Path) + " is a Sheet file: nothing is counted or placed here" +
                    (look > 0 ? "; " + look + " xref" + (look == 1 ? "" : "s") + " need a look." : ".")));
            string sub = shown.Count + " xref" + (shown.Count == 1 ? "" : "s") + " · " + work + " work file" + (work == 1 ? "" : "s") + " · " + theirs + " theirs";
            return Hn.Group(this, "What It Shows", sub, look > 0 ? "amber" : null, body);
        }

        private void OpenSnapshots(ProjectDrawing d)
        {
            if (d == null) return;
            try
            {
                var doc = AutoCad.DocumentManager.MdiActiveDocument;
                if (doc == null) { Say("open a drawing first — Snapshots runs as a command (LSSNAPSHOTS)", "warn"); return; }
                // The drawing is handed over before LSSNAPSHOTS runs in the front drawing.
                SnapshotUi.NextDrawing = d.Path;
                LandscapeSuite.Core.QueuedCommand.Mark();
                doc.SendStringToExecute("\x3\x3_.LSSNAPSHOTS ", true, false, true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow.OpenSnapshots", ex); Say("Snapshots did not open — " + ex.Message, "bad"); }
        }

        // ── Set Up Once: the card's settings, held until Save ────────────
        private void ResetSetUp()
        {
            _scaleW = 0;
            _unitW = null;
            _siteW = false;
            _siteFrameW = null;
            // Stored and picked start equal, so nothing is marked until a pick differs.
            _kindStored = _kindPick = DrawingKind.Of(_d == null ? null : _d.Path);
            _roleStored = _rolePick = DrawingRole.Of(_d == null ? null : _d.Path);
            _catStored = _catPick = _d != null ? (_d.Category ?? "").Trim() : "";
            string projUnit = ThumbnailService.ProjectUnitName();
            // Following needs both a project unit and no "keeps its own unit" switch on for the
            // drawing.
            _follow = projUnit != null && _d != null && !ThumbnailService.UnitAckOn(_d.Path);
            ReadTabContext();
        }

        private UIElement SetUpGroup()
        {
            // A fresh host per card build; PaintSetUp refills it after each pick.
            _setUpHost = new Border();
            PaintSetUp();
            var stack = new StackPanel();
            stack.Children.Add(_setUpHost);
            if (!_d.Missing)
            {
                var snaps = SnapshotsLine();
                snaps.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(snaps);
            }
            return stack;
        }

        private void PaintSetUp()
        {
            if (_setUpHost == null || _d == null) return;
            var table = Hn.Table(this, 108);
            AddSetRow(table, "Scale", ScaleRowWords(), ScaleMenu);
            AddSetRow(table, "Unit", UnitRowWords(), UnitMenu);
            AddSetRow(table, "Kind", KindRowWords(), KindMenu);
            AddSetRow(table, "Role", RoleRowWords(), RoleMenu);
            AddSetRow(table, "Category", CatRowWords(), CatMenu);
            AddSetRow(table, "Site Frame", SiteRowWords(), SiteMenu);
            int waiting = 0;
            // Only Set Up Once names count, so Kind and Role count too, being on this table.
            foreach (var what in _dirty) if (SetUpNames.Contains(what)) waiting++;
            // Two waiting settings read "2 edits wait for Save", and the group turns amber.
            string sub = _d.Missing ? "kept while it is missing"
                : waiting == 0 ? "edits wait for Save"
                : waiting + " edit" + (waiting == 1 ? "" : "s") + " wait for Save";
            _setUpHost.Child = Hn.Group(this, "Set Up Once", sub, waiting > 0 ? "amber" : null, table);
        }

        private void AddSetRow(Grid t, string key, RowWords w, Action<FrameworkElement> menu)
        {
            var row = new DockPanel { LastChildFill = true, MinHeight = 22 };
            Button dd = null;
            // dd is declared first so its handler can pass the button itself as the menu's anchor.
            dd = Hn.BtnSmall(this, "▾", () => menu(dd));
            dd.Width = 22; dd.Height = 18; dd.MinWidth = 0;
            dd.Padding = new Thickness(0);
            dd.FontSize = 10;
            dd.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            dd.ToolTip = key + " ▾";
            // Hidden keeps the button's space, so rows stay aligned when a setting cannot be
            // changed.
            dd.Visibility = w.Off ? Visibility.Hidden : Visibility.Visible;
            DockPanel.SetDock(dd, Dock.Right);
            row.Children.Add(dd);

            var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            if (w.Swatch != null)
                line.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(2),
                    Background = HexBrush(w.Swatch), Margin = new Thickness(2, 0, 6, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var amber = Hn.Br(this, "HnAmber");
            line.Children.Add(new Border
            {
                BorderBrush = w.Changed ? amber : Brushes.Transparent, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2), Padding = new Thickness(4, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = w.Value ?? "", FontSize = 11.5,
                    Foreground = w.Changed || w.Warn ? amber : Brushes.White,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
            });
            line.Children.Add(new TextBlock
            {
                Text = w.Hint ?? "", FontSize = 11, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = w.Warn ? amber : Hn.Br(this, "HnInk3"),
                ToolTip = string.IsNullOrEmpty(w.Hint) ? null : w.Hint,
            });
            row.Children.Add(line);
            if (!w.Off)
            {
                row.Cursor = System.Windows.Input.Cursors.Hand;
                row.Background = Brushes.Transparent;
                // A click anywhere on the row opens the same menu; an already-handled click is
                // ignored.
                row.MouseLeftButtonUp += (s, e) =>
                {
                    if (e.Handled) return;
                    e.Handled = true;
                    menu(dd);
                };
            }
            Hn.RowCell(this, t, key, row);
        }

        private void SetUpPick(string row, bool differs)
        {
            Mark(row, differs);
            PaintSetUp();
        }

        private MenuItem MenuLine(string word, string small, bool current, bool enabled, Action go, string swatch = null)
        {
            var dp = new DockPanel { LastChildFill = true, MinWidth = 210 };
            if (!string.IsNullOrEmpty(small))
            {
                var tb = new TextBlock
                {
                    Text = small, FontSize = 11, Margin = new Thickness(18, 0, 0, 0),
                    Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                DockPanel.SetDock(tb, Dock.Right);
                dp.Children.Add(tb);
            }
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            if (swatch != null)
                left.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(2),
                    Background = HexBrush(swatch), Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center });
            left.Children.Add(new TextBlock
            {
                Text = word, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            dp.Children.Add(left);
            var item = new MenuItem { Header = dp, IsChecked = current, IsEnabled = enabled };
            // An item without an action does nothing when clicked.
            if (go != null) DropMenu.On(item, () => go());
            return item;
        }

        private void ShowMenu(FrameworkElement at, ContextMenu m)
        {
            try { DarkMenu.Apply(m, this); } catch { }
            m.PlacementTarget = at;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        }

        // The unit the card measures paper in: the open drawing's, else the pick.
        private string CardUnit(out double mmPer)
        {
            string unit = null;
            try
            {
                // An open document's own unit wins over any stored or picked unit.
                var doc = DrawingFactsReader.OpenDocFor(_d.Path);
                if (doc != null) unit = ThumbnailService.UnitShortOf(doc.Database);
            }
            catch { unit = null; }
            if (unit == null)
            {
                string projUnit = ThumbnailService.ProjectUnitName();
                string declared = _f == null ? null : _f.DeclaredUnit;
                // With the project in m and the file declaring mm, following gives m and keeping
                // its own unit gives mm; a pending explicit unit beats both.
                bool follow = _unitW != null ? _unitW == "follow" : _follow;
                if (_unitW != null && _unitW != "follow") unit = _unitW;
                else unit = follow ? projUnit ?? declared : declared ?? projUnit;
            }
            unit = unit ?? "mm";
            mmPer = ThumbnailService.UnitNameToMm(unit);
            // An unknown unit with no positive millimetre size falls back to mm at 1.
            if (mmPer <= 0) { unit = "mm"; mmPer = 1; }
            return unit;
        }

        private void ScaleFacts(out double typed, out double anno)
        {
            typed = 0; anno = 0;
            // A failed read counts as no typed scale.
            try { typed = Ink.TypedDenominator(_d.Path); } catch { typed = 0; }
            // The annotation scale's denominator is taken from the CANNOSCALE text read into the
            // facts.
            anno = _f == null ? 0 : SetUpOnce.Den(_f.CannoScale);
        }

        private RowWords ScaleRowWords()
        {
            var w = new RowWords();
            // Without a readable file, no scale can be shown or picked.
            if (_d.Missing || _f == null || !_f.Exists)
            {
                w.Value = "—";
                w.Hint = "read from the file when found";
                w.Off = true;
                return w;
            }
            double mmPer; string unit = CardUnit(out mmPer);
            // A pending scale shows as changed with its paper size, in place of the file's values.
            if (_scaleW > 0)
            {
                w.Value = SetUpOnce.Rung(_scaleW);
                w.Changed = true;
                w.Hint = SetUpOnce.PaperMm(_scaleW, unit, mmPer) + " · the tags and AutoCAD's annotation scale both, with Save";
                return w;
            }
            double typed, anno; ScaleFacts(out typed, out anno);
            string value; bool warn;
            // Words builds the value and hint from both denominators and sets warn when they
            // cannot be acted on.
            w.Hint = SetUpOnce.Words(typed, anno, unit, mmPer, out value, out warn);
            w.Value = value;
            w.Warn = warn;
            if (!warn && DrawingRole.IsSheet(_d.Path)) w.Hint += " · its plan viewports";
            return w;
        }

        private void ScaleMenu(FrameworkElement at)
        {
            if (_d.Missing) return;
            double mmPer; string unit = CardUnit(out mmPer);
            double typed, anno; ScaleFacts(out typed, out anno);
            double shown; var pair = SetUpOnce.Pair(typed, anno, out shown);
            // The tick goes to the pending scale, else to the agreed one; with no agreement
            // nothing is ticked.
            double now = _scaleW > 0 ? _scaleW : pair == ScalePair.Agree ? shown : 0;
            var m = new ContextMenu();
            foreach (int k in SetUpOnce.Ladder)
            {
                double den = k;
                m.Items.Add(MenuLine(SetUpOnce.Rung(den), SetUpOnce.PaperMm(den, unit, mmPer), Math.Abs(den - now) < 1e-6, true, () =>
                {
                    // Picking the scale both values already agree on clears the pending scale:
                    // with 200 on both, picking 1:200 unmarks Scale.
                    bool same = pair == ScalePair.Agree && Math.Abs(den - shown) < 1e-6;
                    _scaleW = same ? 0 : den;
                    SetUpPick("Scale", !same);
                }));
            }
            m.Items.Add(new Separator());
            // Shown disabled, with its hint, and no action.
            m.Items.Add(MenuLine("Tidy the Scale List…", "a Health row when more than 10 are unused", false, false, null));
            ShowMenu(at, m);
        }

        private RowWords UnitRowWords()
        {
            var w = new RowWords();
            string projUnit = ThumbnailService.ProjectUnitName();
            string declared = _f == null ? null : _f.DeclaredUnit;
            bool follow = _unitW != null ? _unitW == "follow" : _follow;
            // Any pending unit choice counts as a change, even one that matches what is shown.
            w.Changed = _unitW != null;
            if (follow)
            {
                w.Value = projUnit ?? "—";
                if (declared != null && projUnit != null && !string.Equals(declared, projUnit, StringComparison.OrdinalIgnoreCase))
                {
                    w.Hint = "follows the project · INSUNITS in the file says " + declared;
                    // The amber warning is shown only while no change is pending.
                    w.Warn = !w.Changed;
                }
                else w.Hint = "follows the project";
            }
            else
            {
                string own = _unitW != null && _unitW != "follow" ? _unitW : declared ?? projUnit ?? "mm";
                w.Value = own;
                if (projUnit == null) w.Hint = "the project has no unit yet · Project Info";
                else if (string.Equals(own, projUnit, StringComparison.OrdinalIgnoreCase)) w.Hint = "its own · the same as the project";
                else w.Hint = "its own · differs from the project (" + projUnit + ")";
            }
            if (_d.Missing) w.Off = true;
            return w;
        }

        private void UnitMenu(FrameworkElement at)
        {
            if (_d.Missing) return;
            string pj = ThumbnailService.ProjectUnitName();
            string dec = _f == null ? null : _f.DeclaredUnit;
            bool follow = _unitW != null ? _unitW == "follow" : _follow;
            // now is null while following, so no unit is ticked.
            string now = follow ? null : _unitW != null && _unitW != "follow" ? _unitW : dec ?? pj ?? "mm";
            var m = new ContextMenu();
            // Following is offered only when the project has a unit.
            m.Items.Add(MenuLine("Follows the Project", pj == null ? "the project has no unit yet" : "the project's: " + pj, follow, pj != null, () =>
            {
                // When the drawing already follows, picking follow clears the pending unit;
                // otherwise follow becomes pending.
                _unitW = _follow ? null : "follow";
                SetUpPick("Unit", _unitW != null);
            }));
            m.Items.Add(new Separator());
            foreach (var u in new[] { "mm", "cm", "m", "in", "ft" })
            {
                string uu = u;
                m.Items.Add(MenuLine(u, string.Equals(u, dec, StringComparison.OrdinalIgnoreCase) ? "what INSUNITS says now" : null, now == u, true, () =>
                {
                    // Picking the unit already in force while keeping its own unit clears the
                    // pending choice; with declared cm, picking cm unmarks Unit, and a following
                    // drawing keeps any unit pending.
                    bool same = !_follow && string.Equals(uu, dec ?? pj ?? "mm", StringComparison.OrdinalIgnoreCase);
                    _unitW = same ? null : uu;
                    SetUpPick("Unit", _unitW != null);
                }));
            }
            ShowMenu(at, m);
        }

        private RowWords KindRowWords()
        {
            return new RowWords
            {
                Value = _kindPick,
                Changed = _kindPick != _kindStored,
                Hint = _kindPick == "Detail" ? "drawn at its own scale, never counted" : "drawn and counted at its scale",
            };
        }

        private void KindMenu(FrameworkElement at)
        {
            var m = new ContextMenu();
            foreach (var k in new[] { "Plan", "Detail" })
            {
                string kk = k;
                m.Items.Add(MenuLine(k, k == "Detail" ? "drawn at its own scale, never counted" : "drawn and counted at its scale", _kindPick == k, true, () =>
                {
                    _kindPick = kk;
                    // Picking back the stored kind clears the mark.
                    SetUpPick("Kind", _kindPick != _kindStored);
                }));
            }
            ShowMenu(at, m);
        }

        private RowWords RoleRowWords()
        {
            var w = new RowWords { Value = _rolePick == "Sheet" ? "Sheet File" : "Work File", Changed = _rolePick != _roleStored };
            string looks = null;
            try { looks = _f == null ? null : DrawingRole.LooksLikeSheet(_f, SuiteItems(_d.Path), SheetSet.OfficeTitleBlockName()); }
            catch { looks = null; }
            // A changed role explains what the new role means; otherwise the hint says what was
            // read from the file.
            if (w.Changed)
                w.Hint = _rolePick == "Sheet" ? "nothing is counted or drawn here; its xrefs are checked" : "the model the suite draws, counts and tags in";
            else if (_rolePick == "Sheet")
                w.Hint = looks != null ? "read from what is inside: " + looks : "a sheet file";
            else
                w.Hint = looks != null && !DrawingRole.Asked(_d.Path) ? "looks like a sheet file: " + looks : "read from what is inside";
            return w;
        }

        private void RoleMenu(FrameworkElement at)
        {
            var m = new ContextMenu();
            m.Items.Add(MenuLine("Work File", "the model the suite draws, counts and tags in", _rolePick == "Work", true, () =>
            {
                _rolePick = "Work";
                SetUpPick("Role", _rolePick != _roleStored);
            }));
            m.Items.Add(MenuLine("Sheet File", "title-blocked layouts that xref the work files", _rolePick == "Sheet", true, () =>
            {
                _rolePick = "Sheet";
                SetUpPick("Role", _rolePick != _roleStored);
            }));
            ShowMenu(at, m);
        }

        private RowWords CatRowWords()
        {
            var w = new RowWords { Changed = !string.Equals(_catPick, _catStored, StringComparison.Ordinal) };
            // byName is the category from the file name alone; the empty override makes TabColours
            // ignore the stored category.
            var byName = TabCatOf(_d, "");
            var now = _catPick.Length == 0 ? byName : TabCatOf(_d, _catPick);
            w.Value = now.Cat != null ? now.Cat.Name : _catPick.Length > 0 ? _catPick : "None";
            w.Swatch = now.Cat == null ? null : now.Cat.Colour;
            if (_catPick.Length == 0)
            {
                // When the name's number and its words give different categories, the row shows
                // None and warns until one is picked.
                if (byName.From == TabSource.Asks && byName.Read != null)
                {
                    w.Hint = "the name's number says " + byName.Read.ByNumber.Name + ", its words " + byName.Read.ByWords.Name + " · pick one";
                    w.Warn = true;
                    w.Value = "None";
                    w.Swatch = null;
                }
                else w.Hint = byName.Cat != null ? "from the name" : "the name says none · the tab stays uncoloured";
            }
            else if (w.Changed) w.Hint = "picked here · its tab follows with Save";
            else w.Hint = byName.Cat != null && now.Cat != null && byName.Cat.Name != now.Cat.Name ? "set here · the name says " + byName.Cat.Name : "set here";
            return w;
        }

        private void CatMenu(FrameworkElement at)
        {
            ReadTabContext();
            var byName = TabCatOf(_d, "");
            var m = new ContextMenu();
            Action<string> pick = v =>
            {
                _catPick = v ?? "";
                SetUpPick("Category", !string.Equals(_catPick, _catStored, StringComparison.Ordinal));
            };
            m.Items.Add(MenuLine("From the Name",
                byName.Cat != null ? byName.Cat.Name : byName.From == TabSource.Asks ? "it asks" : "none",
                _catPick.Length == 0, true, () => pick(""), byName.Cat == null ? null : byName.Cat.Colour));
            m.Items.Add(new Separator());
            // Categories with the same name, ignoring case, are listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _tabCtx.Cats)
            {
                if (c == null || !seen.Add(c.Name)) continue;
                // The register name, when there is one, becomes the value picked; either name
                // ticks the item.
                string reg = TabColours.ToRegisterName(c, TabColours.SheetCategories(), _tabCtx.CodeOf);
                string word = string.IsNullOrEmpty(reg) ? c.Name : reg;
                bool on = _catPick.Length > 0 && (string.Equals(_catPick, word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(_catPick, c.Name, StringComparison.OrdinalIgnoreCase));
                m.Items.Add(MenuLine(c.Name, null, on, true, () => pick(word), c.Colour));
            }
            // A stored value that is no drawing category gets its own entry, so it can be kept.
            if (_catStored.Length > 0 && TabColours.ByCategoryName(_catStored, _tabCtx) == null)
                m.Items.Add(MenuLine(_catStored, "not a drawing category", string.Equals(_catPick, _catStored, StringComparison.Ordinal), true, () => pick(_catStored)));
            m.Items.Add(new Separator());
            m.Items.Add(MenuLine("Edit the Lists…", "Drawing Categories", false, true, OpenCategories));
            ShowMenu(at, m);
        }

        // The site frame the card shows: the pick, else what the file keeps.
        private HatchSite.Frame SiteNow()
        {
            // A pending pick wins, including a pending clear, which shows as no frame.
            if (_siteW) return _siteFrameW;
            try { return HatchSite.Parse(LandscapeSuite.Drawing.SiteFrame.Kept(_d.Path)); }
            catch { return null; }
        }

        private RowWords SiteRowWords()
        {
            var frame = SiteNow();
            var w = new RowWords { Changed = _siteW };
            if (frame == null)
            {
                w.Value = "None";
                w.Hint = _rolePick == "Sheet" ? "a sheet file draws on paper" : "hatches and Lay read the current UCS";
            }
            else
            {
                w.Value = HatchSite.CardWords(frame);
                w.Hint = "the hatches' lines and Lay start here";
            }
            return w;
        }

        private void SiteMenu(FrameworkElement at)
        {
            string path = _d.Path;
            Func<HatchSite.Frame> kept = () =>
            {
                try { return HatchSite.Parse(LandscapeSuite.Drawing.SiteFrame.Kept(path)); }
                catch { return null; }
            };
            var now = SiteNow();
            var m = new ContextMenu();
            m.Items.Add(MenuLine("Take the Current UCS", "the named UCS current in this drawing", false, true, () =>
            {
                var doc = AutoCad.DocumentManager.MdiActiveDocument;
                // The frame is read from this drawing's current UCS, so it must be the front
                // document.
                if (doc == null || !DrawingFactsReader.SamePath(DrawingPath.Saved(doc.Name), path))
                {
                    Say("Open this drawing and make its site UCS current first: the site is read from the UCS current in it.", "warn");
                    return;
                }
                var cur = LandscapeSuite.Drawing.SiteFrame.Current(doc);
                // World or an unnamed UCS is refused.
                if (cur == null || !HatchSite.WorthAsking(cur.Name, cur.Deg))
                {
                    Say("The current UCS is World or has no name: make your named site UCS current, then pick again.", "warn");
                    return;
                }
                var had = kept();
                // The frame is pending only when its text differs from the kept one.
                _siteW = had == null || !string.Equals(HatchSite.Text(had), HatchSite.Text(cur), StringComparison.Ordinal);
                _siteFrameW = _siteW ? cur : null;
                SetUpPick("Site Frame", _siteW);
            }));
            m.Items.Add(MenuLine("None", "hatches and Lay read the current UCS", now == null, true, () =>
            {
                // Clearing is pending only when a frame is kept now.
                _siteW = kept() != null;
                _siteFrameW = null;
                SetUpPick("Site Frame", _siteW);
            }));
            ShowMenu(at, m);
        }

        private void SaveSite(List<string> notes)
        {
            if (!_dirty.Contains("Site Frame")) return;
            try
            {
                // A null frame clears the kept one.
                LandscapeSuite.Drawing.SiteFrame.Set(_d.Path, _siteFrameW);
                notes.Add("site frame → " + (_siteFrameW == null ? "none" : HatchSite.CardWords(_siteFrameW)));
            }
            catch (Exception ex) { notes.Add("site frame NOT saved — " + ex.Message); }
            _siteW = false;
            _siteFrameW = null;
            _dirty.Remove("Site Frame");
        }

        // The drawing's latest snapshot, with the door to all of them.
        private FrameworkElement SnapshotsLine()
        {
            string reason = null;
            DateTime? when = null;
            try
            {
                string file = Snapshots.CurrentProjectFile();
                if (!string.IsNullOrEmpty(file))
                {
                    // Keeps the latest snapshot, by local time, that holds an item for this
                    // drawing.
                    foreach (var s in Snapshots.List(file))
                    {
                        if (s == null || s.ItemFor(_d.Path) == null) continue;
                        if (!when.HasValue || s.TakenUtc.ToLocalTime() > when.Value)
                        {
                            when = s.TakenUtc.ToLocalTime();
                            reason = s.Reason;
                        }
                    }
                }
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow — the snapshots were not read", ex); }
            var table = Hn.Table(this, 108);
            var row = new DockPanel { LastChildFill = true, MinHeight = 22 };
            var d = _d;
            var all = Hn.BtnSmall(this, "All Snapshots ›", () => OpenSnapshots(d));
            all.Height = 20; all.FontSize = 10.5;
            all.ToolTip = "This drawing's snapshots: see what changed since, bring one back, or take the whole set (LSSNAPSHOTS).";
            DockPanel.SetDock(all, Dock.Right);
            row.Children.Add(all);
            row.Children.Add(new TextBlock
            {
                Text = SetUpOnce.SnapLine(reason, when, DateTime.Now), FontSize = 11.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = !when.HasValue ? Hn.Br(this, "HnInk3") : Brushes.White,
            });
            Hn.RowCell(this, table, "Snapshots", row);
            return new Border { Child = table, BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1) };
        }

        // ── Pictures: the saved one, else a sheet drawn from the key plan ─
        private SheetSet.KeyPlan PicKeyPlan()
        {
            // The key plan is loaded at most once per window, whether or not the load succeeds.
            if (_picKpRead) return _picKp;
            _picKpRead = true;
            try { _picKp = SheetSet.LoadKeyPlan(); }
            catch (Exception ex) { _picKp = null; Fault.Note("DrawingsWindow — the key plan for a sheet picture", ex); }
            return _picKp;
        }

        private bool IsSheetFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A file counts as a sheet file by its role, or by any sheet of the set on its path.
            try { if (DrawingRole.IsSheet(path)) return true; } catch { }
            foreach (var s in _sheets)
                if (string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The cut of the file's first sheet by number.
        private int FirstCutOf(string path)
        {
            ProjectSheet first = null;
            int best = int.MaxValue;
            foreach (var s in _sheets)
            {
                if (!string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
                int n = SheetSet.NumberOf(s);
                // Unnumbered sheets sort after numbered ones, and equal numbers go by layout name:
                // sheets 3 and 1 give the cut of sheet 1; no sheet gives 0.
                if (n <= 0) n = int.MaxValue - 1;
                if (first == null || n < best || (n == best && string.Compare(s.Layout, first.Layout, StringComparison.OrdinalIgnoreCase) < 0))
                {
                    first = s;
                    best = n;
                }
            }
            return first != null ? first.Cut : 0;
        }

        private FrameworkElement PictureOf(string path, double w, double h, Stretch stretch)
        {
            ImageSource src = null;
            try { src = Thumb(path); } catch { src = null; }
            // The saved picture wins; a sheet file without one is drawn from the key plan;
            // anything else gets no picture.
            var kind = DrawingsList.PictureFor(false, src != null, src == null && IsSheetFile(path));
            if (kind == DwgPicture.Saved)
            {
                var img = new Image { Source = src, Stretch = stretch };
                try { RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality); } catch { }
                return img;
            }
            if (kind != DwgPicture.SheetPaper) return null;
            try
            {
                var canvas = new Canvas
                {
                    Width = w, Height = h, ClipToBounds = true,
                    ToolTip = "Drawn from its sheet: the file holds no saved picture yet (written at its next save)",
                };
                SheetPaper.Paint(canvas, PicKeyPlan(), FirstCutOf(path), false);
                return canvas;
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow — a sheet picture", ex); return null; }
        }

        // ── Drawing categories: the bar, the chip and the card's pick ────
        private void ReadTabContext()
        {
            try { _tabCtx = TabColours.Context(); }
            catch (Exception ex)
            {
                Fault.Note("DrawingsWindow — the drawing categories were not read", ex);
                // A failed read falls back to the default categories, so the list still colours.
                _tabCtx = new CatContext { Cats = TabColours.Defaults() };
            }
        }

        private TabCat TabCatOf(ProjectDrawing d, string cardOverride = null)
        {
            if (_tabCtx == null) ReadTabContext();
            // An empty override is kept by ??, so it means from the name; only null falls back to
            // the stored category.
            try { return TabColours.Resolve(cardOverride ?? (d == null ? null : d.Category), d == null ? "" : d.FileName, _tabCtx); }
            catch (Exception ex) { Fault.Note("DrawingsWindow — a category was not read", ex); return new TabCat(); }
        }

        private static Brush HexBrush(string hex)
        {
            byte r, g, b;
            // Text that is not a valid hex colour gives a transparent brush.
            if (!TabColours.TryHex(hex, out r, out g, out b)) return Brushes.Transparent;
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private FrameworkElement CategoryBar(ProjectDrawing d, double h)
        {
            var tc = TabCatOf(d);
            return new Border
            {
                Width = 4, MinHeight = h,
                Background = tc.Cat == null ? Brushes.Transparent : HexBrush(tc.Cat.Colour),
                ToolTip = tc.Cat == null ? null : tc.Words,
            };
        }

        private string TabWordsLine(ProjectDrawing d)
        {
            var tc = TabCatOf(d);
            return string.IsNullOrEmpty(tc.Words) ? "" : "\n" + tc.Words;
        }

        private void OpenCategories()
        {
            try
            {
                var w = new EditListsWindow("dwgcats");
                w.ShowDialog();
                // Nothing repaints unless the lists were saved.
                if (!w.Saved) return;
                TabPainter.FactsChanged();
                ReadTabContext();
                RenderList();
                // With edits pending only the Set Up Once table repaints, so the pending picks
                // stay.
                if (_dirty.Count == 0) RenderCard();
                else PaintSetUp();
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow — Edit the Lists", ex); }
        }

        private void SaveCategory(List<string> notes)
        {
            if (!_dirty.Contains("Category")) return;
            try
            {
                // An empty pick is saved as is, meaning the category comes from the name.
                Db.SetDrawingCategory(_p.Id, _d.Path, _catPick);
                _catStored = _catPick;
                var tc = TabCatOf(_d, _catPick);
                notes.Add("category → " + (_catPick.Length == 0 ? "from the name" + (tc.Cat != null ? " (" + tc.Cat.Name + ")" : "") : _catPick) + " · its tab follows");
                TabPainter.FactsChanged();
            }
            catch (Exception ex) { notes.Add("category NOT saved — " + ex.Message); }
            _dirty.Remove("Category");
        }

        // Set when a drawing's tags must follow the new scale or stamp once it is in front.
        internal bool TagsMustFollow { get; private set; }

        // ── Opening the window: one per project ──────────────────────────
        public static DrawingsWindow Open(Project p, Action onChanged, Func<List<CountRow>> counts, Func<List<BlockDef>> blocks, Func<List<Category>> cats, string pickPath = null)
        {
            if (p == null) return null;
            // The same project's window is brought forward and, when asked, picks the given
            // drawing.
            if (_open != null && !_open._closed && _open._p != null && _open._p.Id == p.Id)
            {
                try
                {
                    if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                    _open.Activate();
                    if (!string.IsNullOrEmpty(pickPath)) _open.PickAsking(pickPath);
                }
                catch { }
                return _open;
            }
            // Another project's window is closed first; its close guard may keep it open.
            if (_open != null) { try { _open.Close(); } catch { } }
            // A window that stayed open after its close guard is returned instead of opening a
            // second one.
            if (_open != null && !_open._closed) return _open;
            // Opened this way the window never opens Sheets on load.
            var w = new DrawingsWindow(p, onChanged, counts, false, blocks, cats, pickPath);
            w.Show();
            return w;
        }

        public DrawingsWindow(Project p, Action onChanged = null, Func<List<CountRow>> counts = null, bool showRegister = false, Func<List<BlockDef>> blocks = null, Func<List<Category>> cats = null)
            : this(p, onChanged, counts, showRegister, blocks, cats, null)
        {
        }

        private DrawingsWindow(Project p, Action onChanged, Func<List<CountRow>> counts, bool showRegister, Func<List<BlockDef>> blocks, Func<List<Category>> cats, string pickPath)
        {
            _blocks = blocks;
            _cats = cats;
            // blocks and cats are stored before InitializeComponent, and the project fields after
            // it.
            InitializeComponent();
            Hn.FitScreen(this);
            _p = p;
            _changed = onChanged;
            _counts = counts;
            _pick = pickPath;
            // Owned by AutoCAD's main window; failure leaves it unowned.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = AutoCad.MainWindow.Handle; } catch { }
            Title = "Drawings — " + (p != null ? p.Code ?? "" : "No Project");
            _open = this;
            // Only clears _open while it still points to this window, so a newer window is not
            // dropped.
            Closed += (s, e) => { if (_open == this) _open = null; };
            // The close guard offers Save, then checks that nothing is left, or drops the card.
            Hn.GuardClose(this, "Drawings", CardChanges, () => { SaveCard(); return _dirty.Count == 0; }, DropCard);
            PreviewKeyDown += Walk_Key;
            PreviewTextInput += TypeToFind;
            // The list is built now from stored data; files are read once the window has loaded.
            Refresh();
            Loaded += (s, e) =>
            {
                ReadFacts();
                if (showRegister) OpenSheets();
            };
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before the base close, so idle callbacks already queued stop.
            _closed = true;
            base.OnClosed(e);
        }

        private void Say(string s) { Say(s, null); }

        private void Say(string s, string tone)
        {
            FootLine.Text = s ?? "";
            // A null tone uses the ok colour.
            FootDot.Fill = tone == "warn" ? Hn.Br(this, "HnAmber") : tone == "bad" ? Hn.Br(this, "HnDelta") : Hn.Br(this, "HnOk");
        }

        private void Refresh()
        {
            if (_p == null)
            {
                Rows.Children.Clear();
                Rows.Children.Add(new Border { Padding = new Thickness(10), Child = Hn.Hint(this, "No project is open. Open one in Projects.") });
                return;
            }
            _dwgs = Db.GetProjectDrawings(_p.Id);
            _sheets = Db.GetSheets(_p.Id);
            _lastFull = Db.LatestFull(Db.GetRevisions(_p.Id));
            // With no pick, the first listed drawing is picked.
            if (_pick == null && _dwgs.Count > 0) _pick = _dwgs[0].Path;
            Render();
            // The owner is told after every refresh; its exceptions are ignored.
            if (_changed != null) { try { _changed(); } catch { } }
        }

        private ProjectDrawing Picked()
        {
            foreach (var d in _dwgs)
                if (string.Equals(d.Path, _pick, StringComparison.OrdinalIgnoreCase)) return d;
            return null;
        }

        // The drawing's own sheets, by number, then by layout.
        private List<ProjectSheet> SheetsOf(ProjectDrawing d)
        {
            var mine = new List<ProjectSheet>();
            foreach (var s in _sheets)
                if (string.Equals(s.Path, d.Path, StringComparison.OrdinalIgnoreCase)) mine.Add(s);
            mine.Sort((a, b) =>
            {
                int na = SheetSet.NumberOf(a), nb = SheetSet.NumberOf(b);
                // Unnumbered sheets go last and equal numbers sort by layout: sheets numbered 2,
                // none and 1 come out 1, 2, none.
                if (na <= 0) na = int.MaxValue;
                if (nb <= 0) nb = int.MaxValue;
                int c = na.CompareTo(nb);
                return c == 0 ? string.Compare(a.Layout, b.Layout, StringComparison.OrdinalIgnoreCase) : c;
            });
            return mine;
        }

        private void Render()
        {
            RenderList();
            RenderCard();
            Foot();
        }

        private Brush ToneBrush(string tone)
        {
            switch (tone)
            {
                case "ok": return Hn.Br(this, "HnOk");
                case "amber": return Hn.Br(this, "HnAmber");
                case "bad": return Hn.Br(this, "HnDelta");
                // Unknown tones use the off ink.
                default: return Hn.Br(this, "HnInkOff");
            }
        }

        private static string ShortWhen(string stamp)
        {
            DateTime t;
            // A stamp not in "yyyy-MM-dd HH:mm" form is returned as it is.
            if (!DateTime.TryParseExact(stamp ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                return stamp ?? "";
            // Today and yesterday are named; other dates this year drop the year, and older ones
            // drop the time.
            if (t.Date == DateTime.Today) return "today " + t.ToString("HH:mm");
            if (t.Date == DateTime.Today.AddDays(-1)) return "yesterday " + t.ToString("HH:mm");
            return t.ToString(t.Year == DateTime.Today.Year ? "d MMM HH:mm" : "d MMM yyyy", CultureInfo.InvariantCulture);
        }

        // Who else has the drawing open; null when nobody or only you.
        internal string WhoWords(string path)
        {
            if (!ManySeats.On || string.IsNullOrEmpty(path)) return null;
            try
            {
                string words = WhoIsIn.Words(WhoIsIn.Read(path, PeopleLines()));
                // Only other people count: "open by you" becomes null.
                return words == null || words == "open by you" ? null : words;
            }
            catch (Exception ex) { Fault.Note("Drawings — who is in a drawing", ex); return null; }
        }

        // The roster, read again when it is older than 5 s.
        private List<People.Person> PeopleLines()
        {
            if (!ManySeats.On) return null;
            try
            {
                if (_people == null || (DateTime.Now - _peopleAt).TotalSeconds > 5)
                {
                    // The roster comes from the current project's file; a missing file gives an
                    // empty roster.
                    string file = Db.ProjectFileOf(Db.CurrentProjectId());
                    _people = string.IsNullOrEmpty(file) ? new List<People.Person>() : People.ReadAll(file);
                    _peopleAt = DateTime.Now;
                }
                return _people;
            }
            catch (Exception ex) { Fault.Note("Drawings — the people lines", ex); return null; }
        }

        internal string HeldWords(ProjectDrawing d, DrawingFacts f)
        {
            DateTime? since;
            string who = WhoIsIn.Holder(d == null ? null : d.Path, f == null ? null : f.LockHolder, PeopleLines(), out since);
            return DrawingsList.ChipWords(DwgState.OpenElsewhere, who, null, since);
        }

        private string Verdict(ProjectDrawing d, DrawingFacts f, List<ProjectSheet> mine, out string tone)
        {
            // Checks run in order: missing, another seat, a lock, edited after the issue, a wrong
            // stamp, then sheet and issue state.
            if (d.Missing) { tone = "bad"; return "not at its path"; }
            string who = WhoWords(d.Path);
            if (who != null) { tone = null; return who; }
            if (f != null && f.LockedElsewhere) { tone = null; return HeldWords(d, f); }
            if (EditedAfterIssue(d, f)) { tone = "amber"; return "edited after " + _lastFull.Label; }
            if (StampWrong(d))
            {
                // An empty stamp means not stamped; any other stamp names another project.
                bool none = _stamp[d.Path] == "";
                tone = none ? "amber" : "bad";
                return none ? "not stamped" : "stamped for another project";
            }
            if (mine.Count == 0 && f == null) { tone = null; return "reading…"; }
            if (mine.Count == 0) { tone = null; return "no sheet in the set"; }
            if (AnyAt(mine, _lastFull)) { tone = "ok"; return "in step with " + _lastFull.Label; }
            tone = null;
            return "never issued";
        }

        // Saved on a later day than the last full issue its sheets went in.
        private bool EditedAfterIssue(ProjectDrawing d, DrawingFacts f)
        {
            if (_lastFull == null || f == null || !f.Exists) return false;
            DateTime issued;
            // Without a parseable issue date or file stamp, nothing counts as edited.
            if (!DateTime.TryParse(_lastFull.Date ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out issued)) return false;
            DateTime saved;
            if (!DateTime.TryParseExact(f.FileStamp ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out saved)) return false;
            foreach (var s in _sheets)
            {
                if (!string.Equals(s.Path, d.Path, StringComparison.OrdinalIgnoreCase)) continue;
                // An own issue checks its record of sheets; otherwise the sheet's revision must
                // match the issue's.
                bool inIt = _lastFull.IsOwn ? WentIn(s, _lastFull) : string.Equals(s.Rev, _lastFull.Rev, StringComparison.OrdinalIgnoreCase);
                // The first sheet that went in decides by date alone: saved later the same day is
                // not edited, saved the next day is.
                if (inIt) return saved.Date > issued.Date;
            }
            return false;
        }

        private static bool WentIn(ProjectSheet s, ProjectRevision r)
        {
            try
            {
                var entries = IssueSheetsRecord.Read(r.Id);
                return entries != null && entries.Exists(e => e.Id == s.Id);
            }
            catch { return false; }
        }

        private static string Letter(ProjectSheet s)
        {
            // With no letter function, or a null letter, the stored revision text is shown.
            Func<ProjectSheet, string> letterOf = SheetSet.LetterOf;
            if (letterOf == null) return s.Rev;
            return letterOf(s) ?? s.Rev;
        }

        private bool StampWrong(ProjectDrawing d)
        {
            string stamp;
            // A stamp not read yet is never wrong.
            if (d.Path == null || !_stamp.TryGetValue(d.Path, out stamp)) return false;
            return !string.Equals(stamp, _p.Id, StringComparison.Ordinal);
        }

        private static bool AnyAt(List<ProjectSheet> mine, ProjectRevision rev)
        {
            if (rev == null) return false;
            foreach (var s in mine)
            {
                // An own revision counts any issued sheet; otherwise the sheet's revision must
                // match. A sheet renumbered since issue never counts.
                bool at = rev.IsOwn ? !string.IsNullOrEmpty(s.Rev) : string.Equals(s.Rev, rev.Rev, StringComparison.OrdinalIgnoreCase);
                if (at && !s.MovedSinceIssue) return true;
            }
            return false;
        }

        private string SheetState(ProjectSheet s, ProjectDrawing d, DrawingFacts f, out string ink)
        {
            ink = "HnInk2";
            // A missing file wins, then renumbering, then an edit after the last full issue, then
            // the sheet's revision.
            if (d.Missing) { ink = "HnDelta"; return "✕ file not found"; }
            if (s.MovedSinceIssue)
            {
                ink = "HnAmber";
                return "was " + s.IssuedNumber + " at Rev " + Letter(s) + " — renumbered";
            }
            if (!string.IsNullOrEmpty(s.Rev) && _lastFull != null)
            {
                bool inIt = _lastFull.IsOwn ? WentIn(s, _lastFull) : string.Equals(s.Rev, _lastFull.Rev, StringComparison.OrdinalIgnoreCase);
                if (inIt && EditedAfterIssue(d, f)) { ink = "HnAmber"; return "file edited since " + Letter(s); }
            }
            if (!string.IsNullOrEmpty(s.Rev))
                return "Rev " + Letter(s) + (string.IsNullOrEmpty(s.Issued) ? "" : " · " + Iso.Short(s.Issued));
            ink = "HnInkOff";
            return "never issued";
        }

        private void Foot()
        {
            // The count line adds a reading note while the idle reads run.
            CountLine.Text = DrawingsList.CountLine(_dwgs.Count, _sheets.Count) + (_reading ? " · reading the files…" : "");
            if (_dirty.Count > 0) { SayDirty(); return; }
            if (string.IsNullOrEmpty(FootLine.Text))
                Say(_dwgs.Count == 0 ? "Add the project's drawings — ＋ Add Drawings" : "Pick a drawing · ↑ ↓ walk the list · Enter opens · type to find");
        }

        // ↑ ↓ walk the list in the order it shows.
        private void Walk_Key(object sender, KeyEventArgs e)
        {
            // Esc, Enter and Delete are handled first by ListKey.
            if (ListKey(e)) return;
            if (e.Key != Key.Up && e.Key != Key.Down) return;
            var focus = Keyboard.FocusedElement as DependencyObject;
            // Multi-line text boxes and combos keep their own arrow keys.
            if (focus is ComboBox || focus is ComboBoxItem || (focus is TextBox && ((TextBox)focus).AcceptsReturn)) return;
            if (_order.Count == 0) return;
            // A pick not in the walk starts from the top row; at the last row, Down stays there
            // and does nothing more.
            int at = _order.IndexOf(_pick ?? "");
            int to = e.Key == Key.Down ? Math.Min(_order.Count - 1, at + 1) : Math.Max(0, at - 1);
            if (at < 0) to = 0;
            e.Handled = true;
            if (to == at) return;
            PickAsking(_order[to]);
        }

        private void PickAsking(string path)
        {
            // Picking the same row only repaints the list.
            if (string.Equals(path, _pick, StringComparison.OrdinalIgnoreCase)) { RenderList(); return; }
            if (!LeaveCard()) return;
            _pick = path;
            Render();
            try
            {
                // Rows carry their path in Tag, so the picked row can be scrolled into view.
                foreach (var child in Rows.Children)
                {
                    var b = child as Border;
                    if (b != null && string.Equals(b.Tag as string, path, StringComparison.OrdinalIgnoreCase)) { b.BringIntoView(); break; }
                }
            }
            catch { }
        }

        // The files are read one at a time while the window is idle.
        private void ReadFacts()
        {
            if (_p == null || _closed) return;
            var todo = new List<string>();
            // Only paths not in _facts are read, so files already read are not read again.
            foreach (var d in _dwgs)
                if (!string.IsNullOrEmpty(d.Path) && !_facts.ContainsKey(d.Path)) todo.Add(d.Path);
            if (todo.Count == 0)
            {
                _reading = false;
                // With every file read, the sheet index is read once if missing, and the card
                // repaints if nothing is pending.
                if (_index == null)
                {
                    ReadIndex();
                    RenderList();
                    if (_dirty.Count == 0) RenderCard();
                }
                Foot();
                return;
            }
            _reading = true;
            Foot();
            // Reading starts at idle priority so the window stays responsive.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ReadOne(todo, 0)));
        }

        private void ReadOne(List<string> todo, int i)
        {
            if (_closed) return;
            // After the last file the index is read again, the list repaints, and the card
            // repaints if nothing is pending.
            if (i >= todo.Count)
            {
                _reading = false;
                ReadIndex();
                RenderList();
                Foot();
                if (_dirty.Count == 0) RenderCard();
                return;
            }
            string path = todo[i];
            try
            {
                var f = SheetOps.ReadFacts(path);
                _facts[path] = f;
                // The stamp cache follows the facts: no stamp removes the path.
                if (f != null && f.Stamp != null) _stamp[path] = f.Stamp;
                else _stamp.Remove(path);
                // New layouts found in the file can join the set; the sheets are reloaded only
                // when that happened.
                if (SheetOps.AbsorbLayouts(_p, path, f)) _sheets = Db.GetSheets(_p.Id);
            }
            catch (Exception ex) { Fault.Note("DrawingsWindow.ReadOne " + path, ex); }
            RenderList();
            Foot();
            // One file per idle pass; the next is queued only after this one is drawn.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ReadOne(todo, i + 1)));
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (_p == null) return;
            var m = new ContextMenu();
            var files = new MenuItem { Header = "From Files…" };
            files.Click += (s, a) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Add Drawings to " + _p.Code,
                    Filter = "AutoCAD drawings (*.dwg)|*.dwg|All files (*.*)|*.*",
                    Multiselect = true,
                };
                DialogStart.At(dlg, DialogStart.Drawings());
                if (dlg.ShowDialog() != true) return;
                // AddPaths reports what it did in the footer; the list reloads and the new files
                // are read.
                Say(SheetOps.AddPaths(_p, dlg.FileNames), "ok");
                Refresh();
                ReadFacts();
            };
            m.Items.Add(files);
            var open = new MenuItem { Header = "The Open Drawing" };
            open.Click += (s, a) =>
            {
                string why;
                string path = SheetOps.OpenDrawingPath(out why);
                if (path == null) { Say(why, "warn"); return; }
                Say(SheetOps.AddPaths(_p, new[] { path }), "ok");
                Refresh();
                ReadFacts();
            };
            m.Items.Add(open);
            try { DarkMenu.Apply(m, this); } catch { }
            m.PlacementTarget = AddBtn;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            m.IsOpen = true;
        }

        // The file on disk stays; it leaves the project with its sheets.
        private void Remove(ProjectDrawing d)
        {
            if (_p == null || d == null) return;
            int n = 0;
            // The number of sheets on this file goes into the question.
            foreach (var s in _sheets)
                if (string.Equals(s.Path, d.Path, StringComparison.OrdinalIgnoreCase)) n++;
            var dlg = new AskWindow(this, "Remove From the Project?",
                "The file on disk is not touched; its project stamp is cleared so it can join another project.",
                "Remove From the Project");
            dlg.Para("Remove *" + d.FileName + "* from " + _p.Code + "?" +
                (n > 0 ? " Its " + n + " sheet" + (n == 1 ? "" : "s") + " leave the set with it." : ""));
            dlg.Danger();
            if (dlg.ShowDialog() != true) return;
            Say(SheetOps.RemoveDrawing(_p, d), "ok");
            // Cached facts are dropped; the picked card and its pending edits go with the drawing.
            _facts.Remove(d.Path ?? "");
            if (string.Equals(_pick, d.Path, StringComparison.OrdinalIgnoreCase))
            {
                _pick = null;
                _dirty.Clear();
            }
            Refresh();
        }

        private void OpenOn(ProjectDrawing d, string layout)
        {
            if (d == null) return;
            bool ok;
            string words = SheetOps.OpenOn(d.Path, layout, out ok);
            Say(words, ok ? "ok" : "warn");
        }

        private void AddToSet(ProjectDrawing d, string layout)
        {
            if (_p == null || d == null || string.IsNullOrEmpty(layout)) return;
            try
            {
                // 0 joined means the layout was already in the set.
                if (SheetSet.JoinLayouts(_p, d.Path, new[] { layout }, null, true) > 0)
                    Say(layout + " is in the set · numbered as it joined", "ok");
                else
                    Say(layout + " was already in the set");
                _sheets = Db.GetSheets(_p.Id);
                Render();
                if (_changed != null) { try { _changed(); } catch { } }
            }
            catch (Exception ex) { Say(ex.Message, "warn"); }
        }

        private void Sheets_Click(object sender, RoutedEventArgs e) { OpenSheets(); }

        private void OpenSheets()
        {
            if (_p == null) return;
            // Sheets refreshes this window through its callback.
            SheetsWindow.Open(_p, () => Refresh(), _counts, _blocks, _cats);
        }

        private void OpenSheetsOn(string file)
        {
            if (_p == null) return;
            SheetsWindow.OpenOnFile(_p, file, () => Refresh(), _counts, _blocks, _cats);
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }

        /// <summary>
        /// What Info gathers for one row and its card: state, role, counts, number, title, fact
        /// line, chip, act and category.
        /// </summary>
        private sealed class RowInfo
        {
            public ProjectDrawing D;
            public DwgState State;
            public string FactsHover;
            public string CatColour;
            public bool Sheet;
            public bool Read;
            /// <summary>
            /// Showing counts own sheets plus, for a work file, the sheets that show it.
            /// </summary>
            public int Showing;
            public int Holds;
            public DrawingAsk.Reading AskR;
            public string Number = "";
            public string Title = "";
            public string Facts = "";
            /// <summary>
            /// Facts is the grey line under the title; Fact is the short word on the right.
            /// </summary>
            public string Fact = "";
            public string Chip = "";
            public string Act = "";
            public string Cat = "";
        }

        /// <summary>
        /// What one Set Up Once row shows: Changed draws an amber outline, Warn amber text, and Off
        /// hides the menu button.
        /// </summary>
        private sealed class RowWords
        {
            public string Value;
            public string Hint;
            public string Swatch;
            public bool Changed;
            public bool Warn;
            public bool Off;
        }
    }
}
