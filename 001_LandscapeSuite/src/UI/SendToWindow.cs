/*
 * Builds a code-only WPF dialog that writes every choice straight into the shared TablesDraft and
 * then hands that draft to the send delegate. The constructor resets the ticks, builds the footer
 * and body, and then calls Fill. Fill rebuilds the schedule checkboxes whenever the style or scope
 * changes. Each tick calls Primary, which relabels and enables the main button from the draft's
 * Going() count. Go calls the delegate and reads its string array to decide whether to close with
 * a Command Line message or stay open showing a note.
 */
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ScheduleType = LandscapeSuite.Core.ScheduleBuilder.ScheduleType;
namespace LandscapeSuite.UI {
// One dialog for all three outgoing routes: CSV files, an Excel workbook, or
// text on the clipboard. They differ only by their title, their question, and
// whether the File and Folder rows appear.
//
// It asks which schedules, from this sheet or the whole project, and as a
// table or as a legend; for a workbook also the file name and whether to open
// it, and for files the folder they are put in.
internal sealed class SendToWindow : Window {
    /// <summary>
    /// Only the width is fixed; SizeToContent.Height lets the height follow the rows.
    /// </summary>
    public const double W = 440;
    /// <summary>
    /// The draft is edited in place, so ticks, style, scope, file name and folder stay changed in
    /// it even when Cancel closes the window.
    /// </summary>
    private readonly TablesDraft _d;
    private readonly WayOut _way;
    private readonly TableSpec _only;
    /// <summary>
    /// Called with the draft and the single table, which is null when the whole list is offered; Go
    /// reads elements 0 to 2 of a non-null result.
    /// </summary>
    private readonly Func<TablesDraft, TableSpec, string[]> _send;
    private readonly StackPanel _list = new StackPanel();
    private readonly TextBlock _note;
    private readonly Button _go;

    public SendToWindow(ResourceDictionary kit, TablesDraft d, WayOut way,
        TableSpec only, Func<TablesDraft, TableSpec, string[]> send, Func<string, string> pickFolder = null) {
        _d = d; _way = way; _only = only; _send = send;
        if (kit != null) Resources = kit;
        Title = TitleOf(way); Width = W;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 12;
        Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");
        // Owns the dialog to the AutoCAD main window; any failure is swallowed so the dialog still
        // opens unowned.
        try { new System.Windows.Interop.WindowInteropHelper(this).Owner =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }

        // Start from nothing and tick what has rows in the current scope —
        // or, when one table was clicked, just that one.
        foreach (ScheduleType t in TableRules.Order) d.Tick[t] = false;
        // In single-table mode the scope and style come from that table, and the As and Lists rows
        // are not built.
        if (only != null) {
            d.Tick[only.Type] = true; d.Scope = only.Scope; d.As = only.As;
        } else foreach (ScheduleType t in Offered(d, null))
            d.Tick[t] = t != ScheduleType.Unregistered && Kinds(t) > 0;
        d.Out = way;

        var root = new DockPanel { LastChildFill = true };

        // Button bar, 36 tall.
        var foot = new Border { Height = 36, Background = Hn.Br(this, "HnStatus"),
            BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
        var bbox = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0) };
        var c = Hn.Btn(this, "Cancel", delegate { Close(); });
        c.Margin = new Thickness(0, 0, 8, 0); c.IsCancel = true; c.MinWidth = 80;
        // Left blank here; Primary, reached through Fill, gives the real label.
        _go = Hn.Primary(this, "", Go); _go.MinWidth = 110;
        // Enter runs Go and Esc triggers Cancel through IsCancel above.
        _go.IsDefault = true;
        bbox.Children.Add(c); bbox.Children.Add(_go);
        foot.Child = bbox; DockPanel.SetDock(foot, Dock.Bottom); root.Children.Add(foot);

        // Content.
        var body = new StackPanel { Margin = new Thickness(16, 12, 16, 10) };
        body.Children.Add(new TextBlock { Text = QuestionOf(way, only != null),
            FontSize = 13, FontWeight = FontWeights.SemiBold });
        body.Children.Add(new TextBlock { Text = LineOf(way), FontSize = 11,
            Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) });
        body.Children.Add(new Border { BorderBrush = Hn.Br(this, "HnEdge"),
            BorderThickness = new Thickness(1), Child = _list });

