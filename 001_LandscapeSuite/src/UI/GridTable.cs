/*
 * Builds spreadsheet-like WPF tables whose columns share one width array across every grid this
 * instance creates. NewTable registers each grid so that Apply, ColDrag and ColFit can resize all
 * of them together, and Clear drops those registrations. Widths are loaded through Hn.Widths under
 * the list id and written back with Hn.SaveWidths after every drag or fit. Each cell draws only
 * its right and bottom hairline, and the table frame adds the top and left, so every cell ends up
 * enclosed by single one-pixel lines.
 */
namespace LandscapeSuite.UI;
/// <summary>
/// A WPF Grid that reads like a spreadsheet: a 1px hairline around every cell, a
/// grippable divider between header cells, and column widths that can be dragged or
/// fitted. Everything except the shape of the features comes from the host's hn*
/// vocabulary, so a grid built here is indistinguishable from one built by hand.
/// </summary>
internal sealed class GridTable
{
    private readonly System.Windows.FrameworkElement _o;
    private readonly string _listId;
    /// <summary>
    /// Mutated in place by ColDrag and ColFit, and Cols hands out this same array.
    /// </summary>
    private Hn.Col[] _cols;
    /// <summary>
    /// Every grid made by NewTable; the first one also serves as the measuring source in Actual.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Windows.Controls.Grid> _tables = new();
    /// <summary>
    /// Column indexes whose header text is right-aligned, read when Header builds each title.
    /// </summary>
    public System.Collections.Generic.HashSet<int> Right = new();
    /// <summary>The widest a column's content runs, for the divider's double-click
    /// fit. Optional.</summary>
    public System.Func<int, double>? Widest;

    public GridTable(System.Windows.FrameworkElement owner, string listId, Hn.Col[] defaults)
    { _o = owner; _listId = listId; _cols = Hn.Widths(listId, defaults); }

    public Hn.Col[] Cols => _cols;
    public System.Windows.Media.Brush Line => Hn.Br(_o, "HnEdge2");

    /// <summary>
    /// A positive Star wins over Width: Star 2 gives 2*, while Star 0 with Width 120 gives a fixed
    /// 120 px.
    /// </summary>
    static System.Windows.GridLength Len(Hn.Col c) => c.Star > 0
        ? new System.Windows.GridLength(c.Star, System.Windows.GridUnitType.Star)
        : new System.Windows.GridLength(c.Width);

