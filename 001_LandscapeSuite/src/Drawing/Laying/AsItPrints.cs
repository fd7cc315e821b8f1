using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>As It Prints. One switch, off until someone turns it on; while it is on the marks stand on the paper.
    /// Lights draws those marks; this is the machine behind the door: which drawing this command owns, when a drawing
    /// needs reading, whether a command was still running, and what switching the tab is allowed to do.</summary>
    internal static class AsItPrints
    {
        /// <summary>The command on the drawing it was asked on: judges it and turns it on.</summary>
        public const string OpenCommand = "LSLENS";
        /// <summary>The command the door sends, set to the sheet named in the ask.</summary>
        public const string GoCommand = "LSLENSGO";
        /// <summary>The command the door sends when the front is already where the ask goes: no tab is switched.</summary>
        public const string HereCommand = "LSLENSHERE";

        public static event Action<bool> Switched;

        private static bool _on;
        public static bool On { get { return _on; } }

        private static bool _installed;

        /// <summary>"1" when the layout's marks are on: which ones stand there is for the sheets' tab, not here.</summary>
        private static bool MarksOn { get { return LensSeat.Get("marks") != "0"; } }

        /// <summary>The signature of the front's current state: which drawing, which tab. The state can change without an
        /// event, so a timer compares signatures.</summary>
        private static string _seen = "";

        /// <summary>The one command the door may send in a hurry, picked by whatever is active when its hand arrives.</summary>
        private static Ask _ask;

        /// <summary>The drawing whose command line is being waited on, and the command the ask is owed to.</summary>
        private static Document _waitDoc;
        private static string _waitFor = "";

        /// <summary>The monitor the hover rides on, and the drawing it rides on.</summary>
        private static PointMonitorEventHandler _mon;
        private static Document _monDoc;

        /// <summary>The mark the cursor is on now, or -2: the sign only refreshes on a change of that fact.</summary>
        private static int _hoverOwed = -2;

        /// <summary>The open listing, beside the tab's count, and the box the card stands beside.</summary>
        private static AsItPrintsList _list;
        private static FrameworkElement _anchor;
        private static WhyCardWindow _card;

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static void Install()
        {
            // Install runs once; the handlers, the timer and the hooks are never added twice.
            if (_installed) return;
            _installed = true;
            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager;
                dm.DocumentActivated += (s, e) =>
                {
                    try { HookEditor(e.Document); Refresh(); PrintsStatusPane.Update(); }
                    catch (Exception ex) { Fault.Note("As It Prints — a drawing in front", ex); }
                };
                dm.DocumentToBeDestroyed += (s, e) =>
                {
                    // Only the drawing that carries the monitor is unhooked; the marks, the
                    // listing and the seen signature are cleared for any closing drawing, so the
                    // next timer tick counts whatever comes to the front as a change.
                    try { if (e.Document != null && ReferenceEquals(e.Document, _monDoc)) UnhookEditor(); Lights.ClearPrints(); CloseList(); _seen = ""; }
                    catch { }
                };
                SheetStore.Changed += OnSheetsChanged;
                // When the layout manager cannot be reached, install carries on without tab
                // events; the timer still catches tab changes.
                try { Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.LayoutSwitched += (s, e) => { try { OnTabChanged(); } catch (Exception ex) { Fault.Note("As It Prints — a tab switch", ex); } }; } catch { }
                TabPainter.SheetDoor = TabPress;
                DoubleClickHook.OnSingleClick = SingleClick;
                HookEditor(dm.MdiActiveDocument);
                // The timer polls every 300 ms at Background priority, comparing KeyNow signatures
                // to catch drawing and tab changes that raise no event.
                _watch = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
                // Errors in a tick are swallowed so the timer keeps running.
                _watch.Tick += (s, e) => { try { Watch(); } catch { } };
                _watch.Start();
            }
            catch (Exception ex) { Fault.Note("AsItPrints.Install", ex); }
        }

        /// <summary>The switch's handedness.</summary>
        private enum Drop { None, Ribbon, Pane, Typed }
        private static Drop _drop = Drop.None;
        /// <summary>Where the cursor was when the pane's switch was pressed, in device-independent points.</summary>
        private static double _paneX = double.NaN;
        private static double _paneY = double.NaN;

        /// <summary>The ribbon's switch: while the front is a work file the button does not switch it blind — the
        /// chooser drops from it.</summary>
        public static void RibbonPress()
        {
            Document doc = Active();
            if (doc == null) return;
            _drop = Drop.Ribbon;
            if (IsWorkNow(doc)) { ChooserSoon(doc); return; }
            if (_on) { Off(doc, true); return; }
            // It switches on directly only on a layout with a result and a reading, with no read
            // owed; otherwise the door reads through a command, parked until any running command
            // ends.
            if (!InModel(doc) && Result(doc) != null && SheetWatch.ReadOf(doc) != null && !SheetWatch.Owed(doc)) TurnOn(doc, true);
            else Door(doc, spot: null, list: false, sheet: InModel(doc) ? null : Ctab(), waitForCommand: true, cancel: false);
        }

        /// <summary>A press on the As It Prints pane: the same door, in the words for a pane.</summary>
        public static void PanePress()
        {
            Document doc = Active();
            if (doc == null) return;
            POINT p;
            if (GetCursorPos(out p))
            {
                // Cursor pixels become device-independent points. Example: at 144 dpi unit is 1.5,
                // so pixel 900 becomes 600.
                double unit = LensScreen.SystemDpi() / 96.0;
                _paneX = p.X / unit;
                _paneY = p.Y / unit;
            }
            else _paneX = _paneY = double.NaN;
            _drop = Drop.Pane;
            if (IsWorkNow(doc)) { ChooserSoon(doc); return; }
            // A pane press cancels any running command and goes by the current tab.
            Door(doc, spot: null, list: false, sheet: null, waitForCommand: false, cancel: true);
        }

        /// <summary>The command typed on a work file must not head blind into an Open dialog either: the chooser drops
        /// instead.</summary>
        public static void Typed(Document doc)
        {
            if (doc == null) return;
            _drop = Drop.Typed;
            if (IsWorkNow(doc)) { ChooserSoon(doc); return; }
            if (_on) { Off(doc, true); return; }
            if (!InModel(doc))
            {
                // Reading first, then the judgment: a work file found by the reading lands on the chooser.
                SheetWatch.ReadNow(doc);
                if (IsWorkNow(doc)) { ChooserSoon(doc); return; }
                TurnOn(doc, true);
                return;
            }
            // On the model tab the typed command is answered by a new command about this drawing;
            // no running command is cancelled.
            _ask = new Ask { Path = PathOf(doc) };
            Send(doc, waitForCommand: false, cancel: false);
        }

        private static void TurnOn(Document doc, bool say)
        {
            // Listeners hear only the change from off to on; a TurnOn while already on repaints
            // and may speak, but raises nothing.
            bool was = _on;
            _on = true;
            HookEditor(doc);
            Refresh();
            if (!was) Raise();
            if (say) Say(doc, OnWords(doc));
        }

        private static void Off(Document doc, bool say)
        {
            _on = false;
            Lights.ClearPrints();
            CloseList();
            // Off always raises, even when it was already off.
            Raise();
            if (say && doc != null) Say(doc, "As It Prints is off. The As It Prints button turns it on again.");
        }

        private static void Raise()
        {
            var h = Switched;
            // A failing listener is noted and does not stop the switch or other callers.
            if (h != null) { try { h(_on); } catch (Exception e) { Fault.Note("As It Prints — a listener of its switch", e); } }
        }

        private static string OnWords(Document doc)
        {
            SheetResult res = Result(doc);
            if (res == null) return "As It Prints is on: this drawing is not judged (not one of the open project's drawings, or not read yet) — the marks come at the end of your next command.";
            if (InModel(doc))
                return "As It Prints is on: it works on the sheets — open a layout tab.";
            string sheet = Ctab();
            if (!IsSheetLayout(SheetWatch.ReadOf(doc), sheet))
                return "As It Prints is on: " + sheet + " is not a sheet — As It Prints judges sheets, a layout that carries the title block.";
            int n = res.CountOf(sheet);
            // A sheet with no words of its own is named by its tab.
            string woods; if (!res.SheetWords.TryGetValue(sheet, out woods) || string.IsNullOrEmpty(woods)) woods = sheet;
            if (n == 0) return "As It Prints is on " + woods + ": it reads on paper. It stays on as you go from tab to tab; the As It Prints button turns it off.";
            // The viewport hint is added only while the view is down inside a viewport, where
            // paper marks are not seen.
            return "As It Prints is on " + woods + ": " + n.ToString(Inv) + " to look at. A press on a mark opens its Why? and its fix; the tab's " + n.ToString(Inv) + " lists them. It stays on as you go from tab to tab; the As It Prints button turns it off." + (OnPaper() ? "" : " The marks stand on the paper: double-click outside the viewport to see them.");
        }

        /// <summary>True while the layout's window stands on its paper, not down inside the viewport.</summary>
        private static bool OnPaper()
        {
            // CVPORT 1 is the layout's paper; any failure counts as on paper.
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CVPORT"), Inv) == 1; }
            catch { return true; }
        }

        private static DispatcherTimer _watch;

        /// <summary>The state changed without a signal: re-read, repaint, and follow the tab.</summary>
        private static void Watch()
        {
            Document doc = Active();
            string sig = KeyNow(doc);
            if (sig == _seen) return;
            _seen = sig;
            Refresh();
            // A tab switch raises nothing else for the status sign to ride on: it follows from here, each tab change.
            PrintsStatusPane.Update();
            // Narration is skipped while Go is switching the tab itself (_quiet) and while a tab's
            // count is still waiting on its own ask, which TabAsk answers below; otherwise each
            // followed tab would be spoken twice.
            if (_on && !_quiet && doc != null && !InModel(doc) && (_ask == null || !_ask.FromTab))
            {
                var res = Result(doc);
                if (res != null && IsSheetLayout(SheetWatch.ReadOf(doc), Ctab()))
                {
                    string sheet = Ctab();
                    string words; if (!res.SheetWords.TryGetValue(sheet, out words) || string.IsNullOrEmpty(words)) words = sheet;
                    int n = res.CountOf(sheet);
                    Say(doc, "As It Prints follows you: " + words + (n > 0 ? " · " + n.ToString(Inv) + " to look at." : " reads on paper."));
                }
            }
            TabAsk(doc);
        }

        private static bool _quiet;

        /// <summary>A tab switch is followed at idle, once the switch is behind: a comparison made inside it would hear
        /// nothing.</summary>
        private static void OnTabChanged()
        {
            try
            {
                // ApplicationIdle runs Watch after the tab switch has finished; if queuing fails
                // it runs at once.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => { try { Watch(); } catch { } }));
            }
            catch { Watch(); }
        }

        /// <summary>A tab's count asks LSLENSGO to go to it; when the tab was switched by other means the ask is
        /// followed here instead, once.</summary>
        private static void TabAsk(Document doc)
        {
            var ask = _ask;
            if (doc == null || ask == null || !ask.FromTab) return;
            // An ask from a tab's count lives five seconds; an older one is dropped so a much
            // later manual switch does not open the listing.
            if ((DateTime.Now - ask.At).TotalSeconds > 5) { _ask = null; return; }
            // Waits, leaving the ask in place, until the front is exactly the asked sheet,
            // compared without regard to case.
            if (InModel(doc) || !string.Equals(Ctab(), ask.Sheet, StringComparison.OrdinalIgnoreCase)) return;
            _ask = null;
            TurnOn(doc, true);
            if (ask.List) ShowListSoon(ask.Sheet);
        }

        private static void OnSheetsChanged(string path)
        {
            try
            {
                Document doc = Active();
                if (doc != null && DrawingPath.Same(path, PathOf(doc))) Refresh();
                PrintsStatusPane.Update();
            }
            catch (Exception ex) { Fault.Note("As It Prints — the sheets' rows were not followed", ex); }
        }

        /// <summary>Repaint once the command stimulus and its writes are behind; never drive the command's commit from inside it.</summary>
        private static void RefreshSoon()
        {
            // The repaint runs at ApplicationIdle, after the command that asked for it has
            // finished.
            try { Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => { try { Refresh(); } catch { } })); }
            catch { }
        }

        /// <summary>An open listing repaints its pictures (a fix may have landed) and closes when its tab is left.</summary>
        private static void RefreshList()
        {
            try
            {
                if (_list == null) return;
                Document doc = Active();
                // The listing belongs to one tab: on the model, another tab or no drawing, it
                // closes.
                if (doc == null || InModel(doc) || !string.Equals(Ctab(), _list.Sheet, StringComparison.OrdinalIgnoreCase)) { CloseList(); return; }
                FillList(doc, _list.Sheet);
            }
            catch (Exception ex) { Fault.Note("As It Prints — the list followed", ex); }
        }

        /// <summary>Paint the marks of the sheet being looked at, or take them all down. Separate from the listing: a
        /// repaint every three tenths of a second must not close or rebuild the open list.</summary>
        public static void Refresh()
        {
            try
            {
                Document doc = Active();
                // Off, with no drawing, or on the model tab, the marks come down; the listing is
                // still refreshed so it closes with them.
                if (!_on || doc == null || InModel(doc)) { Lights.ClearPrints(); RefreshList(); return; }   // off paper: nothing stands
                SheetRead read = SheetWatch.ReadOf(doc);
                SheetResult res = Result(doc);
                string sheet = Ctab();
                // A drawing with no reading or no result shows no marks.
                if (res == null || read == null) { Lights.ClearPrints(); RefreshList(); return; }
                var marks = LayoutMarks.For(read, res, sheet);
                // The flag passed is the inverse of MarksOn.
                Lights.Prints(doc, sheet, marks, !MarksOn);   // the marks are the sheet's own

                RefreshList();
            }
            catch (Exception ex) { Fault.Note("As It Prints — the marks", ex); }
            finally { PrintsStatusPane.Update(); }
        }

        // =============================================================================== the hover ===========
        private static void HookEditor(Document doc)
        {
            // The monitor is removed from the old drawing before it is added to a new one, so at
            // most one drawing carries OnMonitor at a time and _monDoc always names that drawing.
            if (ReferenceEquals(doc, _monDoc) && _mon != null) return;   // already hooked on this drawing: never add the monitor twice
            UnhookEditor();
            if (doc == null) return;
            try { _mon = OnMonitor; doc.Editor.PointMonitor += _mon; _monDoc = doc; }
            catch (Exception ex) { Fault.Note("As It Prints — the hover's watch", ex); }
        }

        private static void UnhookEditor()
        {
            if (_monDoc == null) return;
            try { _monDoc.Editor.PointMonitor -= _mon; } catch { }
            _monDoc = null; _mon = null;
        }

        private static void OnMonitor(object sender, PointMonitorEventArgs e)
        {
            if (!_on) return;
            try
            {
                Document doc = _monDoc;
                // The hover reads marks only when the drawing has no open transaction and is on a
                // layout.
                if (doc == null || !CursorRead.NoTransaction(doc) || InModel(doc)) return;
                PrintMark m = Lights.PrintsAt(doc, e.Context.RawPoint);
                // -1 means no mark under the cursor; the field starts at -2 so the very first
                // event always triggers a repaint.
                int owed = m == null ? -1 : m.Number;
                // The tooltip is added on every monitor event, even when the mark has not changed,
                // because each event builds its tooltip from scratch.
                if (m != null) { try { e.AppendToolTipText(m.Title + "\n" + m.Caption + " · a press: Why? and its fix"); } catch { } }
                if (owed == _hoverOwed) return;
                _hoverOwed = owed;
                // The queued repaint reads _hoverOwed when it runs, not when it was queued, so a
                // burst of moves paints only the latest mark.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { try { Lights.PrintsHover(_hoverOwed); } catch { } }));
            }
            catch { }
        }

        // =========================================================================== the single click ========
        private static bool SingleClick(Point3d raw)
        {
            if (!_on) return false;
            try
            {
                Document doc = Active();
                if (doc == null || InModel(doc)) return false;
                // A click during a running command is not claimed, so it reaches that command.
                if (!string.IsNullOrEmpty(doc.CommandInProgress)) return false;
                PrintMark m = Lights.PrintsAt(doc, raw);
                // A mark with no row has no Why? to show, so the click passes on.
                if (m == null || m.Row == null) return false;  // an unnumbered sign is not this talk
                SheetRow row = m.Row;
                // The card opens after the click handler returns; returning true claims the click
                // so it is not also handled as a normal pick.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try { WhyCard(doc, row, null); }
                    catch (Exception ex) { Fault.Note("As It Prints — a mark pressed", ex); }
                }));
                return true;
            }
            catch { return false; }
        }

        // ============================================================================ the tab's count =========
        private static bool TabPress(string sheet, FrameworkElement anchor)
        {
            Document doc = Active();
            // With no drawing or no sheet the press is claimed and nothing happens.
            if (doc == null || string.IsNullOrEmpty(sheet)) return true;
            _anchor = anchor;
            if (!InModel(doc) && string.Equals(Ctab(), sheet, StringComparison.OrdinalIgnoreCase))
            {
                // On the tab in front the press switches the mode on if needed and opens the
                // listing; no command is sent.
                if (!_on) TurnOn(doc, say: true);
                ShowListSoon(sheet);
                return true;
            }
            // Another tab, or out on the model — the ask waits a moment for the tab to switch by itself; when it does not,
            // the command is sent once and the listing opens on the judged tab.
            var ask = new Ask { Path = PathOf(doc), Sheet = sheet, List = true, FromTab = true, At = DateTime.Now };
            _ask = ask;
            // 800 ms gives the tab time to switch by itself; the timer fires once and stops
            // itself.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                try
                {
                    // A newer ask replaces this one in _ask; the reference check makes a stale
                    // timer do nothing.
                    if (!ReferenceEquals(_ask, ask)) return;
                    Document d = Active();
                    // With a command running the ask is dropped rather than sent over it.
                    if (d == null || !string.IsNullOrEmpty(d.CommandInProgress)) { _ask = null; return; }
                    // Clearing FromTab stops TabAsk from also answering this ask after the command
                    // has been sent for it.
                    ask.FromTab = false;
                    Send(d, false, false);
                }
                catch (Exception ex) { Fault.Note("As It Prints — the tab's count, switched by LSLENSGO", ex); }
            };
            t.Start();
            // Returning false lets the tab press carry on as a normal tab switch; TabAsk answers
            // the ask if that switch lands within five seconds.
            return false;
        }

        private static void ShowListSoon(string sheet)
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try { ShowList(sheet); } catch (Exception ex) { Fault.Note("As It Prints — the list", ex); }
            }));
        }

        private static void ShowList(string sheet)
        {
            Document doc = Active();
            if (doc == null) return;
            // Only one listing stands at a time.
            CloseList();
            _list = new AsItPrintsList(KitDict);
            _list.Picked = m => PickRow(doc, m);
            _list.MarksSwitched = on =>
            {
                LensSeat.Put("marks", on ? "1" : "0");
                // The seat's value is read by every sheet's paint, so one repaint is enough.
                Refresh();   // the seat governs every sheet: the open list repaints
            };
            // CloseList has already set _list to null before Close, so this handler finds nothing
            // left to clear in that case; it clears _list when the user closes the window.
            _list.Closed += (s, e) => _list = null;
            FillList(doc, sheet);
            // The list stands at the tab's count, or at the anchor that was pressed.
            FrameworkElement above = TabPainter.CountOf(sheet) ?? _anchor;
            _list.ShowAbove(above);
        }

        private static void FillList(Document doc, string sheet)
        {
            if (_list == null) return;
            SheetResult res = Result(doc);
            SheetRead read = SheetWatch.ReadOf(doc);
            string woods = sheet;
            { string w; if (res != null && res.SheetWords.TryGetValue(sheet, out w) && !string.IsNullOrEmpty(w)) woods = w; }
            var marks = res == null || read == null ? new List<PrintMark>() : LayoutMarks.For(read, res, sheet);
            int n = res == null ? 0 : res.CountOf(sheet);
            string note = res == null ? "This drawing is not judged: not one of the open project's drawings, or not read yet."
                : SheetWatch.AfterUndo(doc) ? "As it was before your undo — read again at the end of your next command (Ctrl+Y stays yours)."
                : SheetWatch.Held(doc) ? "As of its last read: this drawing takes a while to read, so it is read again when As It Prints is next turned on." : "";
            // The listing's thumbnails are 56 × 36 at step 1.0.
            _list.Fill(sheet, woods, n, marks, rw => PaintRow(doc, rw, pxW: 56, pxH: 36, step: 1.0), MarksOn, note, PathOf(doc));
        }

        private static void CloseList()
        {
            // _list is cleared before Close so a Closed handler or refresh that runs during Close
            // finds no list.
            var l = _list;
            _list = null;
            if (l != null) { try { l.Close(); } catch { } }
        }

        /// <summary>A mark of the list picked: its spot stands centred when it is off the window (one zoom, one undo);
        /// the card is the Why? of that mark, beside the list.</summary>
        private static void PickRow(Document doc, PrintMark m)
        {
            if (m == null || m.Row == null) return;
            try
            {
                if (!InView(m))
                {
                    // Centred at the current view's height. One ZOOM is one undo.
                    LayPt spot = m.HasBox ? new LayPt((m.X0 + m.X1) / 2, (m.Y0 + m.Y1) / 2) : m.DiscAt;
                    // VIEWSIZE is the current view height; 100 is used when it cannot be read, so
                    // the zoom keeps its height rather than changing scale.
                    double vs = 100; try { vs = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("VIEWSIZE"), Inv); } catch { vs = 100; }
                    QueuedCommand.Mark();
                    // The leading apostrophe runs ZOOM transparently, inside whatever command is
                    // active; "R" keeps every digit and the invariant culture keeps a decimal
                    // point even where the system uses a comma.
                    doc.SendStringToExecute("'_.ZOOM _C " + spot.X.ToString("R", Inv) + "," + spot.Y.ToString("R", Inv) + " " + vs.ToString("R", Inv) + " ", true, false, false);
                }
            }
            catch (Exception ex) { Fault.Note("As It Prints — the view to a mark", ex); }
            WhyCard(doc, m.Row, _list);
        }

        /// <summary>True while the mark's cross stands in the window: no zoom then (the viewer's view stays).</summary>
        private static bool InView(PrintMark m)
        {
            try
            {
                // Inside a viewport the test always says in view, so nothing zooms the model view
                // a viewer is working in.
                if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CVPORT"), Inv) != 1) return true;  // inside a viewport: the view is left alone
                Point3d c = (Point3d)Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("VIEWCTR");
                double h = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("VIEWSIZE"), Inv);
                Point2d scr = (Point2d)Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("SCREENSIZE");
                // The view's width follows the screen's aspect. Example: height 100 on a 1600×800
                // screen gives width 200, so a mark counts as in view within 100 units left or
                // right and 50 up or down of the centre.
                double w = scr.Y > 0 ? h * scr.X / scr.Y : h;
                double mx = m.HasBox ? (m.X0 + m.X1) / 2 : m.DiscAt.X, my = m.HasBox ? (m.Y0 + m.Y1) / 2 : m.DiscAt.Y;
                return Math.Abs(mx - c.X) <= w / 2 && Math.Abs(my - c.Y) <= h / 2;
            }
            catch { return true; }
        }

        /// <summary>Open the Why? card beside the window its press came from (the list), or beside the cursor when there
        /// is none, with the card's fixes for the drawing the row is judged in.</summary>
        private static void WhyCard(Document doc, SheetRow row, Window beside)
        {
            if (row == null || doc == null) return;
            try
            {
                // Only one card stands at a time; a new press closes the old one first.
                if (_card != null) { try { _card.Close(); } catch { } _card = null; }
                string judged = PathOf(doc);
                // A row with no FixIn is fixed in the drawing it was judged in.
                string fixHome = string.IsNullOrEmpty(row.FixIn) ? judged : row.FixIn;
                string rest = row.Laid
                    ? "A note: laid at true size, its joints are the real tiles · nothing here scales them · Esc closes the card"
                    : DrawingPath.Same(fixHome, judged)
                        ? "One press, one Ctrl+Z · the mark goes when it reads · Esc closes the card"
                        // A row lives in ONE drawing: the fix of a row that lives in another opens that one.
                        : "It lives in " + System.IO.Path.GetFileNameWithoutExtension(fixHome) + ": Open & … opens it in front, zoomed to it, and the fix is one Ctrl+Z there · Esc closes the card";
                var read = SheetWatch.ReadOf(doc);
                Func<int, WhyPlan> plan = i =>
                {
                    if (read == null) return null;
                    // Same keying as in PaintRow: both share one index and one cache, so whichever
                    // runs first builds them for the current reading.
                    if (!ReferenceEquals(_rowIndexOf, read.Model))
                    {
                        _rowIndexOf = read.Model;
                        // A model denominator of zero or less counts as 100, and Mm is floored at
                        // 1e-9 so the division never divides by zero.
                        _rowIndex = new PaperIndex(read.Model, 170d * (read.ModelDen > 0 ? read.ModelDen : 100) / Math.Max(1e-9, read.Mm));
                        _rowCache.Clear();
                    }
                    var lay = read.Layouts.FirstOrDefault(l => string.Equals(l.Name, row.Sheet, StringComparison.OrdinalIgnoreCase));
                    var vp = lay == null ? null : lay.Vps.FirstOrDefault(v => v != null && v.Handle == row.VpHandle);
                    // The page limits of the viewport's own kind of sheet.
                    PaperLimits limits = null;
                    // The viewport's type picks its sheet's limits; with no viewport the default
                    // sheet type is used, and any failure leaves no limits.
                    try { limits = SheetPrefs.Limits(vp != null ? (SheetType)(int)vp.Type : default(SheetType)); } catch { limits = null; }
                    var wp = WhyPictures.Plan(new WhyInput { Read = read, Row = row, ModelIndex = _rowIndex, Cache = _rowCache,
                        UnitsPerMm = UnitsPerMm(), Limits = limits }, i);
                    // Logging failures never stop the picture from being planned.
                    try { HatchTagLog.Line("why › " + row.Sheet + " · " + row.Viewport + " · " + row.Word + ": " + (wp.Index + 1) + " of " + wp.Count + ", drawn with the viewport's turn " + wp.TurnDeg.ToString("0.##", Inv) + "° (its view twist" + (vp != null ? " " + (vp.TwistRad * 180 / Math.PI).ToString("0.##", Inv) + "°" : "") + ")" + (string.IsNullOrEmpty(wp.Through) ? "" : ", through " + wp.Through) + " · " + wp.Caption); } catch { }
                    return wp;
                };
                _card = new WhyCardWindow(KitDict, row, plan, PaperFixes.PressesFor(row, judged), rest,
                    p => ToThePicture(doc, row, p),
                    SheetIndex.CardWhere(row, judged));
                _card.Closed += (s, e) => _card = null;
                try
                {
                    _card.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                    // Beside a visible list: 8 points to its right, bottom-aligned with it, never
                    // above the screen's top.
                    if (beside != null && beside.IsVisible) { _card.Left = beside.Left + beside.Width + 8; _card.Top = Math.Max(0, beside.Top + beside.Height - 330); }
                    else Near(_card);
                }
                catch { }
                _card.Show();
            }
            catch (Exception ex) { Fault.Note("As It Prints — the Why? card was not shown", ex); }
        }

        /// <summary>The card's reveal: the sheet zoomed to the picture's focus, on its paper; on another tab the door goes
        /// to that sheet first.</summary>
        private static void ToThePicture(Document doc, SheetRow row, WhyPlan p)
        {
            if (doc == null || row == null || p == null || !p.HasFocus) return;
            try
            {
                // Rows that stand on no sheet have nothing to zoom to.
                if (row.Sheet == "No Sheet Yet" || row.Sheet == "Not on Any Sheet") return;  // out on the model there is no sheet to zoom
                if (InModel(doc) || !string.Equals(Ctab(), row.Sheet, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The sheet's tab is not in front: the door goes to it.
                    Door(doc, spot: null, list: false, sheet: row.Sheet, waitForCommand: false, cancel: true);
                    return;
                }
                // Inside a viewport the sheet is not zoomed.
                if (!OnPaper()) return;
                var read = SheetWatch.ReadOf(doc);
                var lay = read == null ? null : read.Layouts.FirstOrDefault(l => string.Equals(l.Name, row.Sheet, StringComparison.OrdinalIgnoreCase));
                // Mm per paper unit from the layout, or 1 when the layout is unknown or reports
                // zero.
                double psPerUnit = lay != null && lay.MmPerPaperUnit > 0 ? lay.MmPerPaperUnit : 1;
                // The focus is in millimetres; dividing by mm per unit puts it in paper units.
                // Example: 50 mm at 25.4 mm per unit is about 1.97 units.
                LayPt center = p.FocusMm * (1.0 / psPerUnit);
                // Four times the focus's larger side, never under 12 mm, turned into paper units.
                // Example: a 5 × 2 mm focus at 1 mm per unit gives 20; a 2 × 1 mm focus gives 12.
                double size = Math.Max(Math.Max(p.FocusWmm, p.FocusHmm) * 4, 12) / psPerUnit;
                QueuedCommand.Mark();
                doc.SendStringToExecute("'_.ZOOM _C " + center.X.ToString("R", Inv) + "," + center.Y.ToString("R", Inv) + " " + size.ToString("R", Inv) + " ", true, false, false);
            }
            catch (Exception ex) { Fault.Note("As It Prints — the sheet to the picture", ex); }
        }

        /// <summary>Beside the cursor when the point is known: the card is about this press, not the middle of the screen.</summary>
        private static void Near(Window w)
        {
            POINT p;
            if (!GetCursorPos(out p)) { w.WindowStartupLocation = WindowStartupLocation.CenterScreen; return; }
            double unit = LensScreen.SystemDpi() / 96.0;          // pixels → device-independent points
            // The card is offered 24 points right of the cursor and 165 above it.
            double want = p.X / unit + 24, top = p.Y / unit - 165, screenW = SystemParameters.VirtualScreenWidth, screenH = SystemParameters.VirtualScreenHeight;
            // When the card would run past the right edge it moves to the cursor's left instead.
            if (want + 640 > screenW) want = p.X / unit - 640 - 24;
            // Both edges are kept on screen: the left never below 0, the top never below 0 nor so
            // low the card's bottom passes the screen.
            w.Left = Math.Max(0, want); w.Top = Math.Max(0, Math.Min(screenH - 330 - 40, top));
        }

        // ============================================================== the sheet's own pictures =================
        /// <summary>The units one paper millimetre spans on this screen (96 dpi when it cannot be read).</summary>
        private static double _unitsPerMm;
        private static double UnitsPerMm()
        {
            // The value is computed once and kept, so a later change of screen is not followed
            // until the add-in reloads.
            if (_unitsPerMm > 0) return _unitsPerMm;
            // 96 pixels per inch divided by 25.4 mm per inch, used when the screen's density
            // cannot be read.
            double u = 3.7795275590551185;
            try
            {
                string basis;
                double px = PaperGlassRead.DevicePxPerMm(Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle, out basis);
                double unit = LensScreen.SystemDpi() / 96.0;
                if (px > 0) u = PaperPane.UnitsPerMm(px, unit);
                else { double saved; if (double.TryParse(LensSeat.Get("glass"), System.Globalization.NumberStyles.Float, Inv, out saved) && saved > 0) u = PaperPane.UnitsPerMm(saved, unit); }
            }
            catch { u = 3.7795275590551185; }
            _unitsPerMm = u;
            return u;
        }

        /// <summary>The Why? pictures are one row's plan stack; the model's spatial index is a PaperIndex built on
        /// first need, per drawing, and kept — a new read of the drawing empties them.</summary>
        private static PaperIndex _rowIndex;
        private static List<PaperPrim> _rowIndexOf;
        private static readonly PaperCache _rowCache = new PaperCache();

        /// <summary>The row's own geometry on paper around its spot — on the layout's paper, or through its viewport
        /// onto the model at the turn the viewport prints it with. Null when the drawing's reading is not there.</summary>
        private static PaperPicture PaintRow(Document doc, SheetRow row, double pxW, double pxH, double step)
        {
            if (row == null || doc == null) return null;
            SheetRead read = SheetWatch.ReadOf(doc);
            if (read == null) return null;
            // The index belongs to the drawing's reading: the same object while the reading stands, and a fresh build —
            // and an emptied cache — the moment a new read takes its place.
            if (!ReferenceEquals(_rowIndexOf, read.Model))
            {
                _rowIndexOf = read.Model;
                _rowIndex = new PaperIndex(read.Model, 170d * (read.ModelDen > 0 ? read.ModelDen : 100) / Math.Max(1e-9, read.Mm));
                _rowCache.Clear();
            }
            SheetLayout lay = read.Layouts.FirstOrDefault(l => string.Equals(l.Name, row.Sheet, StringComparison.OrdinalIgnoreCase));
            PaperLayer layer;
            LayPt inPaper;
            if (lay != null && row.Viewport == "Its Paper")
            {
                // A row on the paper itself uses the layout's paper geometry with no turn.
                layer = new PaperLayer { Index = new PaperIndex(lay.Paper, 170.0 / Math.Max(1e-9, lay.MmPerPaperUnit)), MmPerUnit = lay.MmPerPaperUnit, Model = false }; // identity; the mark is on its layer
                // The row's point is in paper units; multiplying gives millimetres.
                inPaper = row.At * lay.MmPerPaperUnit;
            }
            else
            {
                // A viewport's reading: its own, or the viewport that shows the spot.
                var vp = lay == null ? null : lay.Vps.FirstOrDefault(v => v.Handle == row.VpHandle);
                // With no viewport by handle, the first plan viewport that is on, scaled, clipped
                // by at least three points and shows the spot is used.
                if (vp == null && lay != null) vp = lay.Vps.FirstOrDefault(v => v != null && v.On && v.Plan && v.CustomScale > 0 && v.Clip.Count >= 3 && v.Shows(row.At));
                // Failing both, the model's own view is used, so vp is never null past this line.
                if (vp == null) vp = SheetJudge.ModelVp(read);   // no viewport shows it: the model's own view
                {
                    PaperLayer lv = vp.Layer2;
                    layer = new PaperLayer { Index = _rowIndex, MmPerUnit = lv.MmPerUnit, TurnRad = lv.TurnRad, Origin = lv.Origin, PaperAt = lv.PaperAt, Frozen = lv.Frozen };
                    // The model point is carried through the viewport's scale and turn onto the
                    // paper.
                    inPaper = layer.ToPaper(row.At);
                }
            }
            return PaperPaint.Plan(new List<PaperLayer> { layer }, inPaper, pxW, pxH, UnitsPerMm(), step, _rowCache);
        }

        // ============================================================================ the sheet's door ========
        /// <summary>One way in for a press that means its sheet: the command then goes by the front the door leaves: the
        /// spot's own sheet, the named sheet, or the first sheet with a mark. waitForCommand parks the ask until the
        /// running command ends.</summary>
        public static void Door(Document doc, LayPt? spot, bool list, string sheet = null, bool waitForCommand = false, bool cancel = true)
        {
            if (doc == null) return;
            // A new door replaces any pending ask.
            _ask = new Ask { Path = PathOf(doc), Spot = spot, List = list, Sheet = sheet };
            Send(doc, waitForCommand, cancel);
        }

        /// <summary>A sheet's row in the Sheets section: its drawing in front when it is open, and the door to the
        /// named sheet.</summary>
        public static void SheetOn(string path, string sheet)
        {
            try
            {
                Document target = null;
                foreach (Document dd in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager) if (dd != null && DrawingPath.Same(PathOf(dd), path)) { target = dd; break; }
                // With no path only the front drawing is used; a path that matches no open drawing
                // finds nothing.
                if (target == null) target = string.IsNullOrEmpty(path) ? Active() : null;   // no path: only the front, just used
                if (target == null) { Document front = Active(); if (front != null) Say(front, "As It Prints: " + System.IO.Path.GetFileNameWithoutExtension(path ?? "") + " is not open — open it, then press again."); return; }
                // The target drawing comes to the front before its door is sent.
                if (!ReferenceEquals(target, Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument))
                    Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument = target;
                Door(target, null, false, sheet);
            }
            catch (Exception ex) { Fault.Note("As It Prints — a sheet's door", ex); }
        }

        /// <summary>Type the door's command: at once, or — when the door was pressed while a command was still running
        /// and may wait — only once it has ended (parked, then sent).</summary>
        private static void Send(Document doc, bool waitForCommand, bool cancel = true)
        {
            try
            {
                bool commandWasRunning = false;
                try { commandWasRunning = !string.IsNullOrEmpty(doc.CommandInProgress); } catch { }
                // A door pressed during a running command is parked and sent from OnWaitEnded,
                // which fires on end, cancel or failure of that command.
                if (commandWasRunning && waitForCommand)
                {
                    // Example: CommandInProgress "_.APRINTS, " gives _waitFor "APRINTS".
                    _waitDoc = doc; _waitFor = Bare(FirstWord(doc.CommandInProgress));
                    // Removing before adding keeps each handler attached once even when the door
                    // is parked several times.
                    try { doc.CommandEnded -= OnWaitEnded; doc.CommandCancelled -= OnWaitEnded; doc.CommandFailed -= OnWaitEnded; } catch { }
                    doc.CommandEnded += OnWaitEnded; doc.CommandCancelled += OnWaitEnded; doc.CommandFailed += OnWaitEnded;
                    return;
                }
                QueuedCommand.Mark();
                // Two Ctrl+C characters cancel whatever command is running before ours when cancel
                // is true; the trailing space ends the command name.
                doc.SendStringToExecute((cancel ? "\u0003\u0003" : "") + "_." + CommandFor(doc) + " ", true, false, true);
            }
            catch (Exception ex) { Fault.Note("As It Prints — the door", ex); }
        }

        private static string CommandFor(Document doc)
        {
            var ask = _ask;
            if (doc == null || ask == null) return GoCommand;
            // The model tab has no sheet, and an ask that brings its own spot goes by the spot.
            if (InModel(doc) || ask.Spot.HasValue) return GoCommand;
            // A named sheet that is not the tab in front is one to go to.
            if (!string.IsNullOrEmpty(ask.Sheet) && !string.Equals(ask.Sheet, Ctab(), StringComparison.OrdinalIgnoreCase)) return GoCommand;
            return HereCommand;
        }

        private static string FirstWord(string s)
        {
            s = (s ?? "").Trim();
            // A comma or a space ends the first word.
            int cut = s.IndexOfAny(new[] { ',', ' ' });   // the command's first word: "_.APRINTS, " → "_.APRINTS"
            return cut < 0 ? s : s.Substring(0, cut);
        }
        /// <summary>
        /// Example: "'_.zoom" becomes "ZOOM", so typed, transparent and underscored forms compare
        /// equal.
        /// </summary>
        private static string Bare(string s) { return (s ?? "").Trim().TrimStart('_', '.', '\'').ToUpperInvariant(); }

        private static void OnWaitEnded(object sender, CommandEventArgs e)
        {
            var doc = sender as Document;
            if (doc == null || !ReferenceEquals(doc, _waitDoc)) return;
            // The end of some other command, such as a nested or transparent one, is ignored; only
            // the waited command releases the ask.
            if (_waitFor.Length > 0 && e != null && Bare(e.GlobalCommandName) != _waitFor) return;
            try { doc.CommandEnded -= OnWaitEnded; doc.CommandCancelled -= OnWaitEnded; doc.CommandFailed -= OnWaitEnded; } catch { }
            _waitDoc = null;
            // The ask may have been taken by another command while waiting; with none left,
            // nothing is sent.
            if (_ask == null) return;
            try { QueuedCommand.Mark(); doc.SendStringToExecute("_." + CommandFor(doc) + " ", true, false, true); }
            catch (Exception ex) { Fault.Note("As It Prints — the waiting door", ex); }
        }

        /// <summary>A work file opens the chooser of its sheets; any other drawing is judged and the command lines up its
        /// sheet. mayMove false: a tab switch is not done here but handed on to LSLENSGO.</summary>
        public static void Go(Document doc, bool mayMove = true)
        {
            if (doc == null) return;
            // The ask is taken and cleared at once: exactly one command consumes it, and a later
            // command with no fresh ask goes by the first marked sheet.
            var ask = _ask; _ask = null;
            // An ask made about another drawing is dropped; the drawing in front then goes by its
            // own first sheet.
            if (ask != null && !string.IsNullOrEmpty(ask.Path) && !DrawingPath.Same(ask.Path, PathOf(doc))) ask = null;
            Editor ed = doc.Editor;
            // Any pending reading is forced here, so the judgment below sees the drawing as it is.
            SheetWatch.ReadNow(doc);                        // a pending reading, forced at the stimulus
            if (SheetWatch.IsWorkFile(doc)) { ChooserSoon(doc); return; }
            SheetResult res = Result(doc);
            SheetRead read = SheetWatch.ReadOf(doc);
            string name = System.IO.Path.GetFileNameWithoutExtension(doc.Name);
            if (res == null) { Say(doc, "As It Prints: " + name + " is not judged — it is not one of the open project's drawings (Add This Drawing in Projects)."); return; }
            // A work drawing shows the chooser unless the ask already names one of its sheet
            // layouts.
            if (SheetCatalog.IsWork(PathOf(doc), read))
            {
                // A work drawing: the chooser, unless the ask already names one of its sheets.
                if (ask == null || string.IsNullOrEmpty(ask.Sheet) || !IsSheetLayout(read, ask.Sheet)) { ChooserSoon(doc); return; }
            }
            // The sheet comes from the ask's name, then the tab whose viewport shows the ask's
            // spot, then the first sheet with a mark.
            string sheet = ask != null ? ask.Sheet : null;
            if (sheet == null && ask != null && ask.Spot.HasValue) sheet = SheetShowing(read, ask.Spot.Value);
            if (sheet == null) sheet = LayoutMarks.FirstSheet(res);
            if (sheet == null)
            {
                // A drawing with no sheet, or no sheet with anything to look at.
                bool noSheet = res.NoSheet || read == null || read.Layouts.Count == 0;
                Say(doc, noSheet
                    ? "As It Prints works on a layout's paper: " + name + " has no sheet yet."
                    : "As It Prints: every sheet of " + name + " reads on paper.");
                // With sheets and nothing to look at, the mode still switches on when a layout is
                // in front, without a second message.
                if (!noSheet && !InModel(doc)) TurnOn(doc, say: false);
                return;
            }
            bool switched = InModel(doc) || !string.Equals(Ctab(), sheet, StringComparison.OrdinalIgnoreCase);
            // Without leave to move, the tab switch is handed to LSLENSGO with the chosen sheet in
            // a fresh ask.
            if (switched && !mayMove)
            {
                // A reading that may not switch the front hands the switch on to LSLENSGO.
                if (ask == null) ask = new Ask { Path = PathOf(doc) };
                _ask = ask; ask.Sheet = sheet;
                try { QueuedCommand.Mark(); doc.SendStringToExecute("_.LSLENSGO ", true, false, true); }
                catch (Exception ex) { Fault.Note("As It Prints — the hand-on to LSLENSGO", ex); }
                return;
            }
            try
            {
                if (switched)
                {
                    // _quiet is reset in finally, so a failed switch never leaves narration
                    // silenced.
                    _quiet = true;  // the tab moved by this command: the watch does not narrate it
                    try { Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = sheet; }
                    finally { _quiet = false; }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("As It Prints — the tab was not switched to " + sheet, ex);
                Say(doc, "As It Prints: the tab " + sheet + " could not be opened (" + ex.Message + ").");
                return;
            }
            // Only a moving command leaves a viewport for the paper.
            if (mayMove && !OnPaper()) { try { doc.Editor.SwitchToPaperSpace(); } catch (Exception ex) { Fault.Note("As It Prints — out to the paper", ex); } }
            if (ask != null && ask.Spot.HasValue) Centre(doc, read, sheet, ask.Spot.Value);
            else if (ask != null && !string.IsNullOrEmpty(ask.Sheet) && mayMove) FirstMark(doc, read, res, sheet);
            // The signature is taken after Go's own tab switch, so the next timer tick sees no
            // change and does not narrate or repaint a switch this command made.
            _seen = KeyNow(doc);
            bool judged = false;
            var why = _opened;
            // The chooser's memory is used once: it is cleared whether or not it matches.
            _opened = null;
            // A chooser press speaks for the command that follows only within five minutes, in the
            // same file and on the same layout.
            if (why != null && DateTime.Now - why.At < TimeSpan.FromMinutes(5) && DrawingPath.Same(why.File, PathOf(doc)))
                judged = string.Equals(why.Layout, sheet, StringComparison.OrdinalIgnoreCase);
            TurnOn(doc, say: !judged);                           // the tab's listing repaints when it opens
            if (judged)
            {
                int problems = res.CountOf(sheet);
                // Counts the sheet's non-grey rows whose fix lives in the work drawing the sheet
                // was opened for.
                int here = res.Of(sheet).Count(r => r != null && !r.Grey && DrawingPath.Same(SheetIndex.FixFile(r, res.Path), why.Work));
                Say(doc, SheetIndex.OpenedWords(why.Label, why.Work, problems, here));
            }
            // Painting from inside the command is avoided; the marks come once it finishes.
            RefreshSoon();   // the marks come as the command's stimulus finishes: never repaint from inside it
            if (ask != null && ask.List) ShowListSoon(sheet);
        }

        private static bool IsSheetLayout(SheetRead read, string layout)
        {
            return read != null && read.Layouts.Any(l => l != null && l.IsSheet && string.Equals(l.Name, layout, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The sheet's first mark stands centred in the window when it is off it.</summary>
        private static void FirstMark(Document doc, SheetRead read, SheetResult res, string sheet)
        {
            try
            {
                if (read == null || res == null || Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CVPORT"), Inv) != 1) return;
                // The first mark is the lowest-numbered one that is not grey.
                var first = LayoutMarks.For(read, res, sheet).Where(x => x != null && !x.Grey).OrderBy(x => x.Number).FirstOrDefault();
                if (first == null || InView(first)) return;
                LayPt spot = first.HasBox ? new LayPt((first.X0 + first.X1) / 2, (first.Y0 + first.Y1) / 2) : first.DiscAt;
                using (var view = doc.Editor.GetCurrentView())
                {
                    view.CenterPoint = new Point2d(spot.X, spot.Y);
                    doc.Editor.SetCurrentView(view);
                }
            }
            catch (Exception ex) { Fault.Note("As It Prints — the view to the first mark", ex); }
        }

        private static bool IsWorkNow(Document doc)
        {
            if (doc == null) return false;
            // The state as it is now: the file's own reading first, then the catalogue's judgment of a judged drawing.
            if (SheetWatch.IsWorkFile(doc)) return true;
            if (Result(doc) == null) return false;
            return SheetCatalog.IsWork(PathOf(doc), SheetWatch.ReadOf(doc));
        }

        /// <summary>The chooser, a little later: a chooser shown from inside the press can drop behind its own parent.</summary>
        private static void ChooserSoon(Document doc)
        {
            try { Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { try { ShowChooser(doc); } catch (Exception ex) { Fault.Note("As It Prints — the chooser", ex); } })); }
            catch (Exception ex) { Fault.Note("As It Prints — the chooser was not queued", ex); }
        }

        // ==================================================================== the chooser of work drawings ==========
        private static SheetChooser _chooser;

        private static void ShowChooser(Document doc)
        {
            if (doc == null) return;
            CloseChooser();
            CloseList();
            string work = PathOf(doc);
            ChooserPage page = SheetIndex.ForDrawing(work, SheetCatalog.Entries(fresh: true));
            var win = new SheetChooser(KitDict, page);
            // The toggle: the whole project without leaving the drawing.
            win.AllPage = () => SheetIndex.AllSheets(SheetCatalog.ProjectName(), work, SheetCatalog.Entries(fresh: false));
            win.Open = e => OpenSheet(work, e);
            win.MakeSheets = () => MakeSheets(doc);
            // Only the chooser still on record is cleared, so closing an old window never forgets
            // a newer one.
            win.Closed += (s, e) => { if (ReferenceEquals(_chooser, win)) _chooser = null; };
            _chooser = win;
            // The ribbon presses drop from the button's own corner; a pane press from the cursor's point; a typed command
            // from the screen's middle (no anchor and no point).
            FrameworkElement anchor = null;
            double? dropX = null, dropY = null;
            // The drop point is used once and reset, so a later chooser from another cause opens
            // centred.
            if (_drop == Drop.Ribbon) { try { anchor = RibbonTab.AsItPrintsAnchor(); } catch { anchor = null; } }
            else if (_drop == Drop.Pane && !double.IsNaN(_paneY)) { dropX = _paneX; dropY = _paneY; }
            _drop = Drop.None;
            win.DropAt(anchor, dropX, dropY);
            HatchTagLog.Line("paper › the chooser for " + SheetIndex.Whole(work) + ": " + page.SheetRows + " sheets" + (page.NoSheet ? " (on no sheet yet)" : ""));
        }

        private static void CloseChooser()
        {
            var w = _chooser; _chooser = null;
            if (w != null) { try { w.Close(); } catch { } }
        }

        /// <summary>A card's press on one sheet: the drawing that carries it opens in front on its tab through the
        /// palette's paper door. The press is remembered, so the command that follows in that drawing speaks once for it.</summary>
        private static void OpenSheet(string work, SheetEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.File)) return;
            // The chooser's press is remembered so Go in the opened drawing speaks for it once.
            _opened = new Opened { File = e.File, Layout = e.Layout, Label = e.Label, Work = work ?? "", At = DateTime.Now };
            try
            {
                PluginEntry.EnsurePalette();
                // The palette's paper door opens the file and then the sheet's layout.
                if (PluginEntry.View != null) PluginEntry.View.RunPaperDoor("dopenthen:" + e.File + "|" + PaperDoors.ForSheet(e.File, e.Layout));
            }
            catch (Exception x) { Fault.Note("As It Prints — a sheet from the chooser", x); }
        }

        private static void MakeSheets(Document doc)
        {
            // The drawing is brought to the front first, since the command is sent to it.
            try { if (doc == null) return; if (!ReferenceEquals(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument, doc)) Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument = doc; MakeTheirFilesWindow.AskFor(DrawingPath.Saved(doc.Name) ?? doc.Name);
                // Two Ctrl+C characters cancel any running command before LSMAKESHEETS.
                QueuedCommand.Mark(); doc.SendStringToExecute("\u0003\u0003_.LSMAKESHEETS ", true, false, true);
            } catch (Exception ex) { Fault.Note("As It Prints — Make the Sheet Files", ex); }
        }

        // ==================================================================== the way back ==========================
        private sealed class BackTo { public string File = ""; public string Layout = ""; }
        private static BackTo _back;
        private static Opened _opened;

        /// <summary>The drawing and layout a fix in another drawing came from: LSLENSBACK returns to it.</summary>
        public static void SetBack(string sheetFile, string layout)
        {
            if (string.IsNullOrEmpty(sheetFile) || string.IsNullOrEmpty(layout)) return;
            // Only a complete file and layout pair replaces the way back.
            _back = new BackTo { File = sheetFile, Layout = layout };
        }

        /// <summary>The layout the way back is owed to, or null when none is owed.</summary>
        public static string BackLayout { get { return _back != null ? _back.Layout : null; } }

        public static void Back(Document doc)
        {
            var b = _back;
            if (b == null) { if (doc != null) Say(doc, "As It Prints: no sheet to go back to — LSLENSBACK goes back to the sheet a fix in another drawing came from."); return; }
            try { Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The way back opens after the current handler returns, through the same paper
                // door.
                try { PluginEntry.EnsurePalette(); if (PluginEntry.View != null) PluginEntry.View.RunPaperDoor("dopenthen:" + b.File + "|" + PaperDoors.ForSheet(b.File, b.Layout)); }
                catch (Exception ex) { Fault.Note("As It Prints — back to the sheet", ex); }
            })); }
            catch (Exception ex) { Fault.Note("As It Prints — back to the sheet was not queued", ex); }
        }

        /// <summary>The tab whose scaled viewport shows the spot (nothing, when this drawing has no sheet there).</summary>
        private static string SheetShowing(SheetRead read, LayPt spot)
        {
            if (read == null) return null;
            // Sheets are tried in tab order; the first viewport that shows the spot wins.
            foreach (var lay in read.Layouts.Where(l => l != null && l.IsSheet).OrderBy(l => l.Tab))
                foreach (var vp in lay.Vps)
                    if (vp != null && vp.On && vp.Plan && vp.CustomScale > 0 && vp.Shows(spot)) return lay.Name;
            return null;
        }

        /// <summary>The view to the spot, on the tab it was switched to. A spot already in the window is left alone.</summary>
        private static void Centre(Document doc, SheetRead read, string sheet, LayPt spot)
        {
            try
            {
                // Only on the paper: inside a viewport the view is left where it is.
                if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CVPORT"), Inv) != 1) return;
                SheetLayout lay = read == null ? null : read.Layouts.FirstOrDefault(l => string.Equals(l.Name, sheet, StringComparison.OrdinalIgnoreCase));
                SheetVp vp = lay == null ? null : lay.Vps.FirstOrDefault(v => v != null && v.On && v.Plan && v.CustomScale > 0 && v.Shows(spot));
                if (vp == null) return;
                // The spot goes through the viewport onto the paper in millimetres, then into
                // paper units; a zero scale counts as 1.
                LayPt paper = vp.ToPaper(spot) * (1.0 / (vp.MmPerPaperUnit > 0 ? vp.MmPerPaperUnit : 1));
                // The converted point is wrapped in a bare mark so InView can test it; a spot
                // already in the window is left alone.
                if (InView(new PrintMark { DiscAt = paper })) return;
                using (var view = doc.Editor.GetCurrentView())
                {
                    view.CenterPoint = new Point2d(paper.X, paper.Y);
                    doc.Editor.SetCurrentView(view);
                }
            }
            catch (Exception ex) { Fault.Note("As It Prints — the view to the spot", ex); }
        }

        private static ResourceDictionary KitDict
        {
            get { try { PluginEntry.EnsurePalette(); return PluginEntry.View != null ? PluginEntry.View.Resources : null; } catch { return null; } }
        }

        // ============================================================================ the cards ===================
        /// <summary>The one command the door may send in a hurry, and the drawing it means. Lives from the door's hand
        /// to the command that takes it, a few seconds at most.</summary>
        private sealed class Ask
        {
            public string Path;          // the drawing the ask is about: an ask about another drawing is dropped
            public string Sheet;         // null: this drawing's own sheet
            public LayPt? Spot;          // the ask's own point: the command goes HERE, not by the marks
            public bool List;            // a tab's count: the listing opens on the judged tab
            public DateTime At = DateTime.Now;
            public bool FromTab;         // the ask was made by the tab's press: when nothing else switches the tab within a
                                         // moment, the command itself is sent once
        }

        /// <summary>A drawing reached by a chooser's press: which file and layout, for which work drawing, and when.</summary>
        private sealed class Opened
        {
            public string File = "";
            public string Layout = "";
            public string Label = "";
            public string Work = "";      // the work drawing whose sheet it was opened for (the check: which marks are the viewer's to fix there)
            public DateTime At = DateTime.Now;
        }

        // ============================================================================ P/Invoke ====================
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);

        // ============================================================================ plumbing ====================
        private static Document Active()
        {
            try { return Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument; }
            catch { return null; }
        }

        private static string KeyNow(Document doc)
        {
            // The signature is the document's hash and its tab, or M on the model: for example
            // "1234|Sheet 1" or "1234|M".
            return doc == null ? "" : doc.GetHashCode().ToString(Inv) + "|" + (InModel(doc) ? "M" : Ctab());
        }

        private static bool InModel(Document doc)
        {
            // A drawing that cannot be read counts as on the model, where nothing is painted.
            try { return doc.Database.TileMode; } catch { return true; }
        }

        private static string Ctab()
        {
            try { return Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CTAB"), Inv) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// The saved path is used when there is one; otherwise the document's name, and an empty
        /// string on failure.
        /// </summary>
        private static string PathOf(Document doc) { try { return DrawingPath.Saved(doc.Name) ?? doc.Name; } catch { return ""; } }
        private static SheetResult Result(Document doc) { return doc == null ? null : SheetStore.Of(PathOf(doc)); }

        /// <summary>The drawing's standing words for the status pane on a model tab. Null on a sheet or with no drawing.</summary>
        public static string StatusWords()
        {
            Document doc = Active();
            // On a layout the pane has no standing words from here.
            if (doc == null || !InModel(doc)) return null;   // on a sheet the pane speaks of the drawing only (the marks are its count)
            if (IsWorkNow(doc)) return SheetIndex.StatusWords(PathOf(doc), SheetCatalog.Entries(fresh: false));   // a work drawing's standing words are its sheets
            return LayoutMarks.StatusWords(Result(doc));
        }

        /// <summary>True while the front is a work drawing: a press there is the chooser, not a switch.</summary>
        public static bool FrontIsWork() { return IsWorkNow(Active()); }

        private static void Say(Document doc, string words)
        {
            // A drawing that cannot take the message is silently skipped.
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + words + "\n"); } catch { }
        }
    }
}