        var grid = Hn.Table(this, 64);
        grid.Margin = new Thickness(0, 8, 0, 0);
        if (only == null) {
            // Index 1 is Legend. Changing the style reruns Fill because CanGo depends on it and
            // may force rows off.
            Hn.RowCell(this, grid, "As", Hn.Seg(this, new[] { "Table", "Legend" },
                d.As == TableAs.Legend ? 1 : 0, i => { d.As = i == 1 ? TableAs.Legend : TableAs.Table; Fill(); }));
            // Changing scope reruns Fill so each row's kind count follows the new scope; existing
            // ticks are not recomputed.
            Hn.RowCell(this, grid, "Lists", Hn.Seg(this, new[] { "This Sheet", "Whole Project" },
                d.Scope == TableScope.Project ? 1 : 0,
                i => { d.Scope = i == 1 ? TableScope.Project : TableScope.Sheet; Fill(); }));
        }
        if (way == WayOut.Excel) {
            var box = new TextBox { Text = d.FileName, Height = 20, Background = Hn.Br(this, "HnSunken"),
                Foreground = Hn.Br(this, "HnInk"), BorderBrush = Hn.Br(this, "HnEdge2"), FontSize = 11.5,
                Padding = new Thickness(2, 0, 2, 0), Margin = new Thickness(2) };
            // The file name is copied back to the draft on every keystroke, with no checking here.
            box.TextChanged += (s, e) => d.FileName = box.Text;
            Hn.RowCell(this, grid, "File", box);
            // Index 0 is "Open It"; the segment starts on it when OpenAfter is true.
            Hn.RowCell(this, grid, "Then", Hn.Seg(this, new[] { "Open It", "Just Save" },
                d.OpenAfter ? 0 : 1, i => d.SetOpenAfter(i == 0)));
        }
        // CSV and Excel show the target folder; the clipboard route has none.
        if (way != WayOut.Copy) Hn.RowCell(this, grid, "Folder", FolderRow(d, pickFolder));
        body.Children.Add(grid);

