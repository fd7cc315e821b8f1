/*
 * Lets the user pick one way of setting out the drawing, shows what the drawing holds for that
 * way, and runs that way's drawing act while the window is hidden. The constructor reads the
 * drawing once into counts and short description lines, and builds one toggle pill for each way
 * and for each "shows" choice; Render then fills the option column for the chosen way. Draw and
 * the other buttons act in one of two ways. RunAside passes a delegate to ActCommands.Run, and
 * SendAside queues a command string and watches the active document's command events, with a
 * five-second timer as a fallback. Both paths end in ComeBack, which reads the drawing again,
 * renders, and shows the window again if it was hidden. The static _open holds the single open
 * window, and the _wait fields hold the state of one command wait at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.SetOut;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Setting Out window: one place that lists every way the setting
    /// out can be done. It draws nothing itself; choosing a way runs its
    /// act, and the window steps aside while the drawing is picked and
    /// comes back when the act is done. One guide line says what the
    /// chosen way does.
    /// </summary>
    public partial class SetOutWindow : Window
    {
        /// <summary>
        /// Passed as the key-column argument to each PwKit.Row, so all rows in the option column
        /// share one value.
        /// </summary>
        private const double KeyW = 150;

        private readonly Document _doc;
        private readonly ObjectId[] _picked;
        /// <summary>
        /// At most one window at a time: Open closes this one before it makes a new one.
        /// </summary>
        private static SetOutWindow _open;
        /// <summary>
        /// Datum is the way shown when Open is given no way.
        /// </summary>
        private SetOutWay _way = SetOutWay.Datum;
        private DimMode _mode = DimMode.Dimensions;
        private bool _fromPoint;
        /// <summary>
        /// Recomputed by every Read as one metre in drawing units, so a value typed into the Curves
        /// box lasts only until the next read.
        /// </summary>
        private double _spacing = 1.0;
        private double _mmPerU = 1000.0;
        private SetOutShows _shows;
        /// <summary>
        /// Filled by Read and shown by Render; after a failed read they keep their earlier values.
        /// </summary>
        private int _points, _junctions, _centres, _untagged, _things, _tagsOn;
        /// <summary>
        /// Set by the Closed handler; StepAside and ComeBack check it so a closed window is never
        /// hidden or shown again.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Lines for the "What You Picked" list: at most six soft areas, then picked items while
        /// the list is below ten, so never more than ten.
        /// </summary>
        private readonly List<string> _what = new List<string>();
        /// <summary>
        /// Keyed by way so Render can check the one pill that matches _way.
        /// </summary>
        private readonly Dictionary<SetOutWay, System.Windows.Controls.Primitives.ToggleButton> _wayBtns =
            new Dictionary<SetOutWay, System.Windows.Controls.Primitives.ToggleButton>();
        /// <summary>
        /// Keyed by choice so RenderShows can check the one pill that matches _shows.
        /// </summary>
        private readonly Dictionary<SetOutShows, System.Windows.Controls.Primitives.ToggleButton> _showBtns =
            new Dictionary<SetOutShows, System.Windows.Controls.Primitives.ToggleButton>();

        /// <summary>
        /// Opens the window on a way, modeless and owned by the main window;
        /// a window already open is closed first.
        /// </summary>
        public static void Open(Document doc, ObjectId[] picked, SetOutWay? way = null)
        {
            // Any failure while opening goes to the fault log, so no exception leaves Open.
            try
            {
                if (_open != null)
                {
                    // An error while closing the old window is ignored; _open is cleared either
                    // way.
                    try { _open.Close(); } catch { }
                    _open = null;
                }
                var w = new SetOutWindow(doc, picked);
                // The requested way replaces the default before the first Render, so the right
                // pill is checked on first show.
                if (way != null) w._way = way.Value;
                try
                {
                    // Makes the window owned by the AutoCAD main window; if this fails the window
                    // still opens, unowned.
                    new System.Windows.Interop.WindowInteropHelper(w).Owner
                        = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch { }
                // StopWaiting here unhooks any command events, so they no longer reach a closed
                // window. The reference check stops a late Closed from an older window from
                // clearing a newer one.
                w.Closed += (s, a) =>
                {
                    w._closed = true;
                    w.StopWaiting();
                    if (ReferenceEquals(_open, w)) _open = null;
                };
                _open = w;
                // Render runs before Show because the constructor builds the pills but does not
                // check them or fill the column.
                w.Render();
                w.Show();
            }
            catch (Exception ex) { Core.Fault.Note("SetOutWindow — the window did not open", ex); }
        }

        /// <summary>The window over the just-read drawing, picks given.</summary>
        public SetOutWindow(Document doc, ObjectId[] picked)
        {
            InitializeComponent();
            _doc = doc;
            // A null pick list becomes empty, so Length and foreach work later; empty means the
            // whole drawing in Read and Render.
            _picked = picked ?? new ObjectId[0];
            Read();
            BuildShows();
            BuildWays();
        }
        private void Read()
        {
            // Cleared first so that reads after an act, or from Reset, do not add to the previous
            // list and count.
            _what.Clear();
            _things = 0;
            // With no document nothing is read and the head line is left as it was.
            if (_doc == null) return;
            try
            {
                using (UndoGroup.ReadLock(_doc))
                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    Database db = _doc.Database;
                    SetOutReading shown = SetOutRead.Read(db, tr);
                    _mmPerU = shown.MmPerU;
                    _shows = shown.Shows;
                    // For example, MmPerU 1000 gives 1.0 and MmPerU 1 gives 1000; a zero or
                    // negative MmPerU is treated as 1000.
                    _spacing = 1000.0 / (_mmPerU > 0 ? _mmPerU : 1000.0);
                    _points = shown.Numbers().Count;
                    // Markers are split by their Kind letter; Render shows 'J' as "where soft
                    // meets hard" and 'C' as "arc centres".
                    _junctions = shown.Markers.Count(m => m.Mark.Kind == 'J');
                    _centres = shown.Markers.Count(m => m.Mark.Kind == 'C');
                    HashSet<string> tagged = CoordTags.Tagged(db, tr);
                    // An anchor counts as untagged when its handle is not among the handles
                    // CoordTags.Tagged returns.
                    _untagged = SetOutActs.Anchors(tr, shown).Count(a => !tagged.Contains(a.Handle));
                    _tagsOn = SetOutActs.TagsOnPoints(db, tr, shown).Count;
                    SetOutRead.Ground g = SetOutRead.ReadGround(db, tr, shown.MmPerU);
                    // Handles of the live picks only (null and erased ids are skipped), compared
                    // without case so they match the soft areas' keys.
                    HashSet<string> pickedH = new HashSet<string>(
                        _picked.Where(i => !i.IsNull && !i.IsErased)
                               .Select(i => i.Handle.ToString()),
                        StringComparer.OrdinalIgnoreCase);
                    // Groups by key first, so duplicate hard keys keep the first name instead of
                    // making ToDictionary throw.
                    Dictionary<string, string> names = g.Hard
                        .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(x => x.Key, x => x.First().Name, StringComparer.OrdinalIgnoreCase);
                    // With nothing picked every soft area qualifies; only the first six are
                    // described. Hard names are looked up through the map, and a handle with no
                    // name is shown as the handle itself.
                    foreach (SoftArea a in g.Soft.Where(s => pickedH.Count == 0
                                                          || pickedH.Contains(s.Key)).Take(6))
                        _what.Add(SetOutDims.Describe(SetOutGeom.Read(a, g.Hard, 1.0 / shown.MmPerU),
                                                      a.Name, h => names.TryGetValue(h, out string nm) ? nm : h,
                                                      shown.MmPerU));
                    // Only block references and DB points among the picks are counted in _things;
                    // each is opened for read in this same transaction.
                    foreach (ObjectId id in _picked)
                        if (!id.IsNull && !id.IsErased
                            && (tr.GetObject(id, OpenMode.ForRead) is BlockReference
                                || tr.GetObject(id, OpenMode.ForRead) is DBPoint))
                        {
                            _things++;
                            // A line is added only while the list is below ten and PlantIdentity
                            // recognises the object. A null kind name reads "An Item", and the
                            // tail depends on whether SetOutStore.FromOf returns a line.
                            if (_what.Count < 10
                                && CountEngine.PlantIdentity(tr.GetObject(id, OpenMode.ForRead),
                                                             out string spelt, out string kindName))
                                _what.Add((kindName ?? "An Item") + " · free · "
                                    + (SetOutStore.FromOf(tr.GetObject(id, OpenMode.ForRead)) != null
                                        ? "set out from a line" : "needs setting out"));
                        }
                    Project project = Db.GetCurrentProject();
                    // A plot denominator that cannot be read falls back to 0 and is passed on to
                    // the head line.
                    double sd = 0; try { sd = Ink.PlotDenominatorOf(db, out string why); } catch { sd = 0; }
                    HeadLine.Text = SetOutWays.Head(
                        System.IO.Path.GetFileNameWithoutExtension(_doc.Name ?? ""),
                        project != null ? project.Name : "", sd,
                        CoordFormat.UnitWord(shown.MmPerU), _points, _picked.Length);
                    // The transaction is committed even though this method only reads.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                // On any failure the head line is replaced with a note pointing to the fault log.
                Core.Fault.Note("SetOutWindow.Read", ex);
                HeadLine.Text = "The drawing could not be read — see the fault log.";
            }
        }
        private void BuildShows()
        {
            // Cleared first so a rebuild does not add the label and pills twice.
            ShowsBar.Children.Clear();
            ShowsBar.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "This Drawing Shows:", Foreground = PwKit.UnitInk,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            });
            // One pill per choice; none is checked here, because RenderShows sets the checks.
            foreach (SetOutShows showIt in Shows.Choices)
            {
                System.Windows.Controls.Primitives.ToggleButton b =
                    PwKit.Pill(this, "shows", showIt.ToString(), false);
                b.Margin = new Thickness(0, 0, 4, 0);
                SetOutShows to = showIt;
                // A click goes through Switch, which may refuse; RenderShows then restores the
                // checks that the toggle flipped on its own.
                b.Click += (s, e) => Switch(to);
                _showBtns[showIt] = b;
                ShowsBar.Children.Add(b);
            }
        }

        /// <summary>
        /// Switches what the drawing shows; a switch that would take the
        /// coordinate tags off asks first.
        /// </summary>
        private void Switch(SetOutShows to)
        {
            // Clicking the current choice only undoes the pill's own toggle.
            if (to == _shows) { RenderShows(); return; }
            Document doc = _doc;
            if (doc == null) return;
            bool drop = false;
            // The user is asked only when the new choice carries no tags and tags are on points
            // now. The answer is stored in drop and passed on. If the question is never asked,
            // drop stays false.
            if (!Shows.HasTags(to) && _tagsOn > 0
                && (drop = Ask.Act(this, "Show the Table Only",
                                   Shows.TableOnlyQuestion(_tagsOn),
                                   "The Setting-Out Points table keeps every point and its numbers; " +
                                   "Tags or Both lays the tags again.",
                                   "Take the Tags Off", "Keep the Tags",
                                   "One Ctrl+Z puts them back.")) == false)
            {
                // Put the pills back to the current choice, since the click already flipped one.
                RenderShows();
                Say("Kept — the coordinate tags stay; nothing changed.");
                return;
            }
            // _shows changes only when the act's returned line starts with "This Drawing Shows".
            // This runs after ComeBack's Read has already taken _shows from the drawing.
            RunAside("LSSOSHOWS", "This Drawing Shows: " + to + " — being written…",
                "This Drawing Shows: nothing changed.",
                () => ActCommands.ApplyShows(doc, to, drop),
                line => { if (line != null && line.StartsWith("This Drawing Shows", StringComparison.Ordinal)) _shows = to; });
        }
        private void RenderShows()
        {
            // Exactly one pill ends up checked, unless _shows is not among Shows.Choices, in which
            // case none is.
            foreach (KeyValuePair<SetOutShows, System.Windows.Controls.Primitives.ToggleButton> b in _showBtns)
                b.Value.IsChecked = b.Key == _shows;
        }
        private void BuildWays()
        {
            // Pills follow SetOutWays.Order; a click sets the way and redraws everything through
            // Render.
            Ways.Children.Clear();
            foreach (SetOutWay w in SetOutWays.Order)
            {
                System.Windows.Controls.Primitives.ToggleButton b =
                    PwKit.Pill(this, "way", SetOutWays.Name(w), false);
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                b.Margin = new Thickness(0, 0, 0, 6);
                SetOutWay way = w;
                b.Click += (s, e) => { _way = way; Render(); };
                _wayBtns[w] = b;
                Ways.Children.Add(b);
            }
        }
        private void Render()
        {
            // Each render also re-checks the way pills, undoing any flip made by the click itself.
            foreach (KeyValuePair<SetOutWay, System.Windows.Controls.Primitives.ToggleButton> b in _wayBtns)
                b.Value.IsChecked = b.Key == _way;
            RenderShows();
            // The option column is rebuilt from scratch on every render, including every pill
            // click inside it.
            Col.Children.Clear();
            System.Windows.Controls.StackPanel g = PwKit.Grp(Col, true);
            DrawBtn.Content = SetOutWays.DrawWord(_way);
            GuideLine.Text = SetOutWays.Guide(_way);
            switch (_way)
            {
                case SetOutWay.Points:
                    g.Children.Add(PwKit.GroupHeading("pts", "Points and the Table", "numbers that are kept"));
                    g.Children.Add(PwKit.Row("pts", "In This Drawing",
                        PwKit.U(_points + " numbered · " + _junctions + " where soft meets hard · "
                            + _centres + " arc centres"), KeyW, false));
                    System.Windows.Controls.Button renumber = new System.Windows.Controls.Button
                    { Content = "Renumber…", Style = (Style)FindResource("PwBtn") };
                    // Renumber runs through RunAside with no after step; the returned line, or the
                    // "no number changed" text, becomes the foot line.
                    renumber.Click += (s, e) => RunAside("LSSORENUMBER",
                        "Renumber: answer at the command line — this window steps aside and comes back.",
                        "Renumber: no number changed.", () => ActCommands.Renumber(_doc), null);
                    g.Children.Add(PwKit.Row("pts", "Numbers",
                        PwKit.Line(renumber, PwKit.U("your act only: it asks and names what changes")), KeyW, false));
                    System.Windows.Controls.Button tab = new System.Windows.Controls.Button
                    { Content = "Insert Table", Style = (Style)FindResource("PwBtn") };
                    tab.Click += (s, e) =>
                    {
                        // The table act starts directly, without stepping aside; a failure is only
                        // noted in the fault log.
                        try { TableRun.StartOn(ScheduleBuilder.ScheduleType.SettingOut); }
                        catch (Exception ex) { Core.Fault.Note("SetOutWindow — Insert Table", ex); }
                    };
                    g.Children.Add(PwKit.Row("pts", "The Table",
                        PwKit.Line(tab, PwKit.U("Setting-Out Points on the cursor; a placed one updates from its right-click")), KeyW, false));
                    System.Windows.Controls.Button look = new System.Windows.Controls.Button
                    { Content = "Setting Out Look…", Style = (Style)FindResource("PwBtn") };
                    look.Click += (s, e) =>
                    {
                        Say("Pick the viewport in the drawing — this window steps aside and comes back when you are done (Esc stops).");
                        // The viewport pick is sent as a queued command, and the window waits for
                        // that command to end before it comes back.
                        SendAside("LSSETOUTLOOK");
                    };
                    g.Children.Add(PwKit.Row("pts", "The Sheet",
                        PwKit.Line(look, PwKit.U("a viewport: areas grey, the setting out in full ink")), KeyW, false));
                    break;
                case SetOutWay.Datum:
                    g.Children.Add(PwKit.GroupHeading("datum", "Datum", "running dimensions from one point"));
                    g.Children.Add(PwKit.Row("datum", "Measured Along",
                        PwKit.U("your UCS's X and Y, as it is when you draw"), KeyW, false));
                    g.Children.Add(PwKit.Row("datum", "Text", PwKit.U("2.5 mm on paper (Ink Law)"), KeyW, false));
                    break;
                case SetOutWay.Curves:
                    g.Children.Add(PwKit.GroupHeading("curves", "Curves", "radius and centre; free-form by offsets"));
                    System.Windows.Controls.TextBox box = new System.Windows.Controls.TextBox
                    {
                        Style = (Style)FindResource("PwNum"), Width = 64,
                        Text = SetOutFrom.Len(_spacing, _mmPerU)
                    };
                    // Only a positive number in invariant format is kept: "0.5" is accepted, while
                    // "0", "abc" or "0,5" leave the old value. The box is then rewritten from the
                    // kept value either way.
                    box.LostFocus += (s, e) =>
                    {
                        if (double.TryParse(box.Text, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
                            _spacing = v;
                        box.Text = SetOutFrom.Len(_spacing, _mmPerU);
                    };
                    System.Windows.Controls.WrapPanel line = PwKit.Line(PwKit.NumBox(box),
                        PwKit.U(CoordFormat.UnitShort(_mmPerU) + " along a free-form curve's chord"));
                    g.Children.Add(PwKit.Row("curves", "Offsets Every", line, KeyW, false));
                    break;
                case SetOutWay.Tags:
                    g.Children.Add(PwKit.GroupHeading("tags", "Coordinate Tags", "the points' numbers where you look"));
                    // Singular only for exactly one point: 0 gives "0 setting-out points".
                    g.Children.Add(PwKit.Row("tags", "Without a Tag", PwKit.U(_untagged + " setting-out point" + (_untagged == 1 ? "" : "s")), KeyW, false));
                    g.Children.Add(PwKit.Row("tags", "Reads In", PwKit.U("this drawing's system (LSSETOUTBASE asks again)"), KeyW, false));
                    break;
                // Every way not named above gets the hardscape options.
                default:
                    g.Children.Add(PwKit.GroupHeading("hard", "From the Hardscape", "hard is set out first, soft from it"));
                    System.Windows.Controls.StackPanel what = new System.Windows.Controls.StackPanel();
                    if (_what.Count == 0)
                        what.Children.Add(PwKit.U("Nothing soft in this drawing yet."));
                    foreach (string s in _what)
                        what.Children.Add(new System.Windows.Controls.TextBlock
                        {
                            Text = s, Foreground = PwKit.Ink,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Margin = new Thickness(0, 0, 0, 2)
                        });
                    // The heading notes the whole drawing when nothing was picked, matching the
                    // filter in Read.
                    g.Children.Add(PwKit.Stack("hard", "What You Picked"
                        + (_picked.Length == 0 ? " (the whole drawing)" : ""), what));
                    System.Windows.Controls.Primitives.ToggleButton dims = PwKit.Pill(this, "hard", "Dimensions", false);
                    System.Windows.Controls.Primitives.ToggleButton lab = PwKit.Pill(this, "hard", "A Label Each", false);
                    System.Windows.Controls.Primitives.ToggleButton pt = PwKit.Pill(this, "hard", "A Point Only", false);
                    // Exactly one of the three mode pills is checked; each click sets _mode and
                    // re-renders, which rebuilds the pills.
                    dims.IsChecked = _mode == DimMode.Dimensions;
                    lab.IsChecked = _mode == DimMode.Labels;
                    pt.IsChecked = _mode == DimMode.PointOnly;
                    dims.Click += (s, e) => { _mode = DimMode.Dimensions; Render(); };
                    lab.Click += (s, e) => { _mode = DimMode.Labels; Render(); };
                    pt.Click += (s, e) => { _mode = DimMode.PointOnly; Render(); };
                    g.Children.Add(PwKit.Row("hard", "How They Are Set Out",
                        PwKit.Line(dims, lab, pt), KeyW, false));
                    System.Windows.Controls.Primitives.ToggleButton st = PwKit.Pill(this, "hard", "The Line's Start", false);
                    System.Windows.Controls.Primitives.ToggleButton pk = PwKit.Pill(this, "hard", "A Point You Pick", false);
                    // The two chainage pills show the one _fromPoint flag, so exactly one is
                    // checked.
                    st.IsChecked = !_fromPoint;
                    pk.IsChecked = _fromPoint;
                    st.Click += (s, e) => { _fromPoint = false; Render(); };
                    pk.Click += (s, e) => { _fromPoint = true; Render(); };
                    g.Children.Add(PwKit.Row("hard", "Chainage Starts At", PwKit.Line(st, pk), KeyW, false));
                    g.Children.Add(PwKit.Row("hard", "Text",
                        PwKit.U("2.5 mm on paper (Ink Law), on L-ANNO-SETOUT"), KeyW, false));
                    break;
            }
        }
        private void Draw_Click(object sender, RoutedEventArgs e)
        {
            // The state is copied into locals so that the act, which runs later, uses the choices
            // as they were at the click.
            Document doc = _doc;
            if (doc == null) return;
            SetOutWay way = _way;
            string asking = SetOutWays.Asking(way), nothing = SetOutWays.NothingDrawn(way);
            switch (way)
            {
                case SetOutWay.Points:
                    Say(asking); SendAside("LSSOP");
                    break;
                case SetOutWay.Tags:
                    // Command hooks for LSCOORDTAG are set only if the window could step aside;
                    // TagPoints is called either way, after the hooks are in place.
                    Say(asking); if (StepAside()) WaitForEnd("LSCOORDTAG");
                    SetOutHealth.TagPoints(doc, _picked);
                    break;
                case SetOutWay.Datum:
                    RunAside("LSSETOUTDIM", asking, nothing, () => ActCommands.SetOutDatumAct(doc), null);
                    break;
                case SetOutWay.Curves:
                    // Spacing copied now, so the value at the click is the one the act receives.
                    double s = _spacing;
                    RunAside("LSSETOUTDIM", asking, nothing, () => ActCommands.SetOutCurvesAct(doc, s), null);
                    break;
                default:
                    DimMode mode = _mode; bool fp = _fromPoint; ObjectId[] picked = _picked;
                    RunAside("LSSETOUTDIM", asking, nothing,
                        () => ActCommands.SetOutDimAct(doc, mode, fp, picked), null);
                    break;
            }
        }

        /// <summary>
        /// Says what a drawing act is asking, steps aside, runs it, and comes
        /// back saying what it did.
        /// </summary>
        private void RunAside(string command, string asking, string nothing,
                              Func<string> act, Action<string> after)
        {
            // The asking line is shown before the window hides, so it is the foot line when the
            // window returns.
            Say(asking);
            ActCommands.Run(command, () =>
            {
                // Hiding happens inside the delegate, so the window steps aside only when
                // ActCommands.Run actually runs the act.
                bool hid = StepAside();
                string did;
                try { did = act(); }
                catch (Exception ex) { ComeBack(hid, command + " stopped: " + ex.Message, null, null); throw; }
                ComeBack(hid, string.IsNullOrEmpty(did) ? nothing : did, did, after);
            });
        }
        private bool StepAside()
        {
            // Returns false when closed or already hidden. Callers then neither wait nor re-show,
            // because ComeBack shows again only when hid is true.
            if (_closed || !IsVisible) return false;
            try { Hide(); } catch (Exception ex) { Core.Fault.Note("SetOutWindow — it did not step aside", ex); return false; }
            // Focus goes to the drawing view so the act's prompts take input there.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            return true;
        }
        private void ComeBack(bool hid, string foot, string line, Action<string> after)
        {
            // Each step has its own guard, so a failed read still renders and still says the foot
            // line.
            if (_closed) return;
            try { Read(); } catch (Exception ex) { Core.Fault.Note("SetOutWindow — the read after the act", ex); }
            try { after?.Invoke(line); } catch (Exception ex) { Core.Fault.Note("SetOutWindow — after the act", ex); }
            try { Render(); } catch (Exception ex) { Core.Fault.Note("SetOutWindow — the render after the act", ex); }
            Say(Cap(foot));
            if (!hid) return;
            // ShowActivated is false so the window comes back without taking activation from the
            // drawing.
            try { ShowActivated = false; Show(); }
            catch (Exception ex) { Core.Fault.Note("SetOutWindow — it did not come back", ex); }
        }
        private static string Cap(string s)
            => string.IsNullOrEmpty(s) ? s ?? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        private void SendAside(string command)
        {
            try
            {
                // Uses the active document, not _doc, because the command is sent to whatever
                // drawing is current.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The hooks are set before the string is sent, so the command's own start and end
                // events are seen.
                if (StepAside()) WaitForEnd(command);
                QueuedCommand.Mark();
                // The two Ctrl+C characters cancel any running command. "_." asks for the global,
                // built-in command name, and the trailing space acts as Enter.
                doc.SendStringToExecute("\u0003\u0003_." + command + " ", true, false, true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("SetOutWindow.SendAside " + command, ex);
                // On failure the window comes back at once, as for a command that ended.
                ComeBackFrom(null, false);
            }
        }

        private string _waitFor;
        private bool _started;
        private Document _waitDoc;
        private System.Windows.Threading.DispatcherTimer _waitTimer;
        /// <summary>
        /// Only one wait at a time: StopWaiting first removes any earlier hooks and timer.
        /// </summary>
        private void WaitForEnd(string command)
        {
            StopWaiting();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document there is nothing to wait for, so the window comes back at
            // once.
            if (doc == null) { ComeBackFrom(null, false); return; }
            _waitFor = command;
            _started = false;
            _waitDoc = doc;
            doc.CommandWillStart += OnWillStart;
            doc.CommandEnded += OnEnded;
            doc.CommandCancelled += OnCancelled;
            // A failed command is treated like a cancelled one.
            doc.CommandFailed += OnCancelled;
            _waitTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // If the command has not started within five seconds the window comes back. If it has
            // started, the timer just stops and the command events decide when to return.
            _waitTimer.Tick += (s, e) =>
            {
                if (!_started) ComeBackFrom(null, false);
                else if (_waitTimer != null) _waitTimer.Stop();
            };
            _waitTimer.Start();
        }
        /// <summary>
        /// Matches on the global command name, ignoring case, and only while a wait is set.
        /// </summary>
        private bool Ours(CommandEventArgs e)
            => _waitFor != null && e != null
               && string.Equals(e.GlobalCommandName, _waitFor, StringComparison.OrdinalIgnoreCase);
        private void OnWillStart(object s, CommandEventArgs e) { if (Ours(e)) _started = true; }
        private void OnEnded(object s, CommandEventArgs e) { if (Ours(e)) Later(_waitFor, false); }
        private void OnCancelled(object s, CommandEventArgs e) { if (Ours(e)) Later(_waitFor, true); }
        /// <summary>
        /// The command argument is read before StopWaiting clears _waitFor. BeginInvoke at
        /// Background priority runs ComeBack after the command event handler has returned.
        /// </summary>
        private void Later(string command, bool cancelled)
        {
            StopWaiting();
            try { Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                      new Action(() => ComeBackFrom(command, cancelled))); }
            catch (Exception ex) { Core.Fault.Note("SetOutWindow — the way back", ex); }
        }
        private void ComeBackFrom(string command, bool cancelled)
        {
            StopWaiting();
            // Passes hid as true, so the window is shown again; the foot line comes from
            // SetOutWays.Ended.
            ComeBack(true, SetOutWays.Ended(command, cancelled), null, null);
        }
        private void StopWaiting()
        {
            // The document is taken from _waitDoc, which holds the one the hooks were added to,
            // even if another drawing is now active.
            Document doc = _waitDoc;
            if (doc != null)
            {
                try
                {
                    doc.CommandWillStart -= OnWillStart;
                    doc.CommandEnded -= OnEnded;
                    doc.CommandCancelled -= OnCancelled;
                    doc.CommandFailed -= OnCancelled;
                }
                catch { }
            }
            // Clearing _waitFor makes Ours false, so a late event is ignored; with nothing hooked,
            // a second call only clears these fields.
            _waitDoc = null;
            _waitFor = null;
            if (_waitTimer != null) { try { _waitTimer.Stop(); } catch { } _waitTimer = null; }
        }
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Only the hardscape choices go back to their first values; the chosen way and the
            // Curves spacing read from the drawing stay as they are.
            _mode = DimMode.Dimensions;
            _fromPoint = false;
            Read();
            Render();
            Say("read again; the choices are back to their first.");
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// A null message clears the foot line.
        /// </summary>
        private void Say(string s) => SayLine.Text = s ?? "";
    }
}
