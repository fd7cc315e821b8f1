/*
 * Edits one car-park crossing, or with ForType a project's crossing type, on a working copy of a
 * CrossingRecord, and shows the result live on a plan canvas and a section canvas. Build
 * recomputes the CrossingResult with CrossingEngine.Lay, rebuilds every editing group and then
 * draws. Live only recomputes and redraws while a length box is being typed in, and sets _dirty so
 * that a blur or Return rebuilds afterwards. Lengths are shown in the project's unit and stored in
 * mm through _mmPerU. _base holds the baseline cells that Off and Changes compare against to
 * colour the groups and fill the footer. The drawing itself is done only by the LayIt or ApplyType
 * callbacks, which Lay_Click calls with a copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Windows.Interop;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The crossing: its type and its cells, edited live over a plan of
    /// the aisle and a section (<see cref="CrossingEngine"/>). Nothing is
    /// drawn until Lay the Crossing; lengths are shown in the project's
    /// units and kept in mm. The same window edits the project's type.
    /// </summary>
    public partial class CrossingWindow : Window
    {
        /// <summary>
        /// Parsing and formatting use the invariant culture, so the decimal point is always '.'
        /// whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// _rec is filled by Copy from the caller's record. Lay_Click hands LayIt a record read
        /// back through Copy again, not _rec itself.
        /// </summary>
        private readonly CrossingRecord _rec;          // the working copy
        private readonly CarParkProfile _profile;
        private readonly string _unit;
        /// <summary>
        /// This is mm per display unit, so a shown value is mm / _mmPerU and a typed value is
        /// multiplied by it. For example, with unit "m" and 1000, a stored 2400 shows as 2.4.
        /// </summary>
        private readonly double _mmPerU;
        private readonly bool _again;                  // already laid: laying replaces it
        private readonly bool _typeMode;               // the project's type
        /// <summary>
        /// Stays null in type mode; BaseOf then falls back to the profile's cells.
        /// </summary>
        private readonly Func<CrossingType, CrossingCells> _typeCells; // the type's cells, the list's
        /// <summary>
        /// Reassigned by Take and Back_Click when the crossing's type or end changes, so Off and
        /// Foot always compare against the current type.
        /// </summary>
        private CrossingCells _base;                   // the baseline the type's cells carry
        /// <summary>
        /// These two counts are shown only in type mode, in SiteText and in the footer's
        /// description of Apply.
        /// </summary>
        private readonly int _follow;                  // the crossings that follow the type
        private readonly int _own;
        /// <summary>
        /// Set by Build and Live before every Draw; Draw does nothing while it is still null.
        /// </summary>
        private CrossingResult _res;                   // the live drawing's numbers
        /// <summary>
        /// Live sets it and Build clears it. A box that loses focus rebuilds only when it is set,
        /// so leaving a box without a valid change costs no rebuild.
        /// </summary>
        private bool _dirty;                           // a width typed but not yet set

        /// <summary>
        /// These three callbacks are set by the caller after construction. When one is null, its
        /// button only writes a message in the footer.
        /// </summary>
        public Action<CrossingRecord> LayIt;           // draws and registers
        public Action<CrossingType> EditType;          // Type… opens the target type's window
        public Action<CrossingCells> ApplyType;        // the project's type, then all that follow it

        /// <summary>
        /// This is the crossing form: it chains with type mode off, no profile cells and zero
        /// follower counts.
        /// </summary>
        public CrossingWindow(CrossingRecord rec, CarParkProfile profile,
            string unit, double mmPerU, bool again,
            Func<CrossingType, CrossingCells> typeCells)
            : this(rec, profile, unit, mmPerU, again, typeCells, false, null, 0, 0)
        {
        }

        /// <summary>
        /// InitializeComponent must run first, because every step after it reads or sets named
        /// controls.
        /// </summary>
        CrossingWindow(CrossingRecord rec, CarParkProfile profile, string unit,
            double mmPerU, bool again, Func<CrossingType, CrossingCells> typeCells,
            bool typeMode, CrossingCells profileCells, int follow, int own)
        {
            InitializeComponent();
            // SetOwner is kept out of line (NoInlining), so any failure to reach AutoCAD's main
            // window, including loading its types, surfaces at this call. The empty catch then
            // opens the window unowned.
            try { SetOwner(); } catch { }
            Hn.FitScreen(this);
            // A null record becomes a new one, and either way the window edits its own copy.
            _rec = Copy(rec ?? new CrossingRecord());
            _profile = profile ?? new CarParkProfile();
            // An empty unit falls back to "mm", which Num also uses to pick whole numbers.
            _unit = string.IsNullOrEmpty(unit) ? "mm" : unit;
            // A zero or negative scale would break every conversion, so it is treated as 1,
            // meaning mm.
            _mmPerU = mmPerU > 0 ? mmPerU : 1.0;
            _again = again;
            _typeMode = typeMode;
            _typeCells = typeCells;
            _follow = follow; _own = own;
            // The type's own cells: the given ones (or the profile's) for a
            // type being edited, the list's for a crossing.
            _base = typeMode
                ? (profileCells ?? CrossingCells.FromProfile(_profile, _rec.Cells.Type))
                : BaseOf(_rec.Cells.Type);
            UnitText.Text = _unit;
            ProfileText.Text = "Code Profile · " + (_profile.Name ?? "Default");
            // Back resets a crossing to its type, and Type opens the type's window. Neither
            // applies while the type itself is being edited.
            BackBtn.Visibility = TypeBtn.Visibility = typeMode
                ? Visibility.Collapsed : Visibility.Visible;
            // In type mode the lay button applies the type instead, so its label names the type
            // word.
            if (typeMode)
                LayBtn.Content = "Apply to Every " + CrossingTypes.Word(_rec.Cells.Type);
            // Both drawings fit themselves to the canvas's actual size, which is zero before
            // layout. Resizing therefore redraws, and the first visible drawing may come from
            // here.
            PlanCanvas.SizeChanged += (s, e) => Draw();
            SectionCanvas.SizeChanged += (s, e) => Draw();
            // Build runs last because it reads _rec, _base, _typeMode and the counts set above.
            Build();
        }

        /// <summary>
        /// The type's own window: the type's cells over the profile's aisle,
        /// the crossings that follow it, and Apply to Every — the project's
        /// type, with the crossings that follow it laid again.
        /// </summary>
        public static CrossingWindow ForType(CrossingCells cells, CrossingCells profileCells,
            CarParkProfile profile, string unit, double mmPerU, int follow, int own)
        {
            // The profile's "aisle_90" is used when it is positive; otherwise the aisle is 6000
            // mm.
            double aisle = profile != null && profile["aisle_90"] > 0 ? profile["aisle_90"] : 6000.0;
            // This builds a stand-alone record around the type's cells. Its Site carries only the
            // aisle, so skew and island paths play no part in type mode.
            var rec = new CrossingRecord
            {
                Id = "type",
                Name = CrossingTypes.Word(cells.Type),
                Cells = cells.Copy(),
                Site = new CrossingSite { AisleMm = aisle },
            };
            // again is false and typeCells is null here. In type mode _base comes from
            // profileCells or the profile, and Take and Back are unreachable.
            return new CrossingWindow(rec, profile, unit, mmPerU, false, null,
                true, profileCells, follow, own);
        }

        // Hosted under AutoCAD so ShowDialog keeps to AutoCAD's own. Failing
        // is no reason to be missing.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetOwner()
            => new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core
                .Application.MainWindow.Handle;

        /// <summary>
        /// When FromJson returns null, only Id and Name are kept. Cells and Site are then whatever
        /// a new CrossingRecord holds.
        /// </summary>
        private static CrossingRecord Copy(CrossingRecord r)
        {
            // Through the record's own text, so the working copy reads a
            // record exactly as the db will.
            return CrossingRecord.FromJson(r.ToJson()) ?? new CrossingRecord { Id = r.Id, Name = r.Name };
        }

        /// <summary>The type's cells: the list's when one is given, the
        /// profile's when none is or it fails.</summary>
        CrossingCells BaseOf(CrossingType t)
        {
            // An exception from the callback or from copying its result is noted through
            // Fault.Note, and the profile's cells are used instead.
            try { if (_typeCells != null) return _typeCells(t).Copy(); }
            catch (Exception ex) { Fault.Note("CrossingWindow — its type's cells", ex); }
            return CrossingCells.FromProfile(_profile, t);
        }

        /// <summary>
        /// The caller calls this once the crossing has been laid. An error while closing is
        /// ignored.
        /// </summary>
        public void Laid()
        {
            try { Close(); } catch { }
        }

        // ----- Units in, mm stored (a CAD stores no unit) ------------

        private string Len(double mm) => CarParkPlacer.Len(mm, _mmPerU, _unit, true);
        /// <summary>
        /// The two differ only in the last argument passed to CarParkPlacer.Len: Len's true against
        /// Bare's false.
        /// </summary>
        private string Bare(double mm) => CarParkPlacer.Len(mm, _mmPerU, _unit, false);

        /// <summary>
        /// Gives the text for a length box, without the unit. mm shows 0 decimals, cm 1, and any
        /// other unit 3. For example, 2450 mm in "m" with 1000 gives 2.45 with format "0.###", so
        /// the text is "2.45".
        /// </summary>
        private string Num(double mm)
        {
            double v = mm / _mmPerU;
            int dp = _unit == "mm" ? 0 : _unit == "cm" ? 1 : 3;
            // TrimEnd removes a bare trailing point, should the "0." format used for mm leave one.
            return Math.Round(v, dp).ToString("0." + new string('#', Math.Max(dp, 0)), Inv)
                .TrimEnd('.');
        }

        /// <summary>
        /// Areas show one or two decimals: 3.456 gives "3.46 m²" and 3 gives "3.0 m²".
        /// </summary>
        private static string M2(double v) => v.ToString("0.0#", Inv) + " m²";

        /// <summary>The groups whose cells are off the baseline's — the
        /// own-settings chip's and the groups' amber.</summary>
        HashSet<string> Off()
        {
            // The names returned match the group titles that Build passes to each BuildX, so Build
            // looks its lit flags up directly.
            var c = _rec.Cells; var b = _base;
            var offBy = new HashSet<string>(StringComparer.Ordinal);
            // A 0.01 mm tolerance keeps rounding from unit conversion from lighting a group. For
            // example, 2400.004 against 2400 is not off.
            Func<double, double, bool> d = (a2, b2) => Math.Abs(a2 - b2) > 0.01;
            // With no baseline, nothing counts as changed.
            if (b == null) return offBy;
            // The end is compared through the values EndOf gives for each side, not the raw
            // strings. Taking an end cut over a baseline with a different end therefore lights
            // Type.
            if (c.Type != b.Type || CrossingCells.EndOf(c.End) != CrossingCells.EndOf(b.End)) offBy.Add("Type");
            if (d(c.WidthMm, b.WidthMm)) offBy.Add("Width");
            if (d(c.BarMm, b.BarMm) || d(c.BarGapMm, b.BarGapMm)) offBy.Add("Bars");
            if (d(c.LineMm, b.LineMm) || d(c.DashMm, b.DashMm) || d(c.DashGapMm, b.DashGapMm)) offBy.Add("Lines");
            if (c.Paint != b.Paint) offBy.Add("Paint");
            if (d(c.RampMm, b.RampMm) || d(c.HeightMm, b.HeightMm)) offBy.Add("Ramps");
            if (c.SurfaceKey != b.SurfaceKey) offBy.Add("Surface");
            // The tactile key and the on/off flag are compared exactly; only lengths get the
            // tolerance.
            if (c.Tactile != b.Tactile || d(c.TactileMm, b.TactileMm) || c.TactileKey != b.TactileKey) offBy.Add("Tactile");
            return offBy;
        }

        // ----- The window, built once and edited live on --------------

        private void Build()
        {
            var c = _rec.Cells;
            var site = _rec.Site;
            Title = _typeMode
                ? "Crossing Type · " + CrossingTypes.Word(c.Type)
                : "Crossing · " + _rec.Name;
            CodeText.Text = _typeMode
                ? CrossingTypes.Word(c.Type) + " · the project's type"
                : _rec.Name;
            // Type mode shows the follower counts; for example, 5 and 2 read "5 here follow it · 2
            // with own settings". A crossing shows its aisle, its skew when over 0.5° (rounded),
            // and the path meeting it when it has an island width.
            SiteText.Text = _typeMode
                ? _follow + " here follow it" + (_own > 0 ? " · " + _own + " with own settings" : "")
                : "aisle " + Bare(site.AisleMm)
                  + (site.SkewDeg > 0.5 ? " · " + Math.Round(site.SkewDeg) + "° off square" : "")
                  + (_rec.IslandMm > 0
                      ? " · where " + (string.IsNullOrEmpty(_rec.PathName) ? "a path" : _rec.PathName)
                        + " (A Path Inside the strip, " + Bare(_rec.IslandMm) + " across) meets it"
                      : "");
            // The result must be recomputed before the groups are built, because BuildWidth,
            // BuildBars and the others read counts and areas from _res.
            _res = CrossingEngine.Lay(site, c);
            // Every box is about to be recreated from the stored values, so no typed text is
            // pending.
            _dirty = false;
            var offBy = Off();
            // The own-settings chip is for crossings only; type mode reports differences in the
            // footer instead.
            OwnChip.Visibility = !_typeMode && offBy.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // All groups are recreated in a fixed order, which loses focus and caret. That is why
            // Live exists for typing.
            Cells.Children.Clear();
            BuildType(offBy.Contains("Type"));
            BuildWidth(offBy.Contains("Width"));
            // An empty EndOf means the crossing lies on the strip. An island end cut shows only
            // the Type and Width groups, with no paint, ramps or paving.
            bool atStrip = CrossingCells.EndOf(c.End).Length == 0;
            if (atStrip && c.Type == CrossingType.Zebra) BuildBars(offBy.Contains("Bars"));
            if (atStrip && c.Type == CrossingType.PaintedLines) BuildLines(offBy.Contains("Lines"));
            // Paint is offered for every type CrossingTypes.Painted accepts, after the Zebra bars
            // or the painted lines.
            if (atStrip && CrossingTypes.Painted(c.Type)) BuildPaint(offBy.Contains("Paint"));
            if (atStrip && c.Type == CrossingType.RaisedTable) BuildRamps(offBy.Contains("Ramps"));
            // Surface and tactile come as a pair for every type CrossingTypes.Paved accepts.
            if (atStrip && CrossingTypes.Paved(c.Type))
            {
                BuildSurface(offBy.Contains("Surface"));
                BuildTactile(offBy.Contains("Tactile"));
            }
            // Drawing comes last, so the plan and section match the groups just built.
            Draw();
        }

        /// <summary>Redraws, without rebuilding the cells (the field being
        /// edited keeps its text; a blur rebuilds).</summary>
        private void Live()
        {
            // Only the result and the canvases change; the cell panel is left alone, so the box
            // being typed in keeps its focus and text.
            _res = CrossingEngine.Lay(_rec.Site, _rec.Cells);
            _dirty = true;
            Draw();
        }

        /// <summary>
        /// A 6 px gap goes below each group.
        /// </summary>
        private UIElement Pad(UIElement e)
            => new Border { Margin = new Thickness(0, 0, 0, 6), Child = e };

        /// <summary>
        /// Returns null for an unlit group and "amber" for a lit one, the tone name handed to
        /// Hn.Group.
        /// </summary>
        private string Tone(bool lit)
        {
            if (!lit) return null;
            return "amber";
        }

        private void BuildType(bool lit)
        {
            var c = _rec.Cells;
            // The list for this place: what this may be, what may not and
            // why (CrossingChoices), kept whole so a type ruled out still
            // bears its words.
            var rows = CrossingChoices.For(_rec, _profile, Len, Bare);
            // Negative when no row matches the cells. The header then falls back to the type's own
            // word.
            int inCells = CrossingChoices.Picked(rows, c);
            var list = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            for (int i = 0; i < rows.Count; i++)
                list.Children.Add(TypeRow(rows[i], i == inCells));
            var body = new StackPanel();
            body.Children.Add(list);
            // The hint changes with the mode and with whether the crossing meets a path in an
            // island.
            body.Children.Add(Hn.Hint(this, _typeMode
                ? "the type is fixed here; each crossing picks its type (Tab while placing, or Edit This Crossing…)"
                : (_rec.IslandMm > 0
                    ? "a path in an island: Raised Table first; a type the island cannot take is greyed with its numbers"
                    : "a type picked takes the project's cells for it; Tab cycles them while placing")));
            Cells.Children.Add(Pad(Hn.Group(this, "Type",
                inCells >= 0 ? rows[inCells].Word : CrossingTypes.Word(c.Type),
                Tone(lit), body, lit)));
        }

        /// <summary>One type's card: a mark and the word, and the words it
        /// bears — what it needs (amber) or why it cannot be (greyed).
        /// A card offered and not picked is taken by a click.</summary>
        private UIElement TypeRow(CrossingChoice r, bool on)
        {
            // A row that is not offered is drawn in the faintest ink and can't be clicked.
            bool off = !r.Offered;
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock
            {
                Text = on ? "●" : "○", FontSize = 10, Width = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hn.Br(this, off ? "HnInk3" : (on ? "HnSelInk" : "HnInk2")),
            });
            head.Children.Add(new TextBlock
            {
                Text = r.Word, FontSize = 11.5,
                FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hn.Br(this, off ? "HnInk3" : (on ? "HnSelInk" : "HnInk")),
            });
            var row = new StackPanel();
            row.Children.Add(head);
            if (!string.IsNullOrEmpty(r.Why))
                row.Children.Add(new TextBlock
                {
                    Text = r.Why, FontSize = 10.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(16, 0, 0, 2),
                    Foreground = Hn.Br(this, r.Amber ? "HnAmber" : "HnInk3"),
                });
            var b = new Border
            {
                Background = Hn.Br(this, on ? "HnSel" : "HnSunken"),
                BorderBrush = Hn.Br(this, on ? "HnSelEdge" : "HnRowLine"),
                BorderThickness = on ? new Thickness(1) : new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 3, 4, 3), Child = row,
            };
            // A ruled-out card is dimmed to 0.75 and its reason repeats as a tooltip.
            if (off) { b.Opacity = 0.75; b.ToolTip = r.Why; }
            // Only an offered, unpicked row on a crossing is clickable; in type mode the type is
            // fixed.
            if (!off && !on && !_typeMode)
            {
                b.Cursor = Cursors.Hand;
                // A row carrying an end cut keeps the current cells, so its tooltip doesn't
                // mention the project's cells.
                b.ToolTip = "take " + r.Word + (r.End.Length > 0 ? "" : ": the project's cells for it");
                b.MouseLeftButtonUp += (s, e) => Take(r);
            }
            return b;
        }

        /// <summary>Takes a list row: the island's end cut keeps the cells
        /// and sets the end; a type takes that type's cells, End cleared.</summary>
        private void Take(CrossingChoice r)
        {
            // This repeats the guard in TypeRow, so Take never changes a type record.
            if (_typeMode) return;
            // An end-cut row sets only End; widths, paint and the rest stay as edited. The
            // baseline is re-read for the same type.
            if (r.End.Length > 0)
            {
                _rec.Cells.End = r.End;
                _base = BaseOf(_rec.Cells.Type);
            }
            else
            {
                // BaseOf is called twice rather than sharing one result. If _rec.Cells and _base
                // were the same object, every edit would show in both and Off would report
                // nothing.
                _rec.Cells = BaseOf(r.Type);
                _base = BaseOf(r.Type);
                // End is cleared after BaseOf, whatever end the list's cells carry, so picking a
                // type always puts the crossing back on the strip.
                _rec.Cells.End = "";
            }
            // The available groups depend on the type and end, so the whole panel is rebuilt.
            Build();
        }

        private void BuildWidth(bool lit)
        {
            var c = _rec.Cells;
            var tbl = Hn.Table(this, 110);
            // Accepts 600–10000 mm. With unit "m", typing 2.4 sets 2400, and typing 0.5 (500 mm)
            // is ignored.
            Hn.RowCell(this, tbl, "Width", LenBox(c.WidthMm, v => c.WidthMm = v,
                600, 10000, lit));
            // The run comes from the engine, and it is labelled "along the path" when the skew
            // exceeds 0.5°.
            Hn.RowCell(this, tbl, "Across", Read(Len(_res.RunMm)
                + (_rec.Site.SkewDeg > 0.5 ? " along the path" : "")));
            var body = new StackPanel();
            body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
            // The hint shows the baseline width the group is measured against.
            body.Children.Add(Hn.Hint(this, "square to the path; "
                + (_typeMode ? "profile " : "its type ") + Bare(_base.WidthMm)));
            Cells.Children.Add(Pad(Hn.Group(this, "Width", Bare(c.WidthMm), Tone(lit), body, lit)));
        }

        private void BuildBars(bool lit)
        {
            var c = _rec.Cells;
            var tbl = Hn.Table(this, 110);
            // Bar and gap each accept 100–2000 mm.
            Hn.RowCell(this, tbl, "Bar", LenBox(c.BarMm, v => c.BarMm = v, 100, 2000, lit));
            Hn.RowCell(this, tbl, "Gap", LenBox(c.BarGapMm, v => c.BarGapMm = v, 100, 2000, lit));
            // The bar count is the engine's, for the current width and aisle.
            Hn.RowCell(this, tbl, "Bars", Read(_res.Bars + " across the aisle, centred"));
            var body = new StackPanel();
            body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
            body.Children.Add(Hn.Hint(this, "the bars run along the traffic, as long as the crossing is wide"));
            Cells.Children.Add(Pad(Hn.Group(this, "Bars", _res.Bars + " × " + Bare(c.BarMm),
                Tone(lit), body, lit)));
        }

        private void BuildLines(bool lit)
        {
            var c = _rec.Cells;
            var tbl = Hn.Table(this, 110);
            Hn.RowCell(this, tbl, "Line", LenBox(c.LineMm, v => c.LineMm = v, 50, 500, lit));
            Hn.RowCell(this, tbl, "Dash", LenBox(c.DashMm, v => c.DashMm = v, 100, 5000, lit));
            Hn.RowCell(this, tbl, "Gap", LenBox(c.DashGapMm, v => c.DashGapMm = v, 50, 5000, lit));
            var body = new StackPanel();
            body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
            body.Children.Add(Hn.Hint(this, "two dashed lines along the crossing's sides, inside its width"));
            // The header halves the engine's total with integer division, so 12 dashes read "2 × 6
            // dashes".
            Cells.Children.Add(Pad(Hn.Group(this, "Lines", "2 × " + (_res.Dashes / 2) + " dashes",
                Tone(lit), body, lit)));
        }

        private void BuildPaint(bool lit)
        {
            var c = _rec.Cells;
            var body = new StackPanel();
            // The current paint is selected by its index in CrossingCells.Paints; a paint not in
            // that list gives -1.
            body.Children.Add(Hn.Seg(this, CrossingCells.Paints,
                Array.IndexOf(CrossingCells.Paints, c.Paint), i =>
                {
                    c.Paint = CrossingCells.Paints[i];
                    // Paint is chosen rather than typed, so the whole panel is rebuilt at once
                    // instead of going through Live.
                    Build();
                }));
            body.Children.Add(Hn.Hint(this, "a solid fill in the paint's colour on L-ACC-CROSSING-PAINT; counted in the Car Park schedule"));
            Cells.Children.Add(Pad(Hn.Group(this, "Paint", c.Paint, Tone(lit), body, lit)));
        }

        private void BuildRamps(bool lit)
        {
            var c = _rec.Cells;
            var tbl = Hn.Table(this, 110);
            // The minimum of 0.001 mm means a typed 0 is ignored. The "no ramp" slope appears only
            // for a stored zero.
            Hn.RowCell(this, tbl, "Each Side", LenBox(c.RampMm, v => c.RampMm = v, 0.001, 10000, lit));
            // Height accepts 20–300 mm.
            Hn.RowCell(this, tbl, "Height", LenBox(c.HeightMm, v => c.HeightMm = v, 20, 300, lit));
            // For example, a 1200 mm ramp at 100 mm high reads "1 : 12". The Max(1, …) keeps a
            // stored height under 1 mm from dividing by zero.
            Hn.RowCell(this, tbl, "Slope", Read(c.RampMm > 0
                ? "1 : " + (c.RampMm / Math.Max(1, c.HeightMm)).ToString("0.#", Inv) : "no ramp"));
            var body = new StackPanel();
            body.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = tbl });
            body.Children.Add(Hn.Hint(this, "the ramps run along the traffic, up to the table; the path stays level across it"));
            Cells.Children.Add(Pad(Hn.Group(this, "Ramps", Bare(c.RampMm) + " · " + Bare(c.HeightMm) + " high",
                Tone(lit), body, lit)));
        }

        private void BuildSurface(bool lit)
        {
            var c = _rec.Cells;
            var body = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            // Choosing opens the project picker for the surface (Pick(false)).
            body.Children.Add(PickCell(c.SurfaceKey, c.SurfaceName, "Choose a project paving",
                () => Pick(false)));
            // With no surface key, the hint says only the outline is drawn; the engine's surface
            // area is appended either way.
            body.Children.Add(Hn.Hint(this, "from Project Items; counted under its own item"
                + (string.IsNullOrEmpty(c.SurfaceKey) ? " — none: the outline only" : "")
                + " · " + M2(_res.SurfaceM2)));
            Cells.Children.Add(Pad(Hn.Group(this, "Surface",
                string.IsNullOrEmpty(c.SurfaceKey) ? "none" : c.SurfaceName,
                Tone(lit), body, lit)));
        }

        private void BuildTactile(bool lit)
        {
            var c = _rec.Cells;
            var body = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            // Index 0 is "Both Ends". Switching rebuilds so the picker and the depth row appear or
            // vanish.
            body.Children.Add(Hn.Seg(this, new[] { "Both Ends", "None" }, c.Tactile ? 0 : 1, i =>
            {
                c.Tactile = i == 0;
                Build();
            }));
            // The tactile picker and depth (100–3000 mm) are shown only while tactile is on.
            if (c.Tactile)
            {
                body.Children.Add(new Border
                {
                    Margin = new Thickness(0, 6, 0, 0),
                    Child = PickCell(c.TactileKey, c.TactileName, "Choose a project tactile paving",
                        () => Pick(true)),
                });
                var tbl = Hn.Table(this, 110);
                Hn.RowCell(this, tbl, "Depth", LenBox(c.TactileMm, v => c.TactileMm = v,
                    100, 3000, lit));
                body.Children.Add(new Border { Margin = new Thickness(0, 6, 0, 0), Child = tbl });
            }
            // The engine's tactile area is shown only when tactile is on.
            body.Children.Add(Hn.Hint(this, c.Tactile
                ? "at each end, outside the aisle, the crossing's width · " + M2(_res.TactileM2)
                : "no tactile at its ends"));
            Cells.Children.Add(Pad(Hn.Group(this, "Tactile",
                c.Tactile ? "Both Ends" : "None", Tone(lit), body, lit)));
        }

        // ----- The cell editors' parts ---------------------------------

        private UIElement Read(string text)
            => new TextBlock { Text = text, FontSize = 11.5,
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center };

        /// <summary>A number typed with a point or a comma; false when empty
        /// or not one.</summary>
        private static bool TryNum(string s, out double v)
            => double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                Inv, out v);

        /// <summary>A length cell: in the project's units, set only inside
        /// [min,max] (mm); a change redraws the plan, a blur or Return
        /// rebuilds the cells.</summary>
        private UIElement LenBox(double mm, Action<double> set, double min, double max, bool lit)
        {
            // The box starts with the stored mm shown in the unit through Num.
            var box = Hn.Box(this, Num(mm), null);
            box.Width = 70;
            Hn.NumericOnly(box);
            Hn.Number(box);
            // A lit group's boxes take the amber border and text as well.
            if (lit) { box.BorderBrush = Hn.Br(this, "HnAmber"); box.Foreground = Hn.Br(this, "HnAmber"); }
            box.TextChanged += (s, e) =>
            {
                double v;
                // Negative or unparsable text is ignored.
                if (TryNum(box.Text, out v) && v >= 0)
                {
                    // The value is converted to mm before the check, so min and max are always in
                    // mm whatever the unit.
                    v *= _mmPerU;
                    // Out-of-range text leaves the cell at its last good value. On blur, the text
                    // snaps back to that value only when some valid change set _dirty; otherwise
                    // the typed text stays.
                    if (v >= min && v <= max) { set(v); Live(); }
                }
            };
            box.LostKeyboardFocus += (s, e) => { if (_dirty) Build(); };
            box.KeyDown += (s, e) =>
            {
                // Return rebuilds at once and marks the key handled.
                if (e.Key == Key.Return) { Build(); e.Handled = true; }
            };
            // The box is returned with the unit name beside it.
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { box, new TextBlock { Text = _unit, FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0) } },
            };
        }

        /// <summary>A pick row: the cell's item's name (empty → said), with
        /// ‹Change…›.</summary>
        private UIElement PickCell(string key, string name, string empty, Action change)
        {
            var pick = new DockPanel { LastChildFill = true };
            // The button is docked right, and the name fills the rest, trimmed with an ellipsis.
            var btn = Hn.BtnSmall(this, "Change…", change);
            btn.ToolTip = "pick from the project's items (Project Items): the item and its variant, as their pictures";
            DockPanel.SetDock(btn, Dock.Right);
            pick.Children.Add(btn);
            // With an empty key, the placeholder shows in faint ink and the name gets no tooltip.
            bool has = !string.IsNullOrEmpty(key);
            pick.Children.Add(new TextBlock
            {
                Text = has ? name : empty, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Hn.Br(this, has ? "HnInk" : "HnInk3"),
                ToolTip = has ? name : null,
            });
            return pick;
        }

        /// <summary>Picks the project's paving for the surface or the tactile
        /// from Project Items; the cell takes the item's key and name.</summary>
        void Pick(bool tactile)
        {
            // Without the plugin's view, the picker can't open, and the footer says so.
            var ctx = PluginEntry.View;
            if (ctx == null)
            {
                FootLine.Text = "the project's items cannot be read here (the suite's engine is not running).";
                return;
            }
            var c = _rec.Cells;
            string current = tactile ? c.TactileName : c.SurfaceName;
            // The prompt names the current pick, if any, and describes the table and ramps for a
            // Raised Table and the band otherwise.
            var pick = ctx.PickFromProject("hard",
                tactile ? "Crossing Tactile" : "Crossing Surface",
                tactile
                    ? "The tactile at each end of the crossing — a project hardscape variant, counted under its own item."
                    : "The crossing's paving (" + (c.Type == CrossingType.RaisedTable
                        ? "the table and its ramps" : "its band") + ") — a project hardscape variant, counted under its own item.",
                string.IsNullOrEmpty(current) ? "" : "Now: " + current,
                tactile ? "Use This Tactile" : "Use This Paving", this, null);
            // A null result leaves the cells as they were.
            if (pick == null) return;
            var item = CarParkDress.Paving(pick.Item1, pick.Item2);
            // The variant, when present, is appended after a space, forming the name shown in the
            // pick row.
            string name = item.Name + (string.IsNullOrEmpty(item.Variant) ? "" : " " + item.Variant);
            if (tactile) { c.TactileKey = item.Key; c.TactileName = name; }
            else { c.SurfaceKey = item.Key; c.SurfaceName = name; }
            // A rebuild refreshes the name shown, the amber state and the surface area.
            Build();
        }

        private static Brush Fz(string hex)
        {
            // The hex string is parsed by WPF's BrushConverter. Freezing makes each static brush
            // unmodifiable, so one instance can be shared by every window and thread.
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        // ----- The plan and the section -------------------------------

        // The plan's and the section's colours.
        private static readonly Brush Road = Fz("#353B44");
        private static readonly Brush Side = Fz("#4A4F57");
        private static readonly Brush EdgeB = Fz("#D8DDE3");
        private static readonly Brush PaintW = Fz("#F0F0F0");
        private static readonly Brush PaintY = Fz("#E2C341");
        private static readonly Brush TableB = Fz("#8A6A55");
        private static readonly Brush RampB = Fz("#6B5240");
        private static readonly Brush PaveB = Fz("#A08C6C");
        private static readonly Brush TactB = Fz("#D9B23A");
        private static readonly Brush FrameB = Fz("#7E8791");
        private static readonly Brush GreyT = Fz("#CFD6DE");
        private static readonly Brush AmberB = Fz("#D3A03F");
        private static readonly Brush Earth = Fz("#4A4237");

        private void Draw()
        {
            // Draw can be reached from a resize before Build has run.
            if (_res == null) return;
            // Each canvas is drawn in its own try, so a fault in one is noted and the other, the
            // report and the footer still update.
            try { DrawPlan(); } catch (Exception ex) { Fault.Note("CrossingWindow — the plan", ex); }
            try { DrawSection(); } catch (Exception ex) { Fault.Note("CrossingWindow — the section", ex); }
            Report();
            Foot();
        }

        /// <summary>Local (along·across, across +up) → canvas, fitted: the
        /// whole crossing across the canvas.</summary>
        private void DrawPlan()
        {
            var cv = PlanCanvas;
            cv.Children.Clear();
            double w = cv.ActualWidth, h = cv.ActualHeight;
            // Below 20 px a canvas has no room to draw; the next resize redraws.
            if (w < 20 || h < 20) return;
            var r = _res;
            var c = _rec.Cells;
            double aisle = _rec.Site.AisleMm;
            double halfA = 0;
            // halfA is the largest |X| of any point of any piece, the crossing's half reach along
            // the aisle.
            foreach (var p in r.Pieces)
                foreach (var q in p.Local)
                    halfA = Math.Max(halfA, Math.Abs(q.X));
            // Leaves 1000 mm each side, with at least 6000 mm overall. Pieces reaching ±3200 give
            // 8400.
            double spanA = Math.Max(halfA * 2 + 2000, 6000);
            // Each side of the aisle gets at least 1500 mm, or tactile depth + 600 if larger. A
            // 6000 aisle with 1200 tactile gives 6000 + 2 × 1800 = 9600.
            double spanB = aisle + 2 * Math.Max(1500, c.TactileMm + 600);
            // One scale fits both spans, with 15 px margins on every side.
            double scale = Math.Min((w - 30) / spanA, (h - 30) / spanB);
            double cx = w / 2;
            // y0 is the near edge; the aisle spans up from it by aisle × scale and sits centred
            // vertically.
            double y0 = h / 2 + aisle * scale / 2;       // the kerb edge → from it up
            // Local Y grows upward, so it is subtracted from y0; local X is measured from the
            // canvas centre.
            Func<LayPt, Point> M = q => new Point(cx + q.X * scale, y0 - q.Y * scale);

            // The traffic, the aisle between its edges
            Rect(cv, 0, 0, w, Math.Max(0, y0 - aisle * scale), Side);
            Rect(cv, 0, y0 - aisle * scale, w, aisle * scale, Road);
            Rect(cv, 0, y0, w, Math.Max(0, h - y0), Side);
            Line(cv, 0, y0, w, y0, EdgeB, 2);
            Line(cv, 0, y0 - aisle * scale, w, y0 - aisle * scale, EdgeB, 2);
            Text(cv, 8, y0 - aisle * scale / 2 - 8, "aisle " + Bare(aisle), GreyT, 11, -1);

            // The pieces
            foreach (var piece in r.Pieces)
            {
                Brush fill = null;
                Brush stroke = null;
                double st = 1;
                switch (piece.Role)
                {
                    case "band": stroke = FrameB; break;
                    case "dash":
                    case "bar":
                        // Bars and dashes take the yellow brush only when Paint is "Yellow"; any
                        // other paint draws in white.
                        fill = c.Paint == "Yellow" ? PaintY : PaintW; break;
                    case "table": fill = TableB; stroke = EdgeB; break;
                    case "ramp": fill = RampB; stroke = EdgeB; break;
                    case "surface":
                        // A surface piece is drawn only for Flush Paved. Other types skip it and
                        // show their table, ramps or paint instead.
                        if (c.Type != CrossingType.FlushPaved) continue;
                        fill = PaveB; stroke = EdgeB; break;
                    case "tactile": fill = TactB; break;
                }
                var pl = new Polygon { Fill = fill, Stroke = stroke, StrokeThickness = st };
                // The band is the dashed outline of the crossing.
                if (piece.Role == "band") pl.StrokeDashArray = new DoubleCollection { 4, 3 };
                foreach (var q in piece.Local) pl.Points.Add(M(q));
                cv.Children.Add(pl);
            }

            // The width over the opening, the ramp, the bars
            var off = Off();
            // The dimension spans the engine's opening, not the typed width.
            double half = r.OpeningMm / 2;
            // The path's direction X/Y, times the aisle's height in pixels, gives the sideways
            // offset at the far edge. For example, PathLocal (1,4) with aisle 6000 and scale 0.05
            // gives 75 px.
            double shift = _rec.Site.PathLocal.X / _rec.Site.PathLocal.Y * aisle * scale;
            // The width dimension sits 14 px above the far edge and turns amber when Width is off.
            DimH(cv, cx + shift - half * scale, cx + shift + half * scale,
                y0 - aisle * scale - 14, Bare(c.WidthMm), off.Contains("Width") ? AmberB : GreyT, true);
            // The ramp dimension is drawn below the near edge, from the opening's edge outward.
            if (c.Type == CrossingType.RaisedTable && c.RampMm > 0)
                DimH(cv, cx + half * scale, cx + (half + c.RampMm) * scale,
                    y0 + 16, "ramp " + Bare(c.RampMm), off.Contains("Ramps") ? AmberB : GreyT, false);
            // The bar label sits right of the opening, halfway up the aisle.
            if (c.Type == CrossingType.Zebra && r.Bars > 0)
                Text(cv, cx + half * scale + 10, y0 - aisle * scale / 2 - 8,
                    r.Bars + " bars × " + Bare(c.BarMm), off.Contains("Bars") ? AmberB : GreyT, 11.5, -1, true);
        }

        private void DrawSection()
        {
            var cv = SectionCanvas;
            cv.Children.Clear();
            double w = cv.ActualWidth, h = cv.ActualHeight;
            if (w < 20 || h < 20) return;
            var c = _rec.Cells;
            // The ground line sits at two thirds of the height.
            double floor = h * 0.66;
            Text(cv, 8, 6, "section along the traffic", FrameB, 10.5, -1);
            // An island's end cut: the aisle level, the cut in words
            if (CrossingCells.EndOf(c.End).Length > 0)
            {
                // An end cut is shown flat, with words instead of a profile, and nothing else is
                // drawn.
                Rect(cv, 4, floor, w - 8, h - floor - 4, Earth);
                Line(cv, 4, floor, w - 4, floor, GreyT, 2);
                Text(cv, w / 2, floor - 22, (c.End == "kerbcut"
                        ? "a kerb cut at the island's end, two ramps beside the path"
                        : "the island cut at aisle level, the kerb returned along it")
                    + " · across the aisle " + Bare(c.WidthMm), GreyT, 11.5, 0, true);
                return;
            }
            if (c.Type == CrossingType.RaisedTable)
            {
                // The profile is to scale along its length only: table, both ramps and 1500 mm of
                // aisle each side.
                double tw = c.WidthMm, rp = c.RampMm;
                double sp = tw + 2 * rp + 3000;
                // Pixels per mm, leaving 20 px at each end.
                double mm = (w - 40) / sp;
                double x0 = 20 + 1500 * mm;
                // The rise is not to scale: 40 px per 100 mm, at most 30% of the canvas, at least
                // 10 px. For example, 100 mm at h = 200 gives min(60, 40) = 40 px.
                double top = floor - Math.Max(10, Math.Min(h * 0.3, 40 * c.HeightMm / 100));
                // The ground polygon follows the ramp and table outline, then closes along the
                // canvas bottom.
                var grass = new Polygon { Fill = Earth };
                double xA = x0, xB = x0 + rp * mm, xC = xB + tw * mm, xD = xC + rp * mm;
                foreach (var p in new[]
                {
                    new Point(4, floor), new Point(xA, floor), new Point(xB, top),
                    new Point(xC, top), new Point(xD, floor), new Point(w - 4, floor),
                    new Point(w - 4, h - 4), new Point(4, h - 4),
                })
                    grass.Points.Add(p);
                cv.Children.Add(grass);
                Line(cv, 4, floor, xA, floor, GreyT, 2);                  // aisle → front ramp
                Line(cv, xA, floor, xB, top, AmberB, 3);                  // front ramp
                Line(cv, xB, top, xC, top, PaveB, 3);                     // the table
                Line(cv, xC, top, xD, floor, AmberB, 3);                  // rear ramp
                Line(cv, xD, floor, w - 4, floor, GreyT, 2);              // → the aisle
                Text(cv, (xB + xC) / 2, top - 20, "table " + Bare(tw) + ", +" + Bare(c.HeightMm), GreyT, 11.5, 0, true);
                Text(cv, (xA + xB) / 2, floor + 6, "ramp " + Bare(rp), AmberB, 11, 0);
                Text(cv, (xC + xD) / 2, floor + 6, "ramp " + Bare(rp), AmberB, 11, 0);
                Text(cv, 10, floor - 18, "aisle", GreyT, 11, -1);
            }
            else
            {
                // The crossing is drawn across the middle 40% of the width, whatever its size.
                double xL = w * 0.30, xR = w * 0.70;
                Rect(cv, 4, floor, w - 8, h - floor - 4, Earth);
                Line(cv, 4, floor, w - 4, floor, GreyT, 2);
                if (c.Type == CrossingType.FlushPaved)
                {
                    // The paving is a 6 px band centred on the ground line.
                    Rect(cv, xL, floor - 3, xR - xL, 6, PaveB);
                    Text(cv, (xL + xR) / 2, floor - 22, "paved flush, " + Bare(c.WidthMm), GreyT, 11.5, 0, true);
                }
                else
                {
                    Brush pb = c.Paint == "Yellow" ? PaintY : PaintW;
                    // A Zebra shows one 3 px bar across; painted lines show two 6 px marks at the
                    // ends.
                    if (c.Type == CrossingType.Zebra)
                        Rect(cv, xL, floor - 3, xR - xL, 3, pb);
                    else
                    {
                        Rect(cv, xL, floor - 3, 6, 3, pb);
                        Rect(cv, xR - 6, floor - 3, 6, 3, pb);
                    }
                    Text(cv, (xL + xR) / 2, floor - 22, (c.Type == CrossingType.Zebra
                        ? "a bar " : "two lines, ") + Bare(c.WidthMm) + ", paint on the aisle", GreyT, 11.5, 0, true);
                }
            }
        }

        private static void Rect(Canvas cv, double x, double y, double w, double h, Brush fill)
        {
            // Negative sizes are clamped to zero, because WPF rejects a negative Width or Height.
            var r = new System.Windows.Shapes.Rectangle
            {
                Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = fill,
            };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            cv.Children.Add(r);
        }

        private static void Line(Canvas cv, double x1, double y1, double x2, double y2, Brush b, double t)
        {
            cv.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = t,
            });
        }

        private static void Text(Canvas cv, double x, double y, string s, Brush b, double size,
            int align, bool bold = false)
        {
            var t = new TextBlock
            {
                Text = s, Foreground = b, FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            };
            // Measuring with no limit gives DesiredSize before layout, which alignment needs.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // align 0 centres on x, a positive value puts the right edge at x, and a negative one
            // the left edge.
            double tx = align == 0 ? x - t.DesiredSize.Width / 2
                      : align > 0 ? x - t.DesiredSize.Width : x;
            Canvas.SetLeft(t, tx); Canvas.SetTop(t, y);
            cv.Children.Add(t);
        }

        private static void DimH(Canvas cv, double x0, double x1, double y, string text,
            Brush b, bool above = true)
        {
            // A horizontal line with 10 px end ticks.
            Line(cv, x0, y, x1, y, b, 1);
            Line(cv, x0, y - 5, x0, y + 5, b, 1);
            Line(cv, x1, y - 5, x1, y + 5, b, 1);
            // The label goes 18 px above the line, or 3 px below it.
            Text(cv, (x0 + x1) / 2, above ? y - 18 : y + 3, text, b, 12, 0, true);
        }

        // ----- The report line, the footer --------------------------

        private void Report()
        {
            string line = CrossingEngine.Line(_res, Bare);
            ReportLine.Inlines.Clear();
            // The report is split at the first ". ". For example, "Fits. 2 bars" gives a bold
            // "Fits." and a plain " 2 bars". A separator at index 0 is not split.
            int sep = line.IndexOf(". ", StringComparison.Ordinal);
            // The lead sentence takes the ok ink when the result fits and the delta ink otherwise.
            Brush good = _res.Fits ? Hn.Br(this, "HnOk") : Hn.Br(this, "HnDelta");
            if (sep > 0)
            {
                ReportLine.Inlines.Add(new System.Windows.Documents.Run(line.Substring(0, sep + 1))
                {
                    FontWeight = FontWeights.SemiBold, Foreground = good,
                });
                ReportLine.Inlines.Add(new System.Windows.Documents.Run(line.Substring(sep + 1))
                {
                    Foreground = Hn.Br(this, "HnInk"),
                });
            }
            else
                ReportLine.Inlines.Add(new System.Windows.Documents.Run(line) { Foreground = good });
        }

        private void Foot()
        {
            // The baseline's differences, as words, drive both the footer dot and the facts.
            var changed = _rec.Cells.Changes(_base, Bare);
            bool own = changed.Count > 0;
            // Verdicts "none" and "skew" block laying; any other verdict allows it.
            bool can = _res.Verdict != "none" && _res.Verdict != "skew";
            // The dot is delta when laying is blocked, amber with own settings, and ok otherwise.
            FootDot.Fill = Hn.Br(this, !can ? "HnDelta" : (own ? "HnAmber" : "HnOk"));
            string what = _typeMode
                ? "Apply changes this type for the project and lays again the " + _follow + " here that follow it (one Ctrl+Z)"
                : _again ? "Lay the Crossing replaces " + _rec.Name + " (one Ctrl+Z)"
                : "nothing is drawn until Lay the Crossing";
            // Type mode measures against the profile; a crossing measures against its type.
            string facts = _typeMode
                ? (own ? "off the profile: " + string.Join(" · ", changed)
                    : "the profile's numbers")
                : own ? "own settings: " + string.Join(" · ", changed) : "as its type";
            FootLine.Text = facts + " · " + what;
            FootLine.ToolTip = FootLine.Text;
            // The enabled state set here is what Lay_Click checks after its Build.
            LayBtn.IsEnabled = can;
            // A disabled button's tooltip repeats the engine's report, which says why it is
            // blocked.
            LayBtn.ToolTip = can
                ? (_typeMode ? "The project's " + CrossingTypes.Word(_rec.Cells.Type)
                    + " changes; its crossings here that follow it are laid again in one act"
                    : "Draws the crossing, its paint or paving and tactile, in one act — one Ctrl+Z takes it back")
                : CrossingEngine.Line(_res, Bare);
            // Without this, WPF shows no tooltip on a disabled button.
            ToolTipService.SetShowOnDisabled(LayBtn, true);
        }

        // ----- The buttons ---------------------------------------------

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Resets every cell to the type's own, keeping the type. Two BaseOf calls keep the
            // cells and the baseline separate objects.
            _rec.Cells = BaseOf(_rec.Cells.Type);
            _base = BaseOf(_rec.Cells.Type);
            Build();
        }

        private void Type_Click(object sender, RoutedEventArgs e)
        {
            // With no EditType callback, the footer explains why nothing opened.
            if (EditType == null) { FootLine.Text = "the type cannot be opened from here (no drawing)."; return; }
            EditType(_rec.Cells.Type);
        }

        /// <summary>
        /// Closes without laying; the working copy is dropped.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Lay_Click(object sender, RoutedEventArgs e)
        {
            // The rebuild commits typed text, recomputes _res and, through Foot, re-enables or
            // disables the button before the check below.
            Build();                                 // the box vs the canvas
            if (!LayBtn.IsEnabled) return;
            try
            {
                if (_typeMode)
                {
                    if (ApplyType == null) { FootLine.Text = "nothing can be applied from here (no drawing)."; return; }
                    // ApplyType receives its own copy of the cells.
                    ApplyType(_rec.Cells.Copy());
                }
                else
                {
                    if (LayIt == null) { FootLine.Text = "nothing can be laid from here (no drawing)."; return; }
                    // The window stays open here; the caller closes it through Laid.
                    LayIt(Copy(_rec));
                }
            }
            catch (Exception ex)
            {
                // A failure is noted and shown in the footer, and the window stays open with its
                // edits.
                Fault.Note("CrossingWindow — " + LayBtn.Content, ex);
                FootLine.Text = "not done: " + ex.Message;
            }
        }
    }
}