        // Stays collapsed until Go reports a result that is not done.
        _note = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnAmber"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        body.Children.Add(_note);
        root.Children.Add(body);
        Content = root;
        // Must run after _list, _go and _note exist, because Primary writes to _go.
        Fill();
        NeverGrow.Hold(this, null);
    }

    // ---------------- wording ----------------

    public static string TitleOf(WayOut w) { switch (w) {
        case WayOut.Csv: return "Send To CSV";
        case WayOut.Excel: return "Send To Excel";
        default: return "Copy as Text"; } }

    public static string QuestionOf(WayOut w, bool one) {
        if (one) switch (w) {
            case WayOut.Csv: return "This table as a CSV file";
            case WayOut.Excel: return "This table into a workbook";
            default: return "This table onto the clipboard"; }
        switch (w) {
            case WayOut.Csv: return "Which schedules become CSV files?";
            case WayOut.Excel: return "Which schedules go into the workbook?";
            default: return "Which schedules go onto the clipboard?"; } }

    public static string LineOf(WayOut w) { switch (w) {
        case WayOut.Csv: return "One file per schedule; Section, Qty and Unit get their own columns, so the file adds up.";
        case WayOut.Excel: return "One sheet per schedule; totals are formulas; pictures sit in their cells.";
        default: return "Each schedule one after the other, tab-separated; pictures stay behind."; } }

    /// <summary>
    /// Counts use invariant digits and a plural unless n is 1. For example, Excel with 1 gives
    /// "Save 1 Sheet", Csv with 3 gives "Save 3 Files", and Copy with 0 gives "Copy 0 Tables".
    /// </summary>
    public static string PrimaryOf(WayOut w, int n) {
        string s = n == 1 ? "" : "s";
        if (w == WayOut.Excel) return "Save " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Sheet" + s;
        if (w == WayOut.Csv) return "Save " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " File" + s;
        return "Copy " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Table" + s; }

    /// <summary>
    /// Which schedules to list: every table in the canonical order that has
    /// kinds on the sheet or in the project — or, asking about one table, that one.
    /// </summary>
    public static List<ScheduleType> Offered(TablesDraft d, TableSpec only) {
        if (only != null) return new List<ScheduleType> { only.Type };
        // Listing ignores the current scope: a type appears if either count is above zero. Types
        // missing from Info are skipped.
        return TableRules.Order.Where(t => d.Info.TryGetValue(t, out var i) && (i.SheetKinds > 0 || i.ProjectKinds > 0)).ToList();
    }

    private int Kinds(ScheduleType t) {
        // A type absent from Info counts as 0 kinds.
        return _d.Info.TryGetValue(t, out var i) ? i.KindsFor(_d.Scope) : 0; }

    // ---------------- list ----------------

    private void Fill() {
        // Each call starts over; old checkboxes and their handlers are dropped with the cleared
        // children.
        _list.Children.Clear();
        int n = 0;
        foreach (ScheduleType t in Offered(_d, _only)) {
            // Per-row copy captured by the Checked and Unchecked handlers below.
            var ttt = t;
            bool can = TableRules.CanGo(t, _d.As);
            // A type that cannot go in the chosen style is forced off. Switching back to Table
            // does not tick it again.
            if (!can) _d.Tick[t] = false;
            // n++ alternates the backgrounds, so odd rows are sunken and even rows are
            // panel-coloured.
            var r = new DockPanel { Height = 24, Background = (n++ % 2) == 1 ? Hn.Br(this, "HnSunken") : Hn.Br(this, "HnPanel") };
            int k = Kinds(t);
            var meta = new TextBlock { Text = TableTab.RowsWords(t, k, 0), FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(meta, Dock.Right); r.Children.Add(meta);
            // Legend wording is used only when the style is Legend and that type has a legend.
            var cb = new CheckBox { Content = TableRules.TitleOf(t, _d.As == TableAs.Legend && TableRules.HasLegend(t) ? TableAs.Legend : TableAs.Table),
                IsChecked = _d.Ticked(t), IsEnabled = can && _only == null, Foreground = Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            if (!can) cb.ToolTip = "Not in a legend: these have no code";
            // Handlers are attached after IsChecked is set, so the initial state does not fire
            // them.
            cb.Checked += delegate { _d.Tick[ttt] = true; Primary(); };
            cb.Unchecked += delegate { _d.Tick[ttt] = false; Primary(); };
            r.Children.Add(cb);
            _list.Children.Add(r);
        }
        // Runs after the loop so the count includes any rows just forced off.
        Primary();
    }
    /// <summary>
    /// Without a picker, the folder is shown read-only.
    /// </summary>
    private UIElement FolderRow(TablesDraft d, Func<string, string> pick) {
        var row = new DockPanel { LastChildFill = true };
        // Shows the shortened path, with the full path in the tooltip.
        var t = new TextBlock { Text = ExportFolder.Short(d.ExportDir), ToolTip = d.ExportDir,
            Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        if (pick != null) {
            var b = Hn.BtnSmall(this, "Change…", delegate {
                string v = pick(d.ExportDir);
                // A null or empty answer means the pick was cancelled, so the old folder stays.
                if (string.IsNullOrEmpty(v)) return;
                d.ExportDir = v;
                t.Text = ExportFolder.Short(v); t.ToolTip = v;
            });
            b.Margin = new Thickness(6, 1, 2, 1);
            DockPanel.SetDock(b, Dock.Right); row.Children.Add(b);
        }
        row.Children.Add(t);
        return row;
    }

    // ---------------- doing it ----------------

    private void Primary() {
        // A count of zero disables the button, so Go cannot run with nothing chosen.
        int n = _d.Going().Count;
        _go.Content = PrimaryOf(_way, n);
        _go.IsEnabled = n > 0;
    }
    private void Go() {
        try {
            string[] done = _send != null ? _send(_d, _only) : null;
            // A null result, or no delegate at all, just closes the window.
            if (done == null) { Close(); return; }
            // An empty or "idle" first element means success; elements 1 and 2 are joined as the
            // message.
            if (done[0] == "" || done[0] == "idle") {
                // Done: say so in the Command Line and close.
                try {
                    Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage(
                        "\n" + Brand.LinePrefix + " " + TitleOf(_way) + ": " + done[1] + done[2] + "\n");
                } catch { }
                Close(); return;
            }
            // Any other status keeps the window open with the message, so the choices can be
            // changed and tried again.
            _note.Text = done[1] + done[2]; _note.Visibility = Visibility.Visible;
        } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SendToWindow — " + TitleOf(_way), ex); _note.Text = "Not done — " + ex.Message; _note.Visibility = Visibility.Visible; }
    }
}
}
