/*
 * Builds a window that lists the suite's commands and runs them from buttons. Open keeps at most
 * one window; its constructor lets Fill load the built-in rows and the rows added through AddRow
 * into _all. Shown filters that list by the find box and sorts it by stand, BuildList draws it,
 * and Pick draws the chosen row's details and sets the main button. RunAct calls a row's handler
 * and reports a failure in the footer. While the window is open, the palette's DepsOut points at
 * this window's own output box, so extraction results land here. TextPrompt, a small one-line
 * input dialog, sits at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Internal;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI;

// The user's working list: every command the project has, named in the words the user uses, each opened from a
// button here.
public partial class TestWindow : Window
{
    /// <summary>
    /// The constructor is private, so windows are made through Open. InitializeComponent must run
    /// before Fill and BuildList, which use FindBox, ListHost and the palette's handlers.
    /// </summary>
    private TestWindow(SuitePalette v)
    {
        _v = v;
        InitializeComponent();
        Hn.FitScreen(this);
        Fill();
        _v.DepsOut = _depsOut;
        // Both checks compare by reference, so a window only clears the DepsOut box and the _open
        // slot it set itself, not ones a newer window has taken over.
        Closed += (a, b) => { if (ReferenceEquals(_v.DepsOut, _depsOut)) _v.DepsOut = null;
                              if (ReferenceEquals(_open, this)) _open = null; };
        // Each keystroke shows or hides the placeholder hint and rebuilds the list from scratch.
        FindBox.TextChanged += (a, b) => { FindHint.Visibility = string.IsNullOrEmpty(FindBox.Text) ? Visibility.Visible : Visibility.Collapsed; BuildList(); };
        // The main button always runs the selected row's first act; with no selection or no acts
        // it does nothing.
        ActBtn.Click += (s, e) => { if (_sel != null && _sel.Acts.Count > 0) RunAct(_sel.Acts[0], s); };
        // Up and Down move through the list.
        PreviewKeyDown += (s, e) =>
        {
            if (e.Key != Key.Down && e.Key != Key.Up) return;
            var shown = Shown();
            if (shown.Count == 0) return;
            // If the selection is not among the rows shown, IndexOf gives -1, which is raised to
            // 0. Down then lands on row 1 and Up on row 0. With 5 rows and the selection at index
            // 4, Down gives 5, which is clamped back to 4.
            var at = Math.Max(0, shown.IndexOf(_sel)) + (e.Key == Key.Down ? 1 : -1);
            Pick(shown[Math.Max(0, Math.Min(shown.Count - 1, at))]);
            e.Handled = true;
        };
        BuildList();
        // This selects the first row in Fill order, not the first shown. An empty list passes
        // null, which hides the main button.
        Pick(_all.FirstOrDefault());
        // Focus waits for Loaded so that typing goes straight into the find box.
        Loaded += (a, b) => FindBox.Focus();
    }

    // Rows other parts of the program add to the list.
    internal static readonly List<ExtraRow> ExtraRows = new();
    /// <summary>
    /// Rows without a name are ignored. A row whose name is already present replaces the old one
    /// and moves to the end. Rows are read only by Fill, so a row added while the window is open
    /// appears the next time it is built.
    /// </summary>
    internal static void AddRow(ExtraRow row)
    {
        if (row == null || string.IsNullOrEmpty(row.Name)) return;
        ExtraRows.RemoveAll(r => r.Name == row.Name);
        ExtraRows.Add(row);
    }

    /// <summary>
    /// This is the one open window, set by Open and cleared by the Closed handler.
    /// </summary>
    private static TestWindow? _open;
    private readonly SuitePalette _v;
    private readonly List<Feature> _all = new();
    private Feature? _sel;
    /// <summary>
    /// Each window makes its own box; it starts with the "nothing extracted yet" text until the
    /// extract action writes to it.
    /// </summary>
    private readonly TextBlock _depsOut = OutLine("nothing extracted yet");

    // Its own TextBlock per showing: one parent can't hold three output boxes.
    private static TextBlock OutLine(string text) => new() { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 11, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The order of this array sets the group order in Shown. A stand that isn't listed gets index
    /// -1 and sorts ahead of every group. The built-in rows use entries 1 and 2; extra rows name
    /// their own stand.
    /// </summary>
    internal static readonly string[] Stands = { "Signed", "Waiting for a Home", "Being Tried", "Not Built Yet" };

    // A command button posts its word and names it first if it fails.
    private static RoutedEventHandler Send(string command, string what) => (s, e) =>
    {
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            QueuedCommand.Mark();                                       // its prompts are now awaited on the line
            doc.SendStringToExecute("\x03\x03_." + command + " ", true, false, true);
            // A posted command keeps the keyboard in the dialog, so the focus goes back to the drawing.
            try { Utils.SetFocusToDwgView(); } catch { }
        }
        catch (Exception ex) { Fault.Note("TestWindow — " + what + " was not sent", ex); }
    };

    /// <summary>
    /// Shorthand that packs a label, a handler and an optional tooltip into an Act.
    /// </summary>
    private static Act A(string label, RoutedEventHandler run, string? tip = null) => new() { Label = label, Run = run, Tip = tip };

    /// <summary>
    /// The acts are copied into a new list. The first one becomes the main button and the rest
    /// become the extra buttons in Pick.
    /// </summary>
    private void Add(string name, string stand, string does, string changes, string? typed, TextBlock? outLine, params Act[] acts)
        => _all.Add(new Feature { Name = name, Stand = stand, Does = does, Changes = changes, Typed = typed, Out = outLine, Acts = new List<Act>(acts) });

    private void Fill()
    {
        // Only this row gets an output box: the window's _depsOut, which the palette's extract
        // handler writes into through DepsOut.
        Add("This Project's Library", Stands[1],
            "Copies out what the project's decisions point at — source drawings, custom .pat files, thumbnails, photos and a CSV. (Pack and Open a Project File became Project Info ▸ Send a Copy… and Projects ▸ Bring In From Another Project….)",
            "Writes files next to the project; nothing in the drawing.", null, _depsOut,
            A("Folder Extract", _v.ExtractDeps_Click));
        Add("Library Upkeep", Stands[1],
            "Refresh reconciles the library with the disk (registrations whose file is gone are named first, missing pictures rebuilt, orphan pictures swept); Import reads a planting list workbook into the library.",
            "The library only.", null, null,
            A("Refresh Library", _v.Refresh_Click), A("Import a Planting List (.xlsx)…", _v.ImportPlants_Click));
        Add("Close Area", Stands[1],
            "Builds one clean closed polyline from messy linework around a point, then deletes the mess.",
            "Adds one closed polyline, erases the linework it replaced. One Ctrl+Z.", null, null,
            A("Close Area", _v.CloseArea_Click));
        Add("Copy Along Path", Stands[1],
            "Pick a placed block and a guide path: copies of the block follow the path at its spacing.",
            "Adds the copies, counted and scheduled like the original.", null, null,
            A("Copy Along Path", _v.CopyAlongPath_Click));
        Add("Divide Polyline", Stands[2],
            "Cuts a closed polyline into closed parts: equal area, a manual slice, or an existing cutting line.",
            "Replaces the polyline with its parts. One Ctrl+Z.", null, null,
            A("Divide Polyline", _v.DividePoly_Click));
        // The Typed text lists every command name in the row, so typing any of them in the find
        // box finds the row.
        Add("Car Parks", Stands[2],
            "Lays a whole car park inside a site outline: every way is tried and counted (90 degrees both ways, 60 and 45 one-way, zones) and the one with the most bays is kept, with bays by type, aisles, islands, accessible and EV bays, kerbs and line paint, from the Code Profile's numbers. A row can run along a kerb, a walkway drawn like a polyline lays its paving, edging, crossings, kerb cuts and tactile (the rows re-arrange round it), and a bay type can be set on picked bays.",
            "Adds the car park on the L-PARK layers with its record; the report goes to the command line. One Ctrl+Z each. Problems show in Project Health.",
            "LSCARPARK · LSCARPARKROW · LSWALKWAY · LSWALKWAYTYPES · LSCARPARKTYPES · LSCODEPROFILE",
            null,
            A("Lay a Car Park…", Send("LSCARPARK", "LSCARPARK"), "Pick the site outline, the entry and the door"),
            A("Row Along a Kerb…", Send("LSCARPARKROW", "LSCARPARKROW"), "Pick a kerb, then the row of bays"),
            A("Walkways…", Send("LSWALKWAY", "LSWALKWAY"), "Draw a walkway like PLINE: the bays it takes, its crossings, kerb cuts and the cost line show before Enter; right-click it for its two doors"),
            A("Walkway Types…", Send("LSWALKWAYTYPES", "LSWALKWAYTYPES"), "The Walkway window on a type: width, surface, edging, crossings, kerb cuts, tactile, levels"),
            A("Bay Types…", Send("LSCARPARKTYPES", "LSCARPARKTYPES"), "The Bay Types window"),
            A("Code Profile…", Send("LSCODEPROFILE", "LSCODEPROFILE"), "The Code Profile browser"));
        Add("Build-Up Section", Stands[2],
            "Draws a placed hardscape area's build-up as a section strip: true depth at 1:10 (or 1:5, 1:20), each layer in its section hatch — the piece in the variant's Section hatch, never its plan one — membranes as lines with their linetype and width on paper, the ground under the stack, labels and dimensions 2.5 mm on paper. The area's Laid On build-up, else the variant's first.",
            "Adds the strip on L-DETL-SECTION; it is never counted or tagged. One Ctrl+Z.", "LSBUILDUPSECTION", null,
            A("Draw a Build-Up Section…", Send("LSBUILDUPSECTION", "LSBUILDUPSECTION"), "Pick a placed hardscape area, a scale and the strip's top-left corner"));
        Add("Access", Stands[2],
            "Lays a kerb cut where a footway meets a kerb: click the kerb, the footway's back edge and the kerb's height, and the Kerb Cut window opens with the kind that fits (One-Way, Two Flares, Three Sides or Lowered), every property a cell, the plan, the section and what it gives drawn live, from the Code Profile's Kerb Cuts numbers. Right-click a laid cut for Edit This Kerb Cut… or Edit Its Type….",
            "Adds the cut's outlines on L-ACC-KERBCUT and its surface and tactile as hatches of their Project Items, with its record. One Ctrl+Z. The road side is Street Work and is not drawn.", "LSKERBCUT", null,
            A("Kerb Cut…", Send("LSKERBCUT", "LSKERBCUT"), "Click the kerb where the cut goes, then the footway's back edge"));
        Add("Ramps and Steps", Stands[2],
            "Lays a ramp or a plain flight of steps along two clicks, low end then high end: each level read from a level label under the click, else typed (the last one offered; only the difference counts). A ramp is straight on your path while it fits, a switchback only when the path is too short, every fit shown as a ghost with the panel by the cursor (Tab the next fit, F the other side). Steps never need a ramp (Tab where the flight stands, W the width). Their sizes are the hardscape variant's, else the Code Profile's; a variant with a groove gets its groove, and LED Along the Groove… lays the project's linear LED in it.",
            "Adds the ramp or the flight as a hatch of its hardscape item (counted in the Hardscape schedule) with its outline, marks, rails and groove on the L-ACC layers, and its record. One Ctrl+Z each; the LED is its own Lighting act.", "LSRAMP · LSSTEPS · LSRAMPFITS · LSACCRELAY · LSACCLED", null,
            A("Ramp…", Send("LSRAMP", "LSRAMP"), "Click the low end, then the high end; Tab cycles the fits"),
            A("Steps…", Send("LSSTEPS", "LSSTEPS"), "Click the bottom, then the top"),
            A("Ramp Fits…", Send("LSRAMPFITS", "LSRAMPFITS"), "Two clicks: every fit a ramp would take there, on the command line; nothing drawn"),
            A("Lay Again…", Send("LSACCRELAY", "LSACCRELAY"), "Pick a ramp or steps: laid again on its clicks with its levels read again"),
            A("LED Along the Groove…", Send("LSACCLED", "LSACCLED"), "Pick the groove, then the project's linear LED"));
        Add("Crossings", Stands[2],
            "Lays a crossing over an aisle: click the aisle's edge (or Across: two points, or Path: a path's centreline), the crossing shows as a ghost, Tab cycles Zebra, Raised Table, Painted Lines and Flush Paved, Enter lays it. Right-click a laid one for Edit This Crossing… (only it: own settings, Back to Its Type) or Edit Its Type… (every one of its type).",
            "Adds its frame (no plot), paint, table and ramps on the L-ACC-CROSSING layers and its surface and tactile as hatches of their Project Items, with its record. One Ctrl+Z.", "LSCROSSING", null,
            A("Crossing…", Send("LSCROSSING", "LSCROSSING"), "Click the aisle's edge where the crossing goes; Tab cycles the types"));
        Add("Accessible Routes", Stands[2],
            "Finds the route from every accessible bay to every marked entrance over the paving and keeps checking it: its width measured on the outlines (the Code Profile's path width and least clear width), passing places, its length, a kerb with a level and no kerb cut, steps with no step-free way, the slope along it between two level labels, thorny plants beside it and crowns under the headroom over it (Thorny and Clear Stem on the plant's card, Plant Editor Advanced). Project Health lists what fails under Access, each with its act.",
            "Mark an Entrance adds a small no-plot mark on L-ACC-DOOR (one Ctrl+Z). Accessible Routes writes nothing: the routes show on the screen until Esc.", "LSACCDOOR · LSROUTES", null,
            A("Mark an Entrance…", Send("LSACCDOOR", "LSACCDOOR"), "Click the accessible door on the building's edge; right-click a mark for Not an Entrance"),
            A("Accessible Routes…", Send("LSROUTES", "LSROUTES"), "Every route walked now, listed on the command line and shown on the drawing (Esc clears)"));
        Add("Clean Background", Stands[2],
            "One command on a received consultant drawing: audit, purge, strip proxies and junk, flatten Z, set units, remap layers by profile, grey it out and lock it — a dry run first.",
            "Changes the open drawing throughout, after the dry run says what it will do.", null, null,
            A("Clean Background…", _v.CleanBackground_Click));
        Add("Gap Finder", Stands[2],
            "Rings every pair of ends that nearly meet in red and every end that meets nothing in amber, with AutoCAD's own HPGAPTOL — the gap Close Area would find.",
            "Nothing — the rings are on the screen only; Esc clears them.", null, null,
            A("Find Gaps", _v.FindGaps_Click));

        // The rows other parts of the program have added.
        foreach (var extra in ExtraRows.ToArray())
        {
            // Each extra row gets its own new TextBlock, or none when OutText is null. The row's
            // Acts factory receives it, so its handlers can write results there.
            TextBlock? outLine = extra.OutText == null ? null : OutLine(extra.OutText);
            IList<ExtraAct>? extraActs = null;
            // If the factory throws, the row is still added with no acts; Pick then hides the main
            // button and the footer reads "not built yet".
            try { extraActs = extra.Acts?.Invoke(outLine); }
            catch (Exception ex) { Fault.Note("TestWindow — the row " + extra.Name + " gave no acts", ex); }
            // A null Does becomes empty so Shown can search it, and null acts from the factory are
            // dropped.
            Add(extra.Name, extra.Stand, extra.Does ?? "", extra.Changes, extra.Typed, outLine,
                extraActs == null ? Array.Empty<Act>() : extraActs.Where(a => a != null).Select(a => A(a.Label, a.Run, a.Tip)).ToArray());
        }
    }

    /// <summary>
    /// The trimmed query is matched, ignoring case, against the name, Does, Typed and every act
    /// label, but not against Changes or Stand. For example, "lsramp" finds Ramps and Steps through
    /// its Typed text. An empty query shows every row. OrderBy is stable, so rows keep their Fill
    /// order within each stand.
    /// </summary>
    private List<Feature> Shown()
    {
        var q = (FindBox.Text ?? "").Trim();
        return _all.Where(f => q.Length == 0 || f.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                               || f.Does.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                               || (f.Typed ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                               || f.Acts.Any(a => a.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                   .OrderBy(f => Array.IndexOf(Stands, f.Stand)).ToList();
    }

    /// <summary>
    /// The list is rebuilt completely on each call. Because Shown is sorted by stand, a header is
    /// added only when the stand changes, so each stand gets one header. The count reads as "shown
    /// of all", for example "3 of 13".
    /// </summary>
    private void BuildList()
    {
        ListHost.Children.Clear();
        var shown = Shown();
        CountText.Text = shown.Count + " of " + _all.Count;
        string? stand = null;
        foreach (var f in shown)
        {
            if (f.Stand != stand)
            {
                stand = f.Stand;
                ListHost.Children.Add(new TextBlock { Text = stand, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(10, 8, 10, 3) });
            }
            // Only the selected row gets the selection background and ink.
            var on = ReferenceEquals(f, _sel);
            var row = new Border
            {
                Padding = new Thickness(10, 4, 10, 4), Cursor = Cursors.Hand,
                Background = on ? Hn.Br(this, "HnSel") : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = f.Name, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = on ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk")
                }
            };
            // Each row's click handler picks its own feature.
            var ff = f;
            row.MouseLeftButtonUp += (s, e) => Pick(ff);
            ListHost.Children.Add(row);
        }
        // A find that matches nothing leaves a hint in place of an empty list.
        if (shown.Count == 0)
            ListHost.Children.Add(Hn.Hint(this, "nothing matches — clear the find box"));
    }

    /// <summary>
    /// The selection is set first so BuildList can move the highlight. After that, the detail panel
    /// is redrawn from empty.
    /// </summary>
    private void Pick(Feature? f)
    {
        _sel = f;
        BuildList();
        Detail.Children.Clear();
        if (f == null) { ActBtn.Visibility = Visibility.Collapsed; Foot.Text = ""; return; }

        Detail.Children.Add(new TextBlock { Text = f.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), Margin = new Thickness(0, 0, 0, 2) });
        Detail.Children.Add(new TextBlock { Text = f.Stand, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 0, 0, 10) });
        var table = Hn.Table(this, 110);
        Hn.Row(this, table, "What It Does", f.Does);
        Hn.Row(this, table, "What It Changes", f.Changes);
        // Rows without a typed command say so rather than leaving the cell blank.
        Hn.Row(this, table, "Typed", string.IsNullOrEmpty(f.Typed) ? "no command yet — this window is its door" : f.Typed!);
        Detail.Children.Add(table);

        // Clearing Detail drops the old group, but the Border from an earlier Pick may still hold
        // this same TextBlock. WPF allows an element only one parent, so it is detached first;
        // adding it to the new Border would otherwise throw.
        if (f.Out != null)
        {
            // One box can only sit in one place: take it out of any window it was left in.
            if (f.Out.Parent is Decorator old) old.Child = null;
            // Its colour is set on each showing from this window's brushes.
            f.Out.Foreground = Hn.Br(this, "HnInk2");
            Detail.Children.Add(Hn.Group(this, "Last Result", null, null,
                new Border { Padding = new Thickness(8, 6, 8, 6), Child = f.Out }));
        }

        // The rest of its acts sit beneath the one that has the button.
        if (f.Acts.Count > 1)
        {
            var more = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Acts from the second one onward get their own buttons; the first is already on the
            // main button.
            foreach (var act in f.Acts.Skip(1))
            {
                var b = new Button { Content = act.Label, Style = (Style)FindResource("HnBtn"), MinWidth = 0, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 0, 8, 6), ToolTip = act.Tip };
                var actFn = act;
                b.Click += (s, e) => RunAct(actFn, s);
                more.Children.Add(b);
            }
            Detail.Children.Add(new TextBlock { Text = "Its Other Acts", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 10, 0, 0) });
            Detail.Children.Add(more);
        }

        // A row with no acts reads "not built yet" in the footer, whatever stand it is listed
        // under.
        if (f.Acts.Count > 0)
        {
            ActBtn.Visibility = Visibility.Visible;
            ActBtn.Content = f.Acts[0].Label;
            ActBtn.ToolTip = f.Acts[0].Tip;
            Foot.Text = f.Name + " · " + f.Stand;
        }
        else
        {
            ActBtn.Visibility = Visibility.Collapsed;
            Foot.Text = f.Name + " · not built yet";
        }
    }

    /// <summary>
    /// The footer is set before the handler runs. "Lay a Car Park…" becomes "Lay a Car Park —
    /// started", and on an exception it becomes "— could not start: " followed by the message. The
    /// handler receives a made-up Click event with the clicking button as its source.
    /// </summary>
    private void RunAct(Act a, object sender)
    {
        try
        {
            Foot.Text = a.Label.TrimEnd('…') + " — started";
            a.Run(sender, new RoutedEventArgs(Button.ClickEvent, sender));   // the windows ignore their args
        }
        catch (Exception ex)
        {
            Fault.Note("TestWindow — " + a.Label, ex);
            Foot.Text = a.Label.TrimEnd('…') + " — could not start: " + ex.Message;
        }
    }

    /// <summary>
    /// Run starts out null and must be given a handler; A always provides one.
    /// </summary>
    private sealed class Act { public string Label = ""; public string? Tip; public RoutedEventHandler Run = null!; }
    private sealed class Feature
    {
        public string Name = "";
        public string Stand = "";
        public string Does = "";
        public string Changes = "";
        public string? Typed;
        public TextBlock? Out;
        public List<Act> Acts = new();
    }

    /// <summary>
    /// This is the shape other parts of the program pass to AddRow. Acts is a factory that receives
    /// the row's output box, or null when OutText is null, and returns the buttons to show.
    /// </summary>
    internal sealed class ExtraRow
    {
        public string Name = "";
        public string Stand = "";
        public string? Does;
        public string Changes = "";
        public string? Typed;
        public string? OutText;
        public Func<TextBlock?, IList<ExtraAct>?>? Acts;
    }

    /// <summary>
    /// These are turned into Acts by A when Fill reads the row.
    /// </summary>
    internal sealed class ExtraAct { public string Label = ""; public string? Tip; public RoutedEventHandler Run = null!; }

    /// <summary>
    /// A null palette opens nothing. If a window is already open, it is restored from minimized and
    /// brought forward instead of opening a second one, and any error there is ignored.
    /// </summary>
    public static void Open(SuitePalette v)
    {
        if (v == null) return;
        if (_open != null) { try { if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal; _open.Activate(); } catch { } return; }
        // Built on its own, so a window that fails to build is reported instead of failing silently.
        TestWindow w;
        // If construction throws, the failure is noted and shown in a message box, and _open stays
        // empty so a later Open tries again.
        try { w = new TestWindow(v); }
        catch (Exception ex) { Fault.Note("TestWindow did not open", ex); MessageBox.Show("The Test window did not open: " + ex.Message, "Test", MessageBoxButton.OK, MessageBoxImage.Hand); return; }
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // AutoCAD's main window becomes the owner so this window stays with it. If that fails, the
        // window still opens without an owner.
        try { new System.Windows.Interop.WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
        // _open is set before Show, so an Open arriving later finds this window.
        _open = w;
        w.Show();
    }

    /// <summary>
    /// Closing raises Closed, which releases _open and the palette's DepsOut.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

// A one-line ask; an empty answer is allowed.
internal static class TextPrompt
{
    /// <summary>
    /// Returns null when the dialog is cancelled. On OK it returns the entered value, or "" when
    /// Value is null. A null initial text becomes "". If setting the owner fails, the dialog keeps
    /// its default position.
    /// </summary>
    public static string? Ask(System.Windows.Window? owner, string title, string message, string initial = "")
    {
        var b = new TextPromptWindow(title, message, initial ?? "", null).AllowEmpty();
        if (owner != null) { try { b.Owner = owner; b.WindowStartupLocation = WindowStartupLocation.CenterOwner; } catch { } }
        return b.ShowDialog() == true ? b.Value ?? "" : null;
    }
}