    /// <summary>One bordered table, header or row beneath it.</summary>
    public System.Windows.Controls.Grid NewTable(out System.Windows.Controls.Border frame)
    {
        var g = new System.Windows.Controls.Grid { Background = Hn.Br(_o, "HnShot") };
        foreach (var c in _cols)
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = Len(c) });
        // Registered so later width changes reach this grid; until Clear runs, discarded grids
        // keep being resized.
        _tables.Add(g);
        // The frame supplies the outer top and left line that cells never draw.
        frame = new System.Windows.Controls.Border
        {
            BorderBrush = Line, BorderThickness = new System.Windows.Thickness(1),
            Child = g,
        };
        return g;
    }
    public void Clear() => _tables.Clear();

    /// <summary>The hn-header title, with a grippable divider between every pair of
    /// columns and none after the last.</summary>
    public void Header(System.Windows.Controls.Grid g)
    {
        // The header row goes at the current row count, so calling Header on a grid that already
        // has rows places it below them.
        int row = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
        { Height = new System.Windows.GridLength(24) });
        for (int i = 0; i < _cols.Length; i++)
        {
            var cell = new System.Windows.Controls.Grid();
            cell.Children.Add(HeadText(_cols[i].Head, Right.Contains(i)));
            // The last column gets no grip, so the divider count is one less than the column
            // count.
            if (i < _cols.Length - 1)
                cell.Children.Add(Hn.Grip(_o, i, ColDrag, ColFit));
            Cell(g, row, i, cell, Hn.Br(_o, "HnHeader"));
        }
    }

    /// <summary>A table row, laid out as auto so its height is honest.</summary>
    public int Row(System.Windows.Controls.Grid g, double minHeight)
    {
        int r = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
        { Height = System.Windows.GridLength.Auto, MinHeight = minHeight });
        return r;
    }

    public System.Windows.Controls.Border Cell(System.Windows.Controls.Grid g, int row, int col,
        System.Windows.UIElement content, System.Windows.Media.Brush background) =>
        Cell(g, row, col, content, background, 1);

    public System.Windows.Controls.Border Cell(System.Windows.Controls.Grid g, int row, int col,
        System.Windows.UIElement content, System.Windows.Media.Brush background, int span)
    {
        var b = new System.Windows.Controls.Border
        {
            BorderBrush = Line, BorderThickness = new System.Windows.Thickness(0, 0, 1, 1),
            Background = background, Child = content,
        };
        System.Windows.Controls.Grid.SetRow(b, row);
        System.Windows.Controls.Grid.SetColumn(b, col);
        if (span > 1) System.Windows.Controls.Grid.SetColumnSpan(b, span);
        g.Children.Add(b);
        return b;
    }

    /// <summary>Push the current column widths into every tracked table.</summary>
    public void Apply()
    {
        // Bounding by each grid's own column count keeps a grid with fewer columns from throwing.
        foreach (var t in _tables)
            for (int i = 0; i < _cols.Length && i < t.ColumnDefinitions.Count; i++)
                t.ColumnDefinitions[i].Width = Len(_cols[i]);
    }

    /// <summary>
    /// Falls back to 96 px when no grid is tracked yet or the index is out of range.
    /// </summary>
    double Actual(int i)
    {
        try { return _tables.Count > 0 ? _tables[0].ColumnDefinitions[i].ActualWidth : 96; }
        catch { return 96; }
    }
    void ColDrag(int i, double delta)
    {
        // A star column is first turned into pixels from its rendered width, floored at 52; for
        // example, a 40 px star column dragged by +10 becomes 62, and no drag leaves a column
        // under 24.
        double cur = _cols[i].Star > 0 ? System.Math.Max(52, Actual(i)) : _cols[i].Width;
        _cols[i].Width = System.Math.Max(24, cur + delta);
        // Clearing Star makes Len use the new pixel Width from now on.
        _cols[i].Star = 0;
        Hn.SaveWidths(_listId, _cols);
        Apply();
    }
    void ColFit(int i)
    {
        // Fits to the wider of the header text and Widest, ignoring any exception from Widest; for
        // example, a 40 px header and 70 px content give 86, since 16 covers the 8 px margins on
        // each side.
        double w = Hn.TextWidth(_o, _cols[i].Head, false);
        if (Widest != null)
        {
            try { w = System.Math.Max(w, Widest(i)); } catch { }
        }
        _cols[i].Width = System.Math.Max(24, w + 16);
        _cols[i].Star = 0;
        Hn.SaveWidths(_listId, _cols);
        Apply();
    }

    public System.Windows.Controls.TextBlock HeadText(string t, bool right) => new()
    {
        Text = t, FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold,
        Foreground = Hn.Br(_o, "HnInk2"), Margin = new System.Windows.Thickness(8, 0, 8, 0),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right
                                    : System.Windows.HorizontalAlignment.Left,
    };
    /// <summary>
    /// Null text becomes empty, and long values are cut with an ellipsis instead of widening the
    /// column.
    /// </summary>
    public System.Windows.Controls.TextBlock Mono(string t, string brush, bool right) => new()
    {
        Text = t ?? "", FontFamily = new System.Windows.Media.FontFamily("Consolas"),
        FontSize = 11, Foreground = Hn.Br(_o, brush), Margin = new System.Windows.Thickness(8, 0, 8, 0),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right
                                    : System.Windows.HorizontalAlignment.Left,
        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
    };
    public System.Windows.Controls.TextBlock Plain(string t, string brush) => new()
    {
        Text = t ?? "", FontSize = 11, Foreground = Hn.Br(_o, brush),
        Margin = new System.Windows.Thickness(8, 0, 8, 0),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// Reuses Plain so margins, trimming and alignment stay identical apart from the slant.
    /// </summary>
    public System.Windows.Controls.TextBlock Italic(string t, string brush)
    {
        var tb = Plain(t, brush); tb.FontStyle = System.Windows.FontStyles.Italic; return tb;
    }
}
