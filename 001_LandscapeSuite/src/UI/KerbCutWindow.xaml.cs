/*
 * Lets the user edit a kerb cut, a working copy of a KerbCutRecord, and shows the engine's
 * solution for it as a plan and a section, then hands the record out to be laid. The constructor
 * copies the record, derives the profile's own cells and calls Build. Build asks KerbCutEngine.Lay
 * for a result, rebuilds every cell group from scratch and then calls Draw. Typing in a field
 * calls Live instead, which recomputes and redraws but leaves the controls alone and marks the
 * window dirty, so the next Return or loss of focus runs Build. Draw paints both canvases, writes
 * the report and sets the footer, which decides whether Lay is enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.UI
{
    /// <summary>A Minor Access kerb cut: the kind, the ramp, the flares, the lip at the road, the kerbs,
    /// the surface and the tactile band. The solver's advice is one click away; the things that are not
    /// advice — the kind, and what is laid and counted — are the user's. Laid in one act. The engine
    /// (Access/KerbCut) works the cut out; this window only draws it.</summary>
    public partial class KerbCutWindow : Window
    {
        /// <summary>
        /// Used both for parsing and for formatting, so numbers always read and print with a '.'
        /// decimal point whatever the machine's locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The window's own copy: edits land here and reach the caller only as a further copy
        /// passed to LayIt.
        /// </summary>
        readonly KerbCutRecord _rec;
        /// <summary>
        /// The profile's cells, the reference that OffProfile, Changes, the hints and Back_Click
        /// all compare against or restore.
        /// </summary>
        readonly KerbCutCells _prof;
        readonly CarParkProfile _profile;
        readonly string _unit;
        /// <summary>
        /// Millimetres per drawing unit, always positive once the constructor has run, because
        /// LenBox multiplies by it and Num divides by it.
        /// </summary>
        readonly double _mmPerU;
        readonly bool _again;
        /// <summary>
        /// The reason shown under the kind buttons; it is replaced when a kind is clicked, on Back
        /// and on Make It Lowered.
        /// </summary>
        string _why;
        /// <summary>
        /// The latest engine result. It is null only until the first Build, which Draw checks for.
        /// </summary>
        KerbCutResult _res;
        /// <summary>
        /// Set by Live and cleared by Build; it tells a field that loses focus whether a rebuild is
        /// owed.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// Receives a fresh copy of the record on Lay. When it is null, Lay_Click only reports that
        /// nothing can be laid.
        /// </summary>
        public Action<KerbCutRecord> LayIt;

        // Colours the canvases draw in.
        static readonly Brush Foot = Fz("#4A4F57"), Road = Fz("#2B3038"), KerbB = Fz("#D8DDE3"),
            RampB = Fz("#8A6A55"), FlareB = Fz("#7A5D4A"), TactB = Fz("#D9B23A"),
            White = Brushes.White, AmberB = Fz("#D3A03F"), Grey = Fz("#9AA3AD"), GreyT = Fz("#CFD6DE"),
            GreenB = Fz("#6FAE72"), GreenT = Fz("#9BE7B5"), RedB = Fz("#CB6A5E"), Earth = Fz("#4A4237");
        // The two kerbs, told apart at a glance on the plan: flared kerb (tall, sloping, along the flares)
        // and transition kerb (the small flush lip across the foot of the ramp).
        static readonly Brush FlaredK = Fz("#E08A3C"), TransK = Fz("#E8D24A"), MarkT = Fz("#E2B34D");

        /// <param name="again">we are laying it again: Lay replaces the cut of this name.</param>
        public KerbCutWindow(KerbCutRecord rec, CarParkProfile profile, string why, string unit, double mmPerU, bool again)
        {
            InitializeComponent();
            // Any exception while reaching the host's main window is swallowed, and the window
            // simply opens without an owner.
            try { SetOwner(); } catch { }
            Hn.FitScreen(this);
            // Copied so that edits in this window never alter the record the caller passed in.
            _rec = Copy(rec ?? new KerbCutRecord());
            _profile = profile ?? new CarParkProfile();
            _prof = KerbCutCells.FromProfile(_profile);
            _why = why ?? "";
            // An empty unit falls back to "mm" and a non-positive scale to 1, so unit conversions
            // never divide by zero or flip sign.
            _unit = string.IsNullOrEmpty(unit) ? "mm" : unit;
            _mmPerU = mmPerU > 0 ? mmPerU : 1.0;
            _again = again;
            UnitText.Text = _unit;
            ProfileText.Text = "Code Profile · " + (_profile.Name ?? "Default");
            // The canvases have no size until layout runs. These handlers redraw once they do,
            // because DrawPlan and DrawSection draw nothing below 20 pixels.
            PlanCanvas.SizeChanged += (s, e) => Draw();
            SectionCanvas.SizeChanged += (s, e) => Draw();
            // Runs last, after every field it reads has been set.
            Build();
        }

        /// <summary>
        /// Kept out of line so the reference to the host application is resolved only when SetOwner
        /// itself is compiled and called. A failure there lands in the constructor's try and does
        /// not stop the window being built.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetOwner() => new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
        /// <summary>
        /// A deep copy made by a JSON round trip. If parsing yields null, a blank record keeps at
        /// least the original Id.
        /// </summary>
        static KerbCutRecord Copy(KerbCutRecord r) { var c = KerbCutRecord.FromJson(r.ToJson()); if (c == null) { c = new KerbCutRecord(); c.Id = r.Id; } return c; }
        /// <summary>
        /// Closes the window on request, ignoring any exception from Close.
        /// </summary>
        public void Laid() { try { Close(); } catch { } }

        // ===== labels =====
        string Len(double mm) { return CarParkPlacer.Len(mm, _mmPerU, _unit, true); }
        string Bare(double mm) { return CarParkPlacer.Len(mm, _mmPerU, _unit, false); }
        /// <summary>
        /// Formats a millimetre value in the drawing unit for an edit box, with 0, 1 or 2 decimals
        /// for mm, cm or anything else. For example, 1250 mm at unit "m" (1000 mm per unit) gives
        /// 1.25 and "0.##", so "1.25". The TrimEnd removes a bare trailing point that the "0."
        /// format for mm may leave.
        /// </summary>
        string Num(double mm) { double v = mm / _mmPerU; int d = _unit == "mm" ? 0 : _unit == "cm" ? 1 : 2; return Math.Round(v, d).ToString("0." + new string('#', Math.Max(d, 0)), Inv).TrimEnd('.'); }
        /// <summary>
        /// At most one decimal and invariant, for kerb heights, lips and slope rates: 150 prints
        /// "150", 12.5 prints "12.5".
        /// </summary>
        static string N(double v) { return v.ToString("0.#", Inv); }

        // ====================== the cells, the solution, the drawings ======================

        void Build()
        {
            var c = _rec.Cells;
            var site = _rec.Site;
            Title = "Kerb Cut · " + _rec.Name + (string.IsNullOrEmpty(_rec.Place) ? "" : " at " + _rec.Place);
            CodeText.Text = _rec.Name;
            // The kerb height is printed as a plain number, while the footway depth goes through
            // the unit-aware formatter.
            SiteText.Text = "kerb " + N(site.KerbMm) + " · footway " + Bare(site.FootwayMm) + " deep";
            SiteText.ToolTip = "The kerb " + KerbCutCells.Mm(site.KerbMm) + " above the road; the footway " + Len(site.FootwayMm) + " deep behind it (as clicked or measured)";

            // Every group and both drawings below read this result, so it has to be recomputed
            // before any of them is built.
            _res = KerbCutEngine.Lay(site, c);
            // Cleared here because the controls about to be built will show exactly the cells just
            // solved.
            _dirty = false;

            // The names of the groups whose cells differ from the profile. Each Build* checks for
            // its own group name so its fields and header can be lit amber, which means these
            // strings must match whatever OffProfile returns.
            var off = c.OffProfile(_prof);
            // All controls are thrown away and rebuilt, including the field that may have
            // triggered this. That is why typing goes through Live, not Build.
            Cells.Children.Clear();
            BuildKind(off.Contains("Kind"));
            BuildRamp(off.Contains("Ramp"));
            BuildFlares(off.Contains("Flares"));
            BuildRoad(off.Contains("At the Road"));
            // Kerbs and Surface are only picked from project items and are never compared with the
            // profile, so they take no lit flag.
            BuildKerbs();
            BuildSurface();
            BuildTactile(off.Contains("Tactile"));
            Draw();
        }

        /// <summary>A width or a slope moved — redrawn at once; the cells are built again when the field is left or Return is pressed.</summary>
        void Live()
        {
            // Recomputes and redraws without touching the controls, so the box being typed in
            // keeps its focus and caret. Group headers and read-only values stay as they were
            // until the next Build.
            _res = KerbCutEngine.Lay(_rec.Site, _rec.Cells);
            _dirty = true;
            Draw();
        }

        UIElement Pad(UIElement e) { return new Border { Margin = new Thickness(0, 0, 0, 6), Child = e }; }

        // ---- Kind ----
        void BuildKind(bool lit)
        {
            // The kind, chosen from a segmented control. A click changes the kind, replaces the
            // reason text and rebuilds everything, because the Ramp and Flares groups lay out
            // differently for each kind.
            var c = _rec.Cells;
            var sp = new StackPanel();
            // The control is preselected by the enum's integer value, but a click maps back
            // through KerbCutKinds.All[i]. So All and Words have to stay in the same order as the
            // enum's values.
            sp.Children.Add(Hn.Seg(this, KerbCutKinds.Words, (int)c.Kind, i => { c.Kind = KerbCutKinds.All[i]; _why = KindWhy(c.Kind); Build(); }));
            sp.Children.Add(Hn.Hint(this, _why));
            Cells.Children.Add(Pad(Hn.Group(this, "Kind", KerbCutKinds.Word(c.Kind), lit ? "amber" : null, sp, lit)));
        }

        /// <summary>
        /// The default branch covers the flared kind and any kind not listed above it.
        /// </summary>
        string KindWhy(KerbCutKind k)
        {
            switch (k)
            {
                case KerbCutKind.OneWay: return "nobody walks across the cut: the slope runs straight down, kerbed both sides";
                case KerbCutKind.ThreeSides: return "corner or open paving: the slope comes from three directions, no kerb edge left around it";
                case KerbCutKind.Lowered: return "a narrow footway: the whole width comes down to the road, sloping each side";
                default: return "people walk along the footway across it, so the sides flare";
            }
        }

        // ---- Ramp ----
        void BuildRamp(bool lit)
        {
            var c = _rec.Cells;
            var g = Hn.Table(this, 110);
            // Ramp width is accepted from 300 to 6000 mm, checked after conversion from the
            // drawing unit.
            Hn.RowCell(this, g, "Width", LenBox(c.RampW, v => c.RampW = v, 300, 6000, lit));
            // The ramp slope is disabled for Lowered, because a lowered cut takes its slope from
            // LoweredSlope in the side group instead.
            Hn.RowCell(this, g, "Slope", SlopeBox(c.RampSlope, v => c.RampSlope = v, lit, c.Kind != KerbCutKind.Lowered));
            // Read-only. For Lowered it shows the footway depth, since the whole footway comes
            // down; otherwise it shows the engine's run length.
            Hn.RowCell(this, g, "Length", Read(c.Kind == KerbCutKind.Lowered ? Len(_rec.Site.FootwayMm) + " (the footway)" : Len(_res.RunMm)));
            var sp = new StackPanel();
            sp.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = g });
            sp.Children.Add(Hn.Hint(this, "profile " + Bare(_prof.RampW) + " · least " + Bare(c.WMin) + " · the length is the kerb × the slope"));
            Cells.Children.Add(Pad(Hn.Group(this, "Ramp", Bare(c.RampW) + " · " + KerbCutCells.Slope(c.RampSlope), lit ? "amber" : null, sp, lit)));
        }

        // ---- Flares ----
        void BuildFlares(bool lit)
        {
            // The side group has three layouts. Lowered edits LoweredSlope with a computed width.
            // OneWay has no table, only a hint. ThreeSides and the flared kind show the engine's
            // flare width, with the slope either borrowed read-only from the ramp or edited as
            // FlareSlope.
            var c = _rec.Cells;
            var g = Hn.Table(this, 110);
            string head, summary;
            var sp = new StackPanel();
            if (c.Kind == KerbCutKind.Lowered)
            {
                head = "Each Side";
                Hn.RowCell(this, g, "Width", Read(Len(_res.FlareMm)));
                Hn.RowCell(this, g, "Slope", SlopeBox(c.LoweredSlope, v => c.LoweredSlope = v, lit, true));
                summary = Bare(_res.FlareMm) + " · " + KerbCutCells.Slope(c.LoweredSlope);
                sp.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = g });
                sp.Children.Add(Hn.Hint(this, "the footway slopes down to the road each side, the kerb × this"));
            }
            else if (c.Kind == KerbCutKind.OneWay)
            {
                head = "Flares";
                summary = "side walls";
                // The 150 mm side wall given here is the same offset DrawPlan uses to place the
                // run dimension for OneWay.
                sp.Children.Add(Hn.Hint(this, "One-Way has no flares: the kerb returns down each side of the ramp (" + Bare(150) + " wide)"));
            }
            else
            {
                head = c.Kind == KerbCutKind.ThreeSides ? "Sides" : "Flares";
                Hn.RowCell(this, g, "Width", Read(Len(_res.FlareMm)));
                if (c.Kind == KerbCutKind.ThreeSides)
                    Hn.RowCell(this, g, "Slope", Read(KerbCutCells.Slope(c.RampSlope) + " (the ramp's)"));
                else
                    Hn.RowCell(this, g, "Slope", SlopeBox(c.FlareSlope, v => c.FlareSlope = v, lit, true));
                summary = Bare(_res.FlareMm) + " · " + KerbCutCells.Slope(c.Kind == KerbCutKind.ThreeSides ? c.RampSlope : c.FlareSlope);
                sp.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = g });
                sp.Children.Add(Hn.Hint(this, c.Kind == KerbCutKind.ThreeSides ? "the sides slope at the ramp's own slope, from three directions" : "each flare as wide as its slope needs"));
            }
            Cells.Children.Add(Pad(Hn.Group(this, head, summary, lit ? "amber" : null, sp, lit)));
        }

        // ---- At the Road (the lip) ----
        void BuildRoad(bool lit)
        {
            var c = _rec.Cells;
            var g = Hn.Table(this, 110);
            // The lip is entered in millimetres directly, not converted by the drawing unit, and
            // shown with a fixed "mm" label.
            var box = Hn.Box(this, N(c.LipMm), null);
            box.Width = 70;
            Hn.NumericOnly(box);
            Tint(box, lit);
            // Only values from 0 to 100 mm are taken. Anything else leaves LipMm unchanged, with
            // no redraw, until the text becomes valid.
            box.TextChanged += (s, e) => { double v; if (TryNum(box.Text, out v) && v >= 0 && v <= 100) { c.LipMm = v; Live(); } };
            Commit(box);
            Hn.RowCell(this, g, "Lip", Unit(box, "mm"));
            var sp = new StackPanel();
            sp.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = g });
            sp.Children.Add(Hn.Hint(this, "at most " + KerbCutCells.Mm(_prof.LipMm) + " (the profile's) · the road side is Street Work: kept, never drawn"));
            Cells.Children.Add(Pad(Hn.Group(this, "At the Road", KerbCutCells.Mm(c.LipMm), lit ? "amber" : null, sp, lit)));
        }

        // ---- Kerbs: the flared kerb (along the flares) and the transition kerb (the lip across the ramp) ----
        void BuildKerbs()
        {
            var res = _res; var c = _rec.Cells;
            var sp = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            // The flared-kerb rows appear only when the engine returned at least one kerb whose
            // role is "flared", so a cut without them offers only the transition kerb.
            var flared = res.Kerbs.Where(k => k.Role == "flared").ToList();
            var g = Hn.Table(this, 96);
            if (flared.Count > 0)
            {
                Hn.RowCell(this, g, "Flared Kerb", PickCell(_rec.FlaredKey, _rec.FlaredName, "no item: Flared Kerb (no item)", () => PickKerb(true)));
                // The end height is the lower of lip and kerb, so a lip set above the kerb reads
                // as the kerb height. For example, kerb 125 and lip 6 print "125 sloping to 6".
                string full = N(_rec.Site.KerbMm), end = N(Math.Min(c.LipMm, _rec.Site.KerbMm));
                // Shows the count times the first flared kerb's length.
                Hn.RowCell(this, g, "", Read(flared.Count + " × " + Len(flared[0].LengthMm) + ", " + full + " sloping to " + end));
            }
            Hn.RowCell(this, g, "Transition Kerb", PickCell(_rec.TransitionKey, _rec.TransitionName, "no item: Transition Kerb (no item)", () => PickKerb(false)));
            // The wording follows the kind: along the lowered length for Lowered, across the foot
            // of the ramp otherwise.
            Hn.RowCell(this, g, "", Read(Len(res.TransitionKerbMm) + (c.Kind == KerbCutKind.Lowered ? " along the lowered length" : " across the foot") + ", flush (lip " + N(c.LipMm) + ")"));
            sp.Children.Add(g);
            sp.Children.Add(Hn.Hint(this, "from Project Items; counted in metres under its own item — none: drawn and counted as no item. The kerb line is split where the cut starts."));
            Cells.Children.Add(Pad(Hn.Group(this, "Kerbs", KerbCutKerbs.Summary(res, Bare), null, sp)));
        }

        /// <summary>Pick one of the project's kerb lines — the variant that is the flared kerb, or the one
        /// that is the transition kerb (Project Items). Tracked by key on the record; falls back to no item.</summary>
        void PickKerb(bool flared)
        {
            var view = PluginEntry.View;
            // Without the suite's view the reason goes into the footer and the record is left as
            // it was.
            if (view == null) { FootLine.Text = "the project's items cannot be read here (the suite's engine is not running)."; return; }
            // A filter for which project items count as kerbs. It stays null if neither test below
            // finds any, and it is passed to the picker as it stands.
            Func<BlockDef, string, bool> hasKerb = null;
            try
            {
                // A text test: "kerb" anywhere in name, tags or description, or "curb" in name or
                // tags, compared in lower case.
                Func<BlockDef, bool> isKerb = d => d != null && ((d.Name + " " + d.Tags + " " + d.Description).ToLowerInvariant().Contains("kerb") || (d.Name + " " + d.Tags).ToLowerInvariant().Contains("curb"));
                // A sort test: a block variant counts when HardKind sorts it as "Kerb", ignoring
                // case.
                Func<BlockDef, string, bool> kerbByKind = (d, vk) => d != null && string.Equals(HardKind.RunSort(d.Id, vk), "Kerb", StringComparison.OrdinalIgnoreCase);
                var jobBlocks = Db.GetJobBlocks();
                // If any job block declares a variant sorted as Kerb, the filter takes those, plus
                // text matches among blocks that NeverRuns. Otherwise, if any block matches by
                // text, the text test alone is used.
                if (jobBlocks.Any(d => d != null && (Db.GetDeclaredVariants(d.Id) ?? new List<string>()).Any(vk => kerbByKind(d, vk))))
                    hasKerb = (d, vk) => kerbByKind(d, vk) || (HardKind.NeverRuns(d.Id) && isKerb(d));
                else if (jobBlocks.Any(isKerb))
                    hasKerb = (d, vk) => isKerb(d);
            }
            catch (Exception ex) { Fault.Note("KerbCutWindow — the project's kerbs", ex); }
            var current = flared ? _rec.FlaredName : _rec.TransitionName;
            var pick = view.PickFromProject("hard", flared ? "Flared Kerb" : "Transition Kerb",
                flared ? "The flared kerb along each flare, sloping from the full kerb height to the lip — counted in metres under its own item."
                       : "The transition kerb across the ramp's foot, flush at the lip — counted in metres under its own item.",
                string.IsNullOrEmpty(current) ? "Now: no item" : "Now: " + current,
                flared ? "Use This Flared Kerb" : "Use This Transition Kerb", this, hasKerb);
            // Cancelling the picker leaves both key and name unchanged.
            if (pick == null) return;
            // The chosen item and variant become a paving entry. Its key is stored for the drawing
            // and the thumbnail, and "name variant" is stored for display.
            var b = CarParkDress.Paving(pick.Item1, pick.Item2);
            var name = b.Name + (string.IsNullOrEmpty(b.Variant) ? "" : " " + b.Variant);
            if (flared) { _rec.FlaredKey = b.Key; _rec.FlaredName = name; }
            else { _rec.TransitionKey = b.Key; _rec.TransitionName = name; }
            // Rebuilt so the Kerbs group shows the new item's picture and name.
            Build();
        }

        // ---- Surface (chosen from the project's items) ----
        void BuildSurface()
        {
            var sp = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            sp.Children.Add(PickCell(_rec.SurfaceKey, _rec.SurfaceName, "Choose a project paving", () => Pick(false)));
            sp.Children.Add(Hn.Hint(this, "from Project Items; counted under its own item" + (string.IsNullOrEmpty(_rec.SurfaceKey) ? " — none: the outline only" : "")));
            // The header says only whether a surface is set, not which one.
            Cells.Children.Add(Pad(Hn.Group(this, "Surface", string.IsNullOrEmpty(_rec.SurfaceKey) ? "none" : "a different colour", null, sp)));
        }

        // ---- Tactile (across the ramp, from the kerb) ----
        void BuildTactile(bool lit)
        {
            var c = _rec.Cells;
            var sp = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            sp.Children.Add(PickCell(_rec.TactileKey, _rec.TactileName, "Choose a project tactile paving", () => Pick(true)));
            var g = Hn.Table(this, 110);
            // Tactile depth is accepted from 100 to 3000 mm, checked in millimetres after
            // conversion.
            Hn.RowCell(this, g, "Depth", LenBox(c.TactileD, v => c.TactileD = v, 100, 3000, lit));
            sp.Children.Add(new Border { Margin = new Thickness(0, 6, 0, 0), Child = g });
            sp.Children.Add(Hn.Hint(this, "across the foot of the ramp, from the kerb; counted under its own item"));
            Cells.Children.Add(Pad(Hn.Group(this, "Tactile", Bare(c.TactileD), lit ? "amber" : null, sp, lit)));
        }

        // ===== controls xaml.cs has to build itself: a fixed label, a unit, a resolved (read-only) value =====

        UIElement Read(string text) { return new TextBlock { Text = text, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center }; }
        /// <summary>
        /// Places a unit label to the right of an edit box.
        /// </summary>
        UIElement Unit(UIElement box, string unit)
        {
            return new StackPanel { Orientation = Orientation.Horizontal, Children = {
                box, new TextBlock { Text = unit, FontSize = 11.0, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) } } };
        }
        /// <summary>Tints a value field that answers off the profile (the one that was clicked).</summary>
        void Tint(TextBox box, bool lit) { Hn.Number(box); if (lit) { box.BorderBrush = Hn.Br(this, "HnAmber"); box.Foreground = Hn.Br(this, "HnAmber"); } }
        void Commit(TextBox box)
        {
            // Leaving a field rebuilds only when Live has changed something since the last Build.
            // Return rebuilds every time and swallows the key.
            box.LostKeyboardFocus += (s, e) => { if (_dirty) Build(); };
            box.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { Build(); e.Handled = true; } };
        }
        /// <summary>
        /// Trims the text and turns a comma into a point, so "12,5" reads as 12.5. Null text fails
        /// to parse and returns false.
        /// </summary>
        static bool TryNum(string s, out double v) { return double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, Inv, out v); }

        /// <summary>A length in the drawing's unit, entered in it, drawn and stored in millimetres.</summary>
        UIElement LenBox(double mm, Action<double> set, double min, double max, bool lit)
        {
            var box = Hn.Box(this, Num(mm), null);
            box.Width = 70;
            Hn.NumericOnly(box);
            Tint(box, lit);
            // The typed value is in drawing units and is turned into millimetres before the range
            // check. For example, "1.5" with 1000 mm per unit becomes 1500, inside 300 to 6000, so
            // it is stored and redrawn. Zero, negative, unparsable or out-of-range text changes
            // nothing.
            box.TextChanged += (s, e) => { double v; if (TryNum(box.Text, out v) && v > 0) { v *= _mmPerU; if (v >= min && v <= max) { set(v); Live(); } } };
            Commit(box);
            return Unit(box, _unit);
        }

        /// <summary>A slope as the rate of 1 : n — 20 reads 1 : 20, 12.5 reads 1 : 12.5; a larger n makes
        /// a longer ramp over the same kerb. Taken from 1 to 50.</summary>
        UIElement SlopeBox(double n, Action<double> set, bool lit, bool enabled)
        {
            // The slope box shows its rate even when disabled, so a read-only slope still displays
            // its current value.
            var box = Hn.Box(this, N(n), null);
            box.Width = 44;
            Hn.NumericOnly(box);
            Tint(box, lit);
            box.IsEnabled = enabled;
            // Rates from 1 to 50 are taken. Others leave the cell as it was.
            box.TextChanged += (s, e) => { double v; if (TryNum(box.Text, out v) && v >= 1 && v <= 50) { set(v); Live(); } };
            Commit(box);
            return new StackPanel { Orientation = Orientation.Horizontal, Children = {
                Hn.Number(new TextBlock { Text = "1 : ", FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center }), box } };
        }

        /// <summary>A fixed control the engine cannot move: the item's real picture, its name, one clear
        /// button that opens the app's own register of the project's paving (project hardscape items).</summary>
        UIElement PickCell(string key, string name, string empty, Action change)
        {
            // The button is docked right and the thumbnail left, and the name is added last so
            // LastChildFill gives it the remaining width, trimmed with an ellipsis.
            var row = new DockPanel { LastChildFill = true };
            var btn = Hn.BtnSmall(this, "Change…", change);
            btn.ToolTip = "pick from the project's items (Project Items): the item and its variant, as their pictures";
            DockPanel.SetDock(btn, Dock.Right);
            row.Children.Add(btn);
            var thumb = new Border { Width = 26, Height = 18, Margin = new Thickness(0, 0, 6, 0),
                Background = Hn.Br(this, "HnShot"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(key))
            {
                // A key may carry a variant after the first '|'. Without a '|', the whole key is
                // the block and the variant is empty.
                try { int sep = key.IndexOf('|'); string path = ThumbnailService.OverlayThumbCached(sep < 0 ? key : key.Substring(0, sep), sep < 0 ? "" : key.Substring(sep + 1));
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    { var img = new System.Windows.Media.Imaging.BitmapImage(); img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.UriSource = new Uri(System.IO.Path.GetFullPath(path), UriKind.Absolute); img.EndInit(); thumb.Child = new Image { Source = img, Stretch = System.Windows.Media.Stretch.UniformToFill }; } }
                catch (Exception ex) { Fault.Note("KerbCutWindow — an item's picture", ex); }
            }
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            // Whether an item is set is judged by the key alone, so a name without a key still
            // shows the empty text.
            var has = !string.IsNullOrEmpty(key);
            row.Children.Add(new TextBlock { Text = has ? name : empty, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Hn.Br(this, has ? "HnInk" : "HnInk3"), ToolTip = has ? name : null });
            return row;
        }

        /// <summary>Pick one of the project's paving variants by its real picture (tactile technology or a
        /// hardscape). Uses the app's own project-items register (SuitePalette.PickFromProject).</summary>
        void Pick(bool tactile)
        {
            // Works like PickKerb, with no kerb filter. Here "Now" is left empty when nothing is
            // chosen.
            var view = PluginEntry.View;
            if (view == null) { FootLine.Text = "the project's items cannot be read here (the suite's engine is not running)."; return; }
            var current = tactile ? _rec.TactileName : _rec.SurfaceName;
            var pick = view.PickFromProject("hard",
                tactile ? "Tactile Paving" : "Kerb Cut Surface",
                tactile ? "The tactile band across the ramp's foot — a project hardscape variant, counted under its own item."
                        : "The cut's paving (ramp and flares) — a project hardscape variant in a different colour, counted under its own item.",
                string.IsNullOrEmpty(current) ? "" : "Now: " + current, tactile ? "Use This Tactile" : "Use This Paving", this);
            if (pick == null) return;
            var b = CarParkDress.Paving(pick.Item1, pick.Item2);
            var name = b.Name + (string.IsNullOrEmpty(b.Variant) ? "" : " " + b.Variant);
            if (tactile) { _rec.TactileKey = b.Key; _rec.TactileName = name; }
            else { _rec.SurfaceKey = b.Key; _rec.SurfaceName = name; }
            // Rebuilt so the pick cell, hint and header show the new choice.
            Build();
        }

        /// <summary>
        /// Frozen so the shared static brushes are immutable and can be used by every instance
        /// without change tracking.
        /// </summary>
        static System.Windows.Media.Brush Fz(string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex); b.Freeze(); return b; }

        // ====================== the two drawings ======================
        // The plan: the footway, at its foot the road with its kerb line and a gap for the opening, and the
        // engine's own flattened pieces in it. The section: the footway coming down to the road at the lip.

        void Draw()
        {
            // Nothing is drawn before the first engine result exists.
            if (_res == null) return;
            // Each drawing is guarded on its own, so a failure in one still leaves the other
            // drawing, the report and the footer up to date.
            try { DrawPlan(); } catch (Exception ex) { Fault.Note("KerbCutWindow — the plan", ex); }
            try { DrawSection(); } catch (Exception ex) { Fault.Note("KerbCutWindow — the section", ex); }
            Report();
            FootAndPrimary();
        }

        void DrawPlan()
        {
            var cv = PlanCanvas; cv.Children.Clear();
            double W = cv.ActualWidth, H = cv.ActualHeight;
            // On a canvas too small to draw in, it is left cleared.
            if (W < 20 || H < 20) return;
            var res = _res; var site = _rec.Site; var c = _rec.Cells;

            // Model extents in millimetres. The opening is at least the ramp plus 300, each wing
            // at least 1500 or 30% of the opening, and the space behind the footway at least 1200
            // or 40% of its depth.
            double opening = Math.Max(res.OpeningMm, c.RampW + 300);
            double wing = Math.Max(1500, opening * 0.30);
            double behind = Math.Max(1200, site.FootwayMm * 0.40);
            double pW = opening + 2 * wing, pH = site.FootwayMm + behind + 600;
            // One scale for both axes, keeping 10 pixels clear on every side. For example, opening
            // 2400 gives wings of 1500 and pW 5400; footway 2000 gives behind 1200 and pH 3800. On
            // a 560 by 400 canvas that is min(540/5400, 380/3800) = 0.1 pixels per mm.
            double scale = Math.Min((W - 20) / pW, (H - 20) / pH);
            // kerbY is the kerb line on screen, with the model centred vertically. Y then measures
            // millimetres up from the kerb, so the footway lies above it. In the example above,
            // kerbY is 10 + 0 + 2300 × 0.1 = 240, and the back of the footway is at 40.
            double cx = W / 2.0, kerbY = 10 + (H - 20 - pH * scale) / 2 + (site.FootwayMm + 300) * scale;
            Func<double, double> X = u => cx + u * scale;
            Func<double, double> Y = v => kerbY - v * scale;

            // a bent site is drawn along its own path, not laid out flat
            var s = res.Site ?? site;
            // Maps local millimetre points through the site's flattened path, sampling about every
            // two pixels but never closer than 20 mm (20 mm at a scale of 0.1).
            Func<System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt>, bool, PointCollection> PL = (local, closed) =>
            {
                var pc = new PointCollection();
                foreach (var p in s.FlatPath(local, closed, Math.Max(20, 2 / Math.Max(scale, 1e-9))))
                    pc.Add(new Point(X(p.X), Y(p.Y)));
                return pc;
            };
            if (s.Bent)
            {
                // A local half-width that reaches 40 pixels past each canvas edge, so the bent
                // footway and road run off the screen instead of stopping short.
                double e = (cx + 40) / scale;
                cv.Children.Add(new System.Windows.Shapes.Polygon { Fill = Foot, Points = PL(new List<LayPt>
                    { new LayPt(-e, 0), new LayPt(e, 0), new LayPt(e, site.FootwayMm), new LayPt(-e, site.FootwayMm) }, true) });
                var road = PL(new List<LayPt> { new LayPt(-e, 0), new LayPt(e, 0) }, false);
                // The road polygon is closed by two corners below and beyond the canvas, filling
                // everything under the bent kerb line.
                road.Add(new Point(W + 40, H + 40)); road.Add(new Point(-40, H + 40));
                cv.Children.Add(new System.Windows.Shapes.Polygon { Fill = Road, Points = road });
            }
            else
            {
                Rect(cv, 0, Y(site.FootwayMm), W, site.FootwayMm * scale, Foot, null);
                Rect(cv, 0, kerbY, W, Math.Max(0, H - kerbY), Road, null);
            }
            Text(cv, W - 10, Y(site.FootwayMm) + 8, "footway", Grey, 11, 1);
            Text(cv, W - 10, Math.Min(H - 16, kerbY + 24), "road", Grey, 11, 1);

            // the kerb line, with its gap for the opening (No dropped kerbs — nothing but a gap).
            double gapL = X(-res.OpeningMm / 2), gapR = X(res.OpeningMm / 2);
            // A one-way cut opens the kerb only across the ramp itself, not across the engine's
            // wider opening.
            if (c.Kind == KerbCutKind.OneWay) { gapL = X(-c.RampW / 2); gapR = X(c.RampW / 2); }
            if (s.Bent)
            {
                // the kerb line follows the road's corner too, with the gap wherever the cut was laid
                double e = (cx + 40) / scale, l0 = (gapL - cx) / scale, l1 = (gapR - cx) / scale;
                cv.Children.Add(new System.Windows.Shapes.Polyline { Stroke = KerbB, StrokeThickness = 4, Points = PL(new List<LayPt> { new LayPt(-e, 0), new LayPt(l0, 0) }, false) });
                cv.Children.Add(new System.Windows.Shapes.Polyline { Stroke = KerbB, StrokeThickness = 4, Points = PL(new List<LayPt> { new LayPt(l1, 0), new LayPt(e, 0) }, false) });
            }
            else
            {
                Line(cv, 0, kerbY, gapL, kerbY, KerbB, 4);
                Line(cv, gapR, kerbY, W, kerbY, KerbB, 4);
            }

            // the ramp, the flares/sides/walls, the tactile band — exactly the engine's pieces
            foreach (var pc in res.Pieces)
            {
                // Ramp and lowered pieces share the ramp colour, tactile is yellow, walls take the
                // kerb colour, and any other role is drawn as a flare.
                System.Windows.Media.Brush fill = pc.Role == "ramp" || pc.Role == "lowered" ? RampB : pc.Role == "tactile" ? TactB
                    : pc.Role == "wall" ? KerbB : FlareB;
                // The tactile band has no outline and slight transparency, so the ramp beneath it
                // still shows.
                var poly = new System.Windows.Shapes.Polygon { Fill = fill, Stroke = pc.Role == "tactile" ? null : White, StrokeThickness = 1,
                    Opacity = pc.Role == "tactile" ? 0.85 : 1 };
                poly.Points = PL(pc.Local, true);
                cv.Children.Add(poly);
            }
            // the kerbs, drawn apart from the cut's own piecework so the two kerb lines read at a glance:
            // a transition kerb flush at the lip, and along the flares the kerb rising to full height (sloping).
            foreach (var k in res.Kerbs)
            {
                // Any kerb role other than "flared" is drawn in the transition colour.
                cv.Children.Add(new System.Windows.Shapes.Polyline { Stroke = k.Role == "flared" ? FlaredK : TransK, StrokeThickness = 5, Points = PL(new List<LayPt> { k.LocalA, k.LocalB }, false) });
            }
            foreach (var m in res.Marks)
            {
                var ln = new System.Windows.Shapes.Polyline { Stroke = White, StrokeThickness = 1.6 };
                // Mark points are flattened one by one, so a mark is a straight polyline between
                // its own points with nothing sampled in between.
                foreach (var p in m.Local) { var fp = s.Flat(p.X, p.Y); ln.Points.Add(new Point(X(fp.X), Y(fp.Y))); }
                cv.Children.Add(ln);
                var tp = s.Flat(m.TextLocal.X, m.TextLocal.Y);
                // Left-aligned labels are nudged 6 pixels right, off the mark's end.
                Text(cv, X(tp.X) + (m.Align < 0 ? 6 : 0), Y(tp.Y) - 8, m.Text, MarkT, 11.5, m.Align < 0 ? -1 : 0, true);
            }

            // dimensions
            double rampRunDim = (c.Kind == KerbCutKind.Lowered) ? site.FootwayMm : res.RunMm;
            // Width and slope — whichever of them the profile will not give is carried in amber on the plan.
            var off = c.OffProfile(_prof);
            var rampCol = off.Contains("Ramp") ? AmberB : GreyT;
            double dim = Y(rampRunDim) - 12;
            DimH(cv, X(-c.RampW / 2), X(c.RampW / 2), dim, Bare(c.RampW), rampCol, true);
            // The run dimension is set to the right of whatever flanks the ramp: the 150 mm wall
            // for OneWay, a full flare for Lowered, half a flare otherwise, then 14 pixels more.
            double vx = X(c.RampW / 2 + (c.Kind == KerbCutKind.OneWay ? 150 : c.Kind == KerbCutKind.Lowered ? res.FlareMm : res.FlareMm * 0.5)) + 14;
            if (c.Kind != KerbCutKind.Lowered) DimV(cv, vx, Y(res.RunMm), kerbY, Bare(res.RunMm), rampCol);
            // The depth left behind the ramp is shown only when it exceeds 1 mm, green when the
            // verdict is "fits" and red otherwise.
            if (c.Kind != KerbCutKind.Lowered && res.BehindMm > 1)
            {
                var over = res.Verdict == "fits" ? GreenT : RedB;
                DimV(cv, X(-res.OpeningMm / 2) - 14, Y(site.FootwayMm), Y(res.RunMm), Bare(res.BehindMm) + " behind", over, true);
            }
            var flareCol = off.Contains("Flares") ? AmberB : Grey;
            if (res.FlareMm > 0)
            {
                DimH(cv, X(-c.RampW / 2 - res.FlareMm), X(-c.RampW / 2), kerbY + 18,
                    (c.Kind == KerbCutKind.Lowered ? "each side " : c.Kind == KerbCutKind.ThreeSides ? "side " : "flare ") + Bare(res.FlareMm), flareCol, false);
            }
            DimH(cv, gapL, gapR, kerbY + 44, "kerb opening " + Bare(res.OpeningMm), GreyT, false);
            // The tactile depth is dimensioned only when it differs from the profile.
            if (off.Contains("Tactile") && res.TactileMm > 0)
            {
                DimV(cv, X(-c.RampW / 2) - 10, Y(res.TactileMm), kerbY, Bare(res.TactileMm), AmberB, true);
            }
        }

        void DrawSection()
        {
            var cv = SectionCanvas; cv.Children.Clear();
            double W = cv.ActualWidth, H = cv.ActualHeight;
            if (W < 20 || H < 20) return;
            var res = _res; var site = _rec.Site; var c = _rec.Cells;
            // The section is a schematic, not to scale: the kerb is at most 44 pixels or a third
            // of the canvas height.
            double wallH = Math.Min(44, H * 0.32);
            double bottom = H * 0.7;
            double groundY = bottom - wallH;
            // The lip is drawn as its share of the kerb height, and Math.Max(1, ...) guards a zero
            // kerb. For example, kerb 125 and lip 6 give 44 × 0.048 ≈ 2.1 pixels. It never goes
            // below 2 pixels, and a lip above the kerb is capped at the full wall.
            double roadDrop = Math.Max(2, wallH * Math.Min(1, c.LipMm / Math.Max(1, site.KerbMm)));

            // the slope's colour
            var off = c.OffProfile(_prof);
            Brush slopeB = (off.Contains("Ramp") || off.Contains("Flares")) ? AmberB : AmberB;
            if (c.Kind == KerbCutKind.Lowered)
            {
                // no wall: the footway is lowered to the road, flaring down each side
                double x0 = W * 0.06, wallLtop = W * 0.30, roadL = W * 0.70, x1 = W * 0.94;
                var earth = new System.Windows.Shapes.Polygon { Fill = Earth };
                foreach (var p in new Point[] { new Point(x0, groundY), new Point(x0 + (wallLtop - x0) * 0.35, groundY), new Point(wallLtop, bottom - roadDrop),
                    new Point(roadL, bottom - roadDrop), new Point(x1 - (x1 - roadL) * 0.35, groundY), new Point(x1, groundY), new Point(x1, H - 6), new Point(x0, H - 6) })
                    earth.Points.Add(p);
                cv.Children.Add(earth);
                double fbStart = x0 + (wallLtop - x0) * 0.35, faEnd = x1 - (x1 - roadL) * 0.35;
                Line(cv, x0, groundY, fbStart, groundY, GreyT, 2);
                Line(cv, fbStart, groundY, wallLtop, bottom - roadDrop, slopeB, 3);
                Line(cv, wallLtop, bottom - roadDrop, roadL, bottom - roadDrop, GreyT, 2);
                Line(cv, roadL, bottom - roadDrop, faEnd, groundY, slopeB, 3);
                Line(cv, faEnd, groundY, x1, groundY, GreyT, 2);
                // the flared kerb down each side — full height at the site edge, the transition kerb lands level below
                Line(cv, fbStart, groundY + 4, wallLtop, bottom - roadDrop + 4, FlaredK, 3);
                Line(cv, roadL, bottom - roadDrop + 4, faEnd, groundY + 4, FlaredK, 3);
                Line(cv, wallLtop, bottom - roadDrop + 4, roadL, bottom - roadDrop + 4, TransK, 3);
                Text(cv, (wallLtop + roadL) / 2, bottom + 20, "transition kerb, flush · flared kerb each end", TransK, 10.5, 0);
                Text(cv, (x0 + fbStart) / 2, groundY - 16, "footway +" + Bare(site.KerbMm), GreyT, 11.5, 0);
                Text(cv, (fbStart + wallLtop) / 2, groundY - 2, KerbCutCells.Slope(c.LoweredSlope) + " down " + Bare(res.FlareMm), slopeB, 11.5, 0, true);
                Text(cv, (wallLtop + roadL) / 2, bottom - roadDrop - 18, "lowered to the road, lip " + N(c.LipMm), GreenT, 11, 0);
                Text(cv, (wallLtop + roadL) / 2, bottom + 6, "along the kerb", Grey, 10.5, 0);
                // The lowered section ends here; the wall drawing below applies to the other kinds
                // only.
                return;
            }
            // the wall: footway on the left, road carved to the lip on the right
            double leftWall = W * 0.08, flareEnd = W * 0.45, roadL2 = W * 0.72, xRight = W * 0.98;
            var poly = new System.Windows.Shapes.Polygon { Fill = Earth };
            foreach (var p in new Point[] { new Point(leftWall, groundY), new Point(flareEnd, groundY), new Point(roadL2, bottom - roadDrop),
                new Point(roadL2, bottom), new Point(xRight, bottom), new Point(xRight, H - 6), new Point(leftWall, H - 6) })
                poly.Points.Add(p);
            cv.Children.Add(poly);
            Line(cv, leftWall, groundY, flareEnd, groundY, GreyT, 2);                       // footway top (continues)
            Line(cv, flareEnd, groundY, roadL2, bottom - roadDrop, slopeB, 3);          // the slope, over the run
            Line(cv, roadL2, bottom - roadDrop, roadL2, bottom, GreenB, 3);             // the wall carved to the lip, at road level
            // the flared kerb — the tall kerb down each flare until it meets the small transition kerb
            if (res.Kerbs.Any(k => k.Role == "flared"))
            {
                // A dashed vertical at the wall stands for the flared kerb, drawn only when the
                // engine returned flared kerbs.
                cv.Children.Add(new System.Windows.Shapes.Line { X1 = roadL2 + 5, Y1 = groundY, X2 = roadL2 + 5, Y2 = bottom - roadDrop, Stroke = FlaredK, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 3, 2 } });
                Text(cv, roadL2 + 10, groundY - 2, "flared " + N(site.KerbMm) + " → " + N(Math.Min(c.LipMm, site.KerbMm)), FlaredK, 10.5, -1);
            }
            // the transition kerb — the small lip across the foot of the ramp, flush
            cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 9, Height = roadDrop + 3, Fill = TransK, Stroke = null });
            // The rectangle just added is positioned through the last child, so these two calls
            // must follow the Add directly.
            Canvas.SetLeft((UIElement)cv.Children[cv.Children.Count - 1], roadL2 - 3);
            Canvas.SetTop((UIElement)cv.Children[cv.Children.Count - 1], bottom - roadDrop - 3);
            Text(cv, roadL2 - 6, bottom + 6, "transition, flush", TransK, 10.5, 1);
            Line(cv, roadL2, bottom, xRight, bottom, GreyT, 2);                         // the road
            Text(cv, (leftWall + flareEnd) / 2, groundY - 18, "footway +" + Bare(site.KerbMm), GreyT, 12, 0);
            Text(cv, (flareEnd + roadL2) / 2, groundY - 6 + wallH * 0.15, KerbCutCells.Slope(c.RampSlope) + " over " + Bare(res.RunMm), slopeB, 12.0, 0, true);
            // The road is the datum, labelled with a zero length in the drawing unit.
            Text(cv, (roadL2 + xRight) / 2, bottom - 18, "road " + Bare(0), GreyT, 12, 0);
            Text(cv, roadL2 + 6, bottom + 6, "lip " + N(c.LipMm), GreenT, 11, -1);
        }

        // ===== the report, the advice, the feet =====

        void Report()
        {
            var res = _res;
            // The engine's one-line report. Its first sentence, up to the first ". ", is set bold
            // in the verdict's colour.
            var line = KerbCutEngine.Line(res, Bare);
            ReportLine.Inlines.Clear();
            var cut = line.IndexOf(". ", StringComparison.Ordinal);
            bool ok = res.Verdict == "fits";
            // "fits" uses the ok colour; "behind", "deep", "narrow" and "none" use the delta
            // colour; any other verdict uses plain ink.
            Brush colour = ok ? Hn.Br(this, "HnOk") : res.Verdict == "behind" || res.Verdict == "deep" || res.Verdict == "narrow" || res.Verdict == "none" ? Hn.Br(this, "HnDelta") : Hn.Br(this, "HnInk");
            if (cut > 0)
            {
                ReportLine.Inlines.Add(new Run(line.Substring(0, cut + 1)) { FontWeight = System.Windows.FontWeights.SemiBold, Foreground = colour });
                // After a fitting verdict, the rest of the line reads in plain ink; otherwise it
                // keeps the warning colour.
                ReportLine.Inlines.Add(new Run(line.Substring(cut + 1)) { Foreground = ok ? Hn.Br(this, "HnInk") : colour });
            }
            else ReportLine.Inlines.Add(new Run(line) { Foreground = colour });
            // The Make It Lowered button shows only when the engine offers it and the cut is not
            // lowered already.
            LoweredBtn.Visibility = res.OfferLowered && _rec.Cells.Kind != KerbCutKind.Lowered ? Visibility.Visible : Visibility.Collapsed;
        }

        void FootAndPrimary()
        {
            var res = _res;
            // A list of how the cells differ from the profile; when it is empty, the footer says
            // the cut keeps the profile's look.
            var changes = _rec.Cells.Changes(_prof, Bare);
            // "none", "narrow" and "deep" block laying. "behind" is still allowed to be laid, but
            // the dot shows it in the delta colour.
            bool ok = res.Verdict != "none" && res.Verdict != "narrow" && res.Verdict != "deep";
            // not accepted while there is nothing to lay, too narrow or too deep — and then you see why, not a silent window.
            FootDot.Fill = Hn.Br(this, !ok || res.Verdict == "behind" ? "HnDelta" : changes.Count > 0 ? "HnAmber" : "HnOk");
            string again = _again ? "Lay the Kerb Cut replaces " + _rec.Name + " (one Ctrl+Z)" : "nothing is drawn until Lay the Kerb Cut";
            FootLine.Text = (changes.Count > 0 ? string.Join(" · ", changes) : "the profile's look") + " · " + again;
            FootLine.ToolTip = FootLine.Text;
            LayBtn.IsEnabled = ok;
            // The tooltip gives the reason for a blocked verdict: narrow names the least width,
            // deep points to Make It Lowered, and anything else reads "nothing to lay".
            LayBtn.ToolTip = ok ? "Draws the cut, its paving and tactile on their Project Items, in one act — one Ctrl+Z takes it back" : res.Verdict == "narrow" ? "narrower than the least " + Bare(_rec.Cells.WMin) + " — widen the ramp" : res.Verdict == "deep" ? "the ramp is longer than the footway is deep — Make It Lowered" : "nothing to lay";
            // Lets the disabled button still show its reason on hover.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(LayBtn, true);
        }

        // the cut's pieces on screen are filled shapes; these draw the bits that are not pieces
        // (a rectangle, a line, a label, a dimension with its own ticks).
        static void Rect(Canvas cv, double x, double y, double w, double h, Brush fill, Brush stroke)
        {
            // Sizes are clamped at zero because WPF rejects a negative Width or Height.
            var r = new System.Windows.Shapes.Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = fill, Stroke = stroke };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            cv.Children.Add(r);
        }
        static void Line(Canvas cv, double x1, double y1, double x2, double y2, Brush b, double t)
        {
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = t });
        }
        static void Text(Canvas cv, double x, double y, string s, Brush b, double size, int align /* -1 left, 0 centre, 1 right at x */, bool bold = false)
        {
            var tb = new TextBlock { Text = s, Foreground = b, FontSize = size, FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal };
            // Measured at unlimited size to get the label's natural width, which the alignment
            // then uses to place it.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double lx = align == 0 ? x - tb.DesiredSize.Width / 2 : align > 0 ? x - tb.DesiredSize.Width : x;
            Canvas.SetLeft(tb, lx); Canvas.SetTop(tb, y);
            cv.Children.Add(tb);
        }
        static void DimH(Canvas cv, double x0, double x1, double y, string s, Brush b, bool above = true)
        {
            // A horizontal dimension with 10-pixel end ticks and its label centred, 18 pixels
            // above or 3 below the line.
            Line(cv, x0, y, x1, y, b, 1);
            Line(cv, x0, y - 5, x0, y + 5, b, 1);
            Line(cv, x1, y - 5, x1, y + 5, b, 1);
            Text(cv, (x0 + x1) / 2, above ? y - 18 : y + 3, s, b, 12, 0, true);
        }
        static void DimV(Canvas cv, double x, double y0, double y1, string s, Brush b, bool left = false)
        {
            // A vertical dimension with 10-pixel end ticks. Its label is centred on the span,
            // either right-aligned 6 pixels left of the line or left-aligned 6 pixels right of it.
            Line(cv, x, y0, x, y1, b, 1);
            Line(cv, x - 5, y0, x + 5, y0, b, 1);
            Line(cv, x - 5, y1, x + 5, y1, b, 1);
            Text(cv, left ? x - 6 : x + 6, (y0 + y1) / 2 - 8, s, b, 12, left ? 1 : -1, true);
        }

        // ====================== the window's own answers ======================

        void Back_Click(object sender, RoutedEventArgs e)
        {
            // back to the profile's own look and its own recommendation — the way it came up
            var look = _prof.Copy();
            // The kind comes from the engine's Choose for this site, with the reason text it
            // returns.
            string why;
            look.Kind = KerbCutEngine.Choose(_rec.Site, look, Bare, out why);
            // All cell edits are replaced by the profile's copy. The chosen items live on the
            // record, not in Cells, so they stay.
            _rec.Cells = look;
            _why = why;
            Build();
        }

        void Lowered_Click(object sender, RoutedEventArgs e)
        {
            // Only the kind changes; the widths, slopes and lip already entered are kept.
            _rec.Cells.Kind = KerbCutKind.Lowered;
            _why = KindWhy(KerbCutKind.Lowered);
            Build();
        }

        /// <summary>
        /// Closes without handing anything out.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) { Close(); }

        void Lay_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt first so text still pending in a field is solved and the button state
            // matches the current result.
            Build();
            if (!LayBtn.IsEnabled) return;            // nothing to lay, deeper than the footway, or under the least — and said why
            if (LayIt == null) { FootLine.Text = "nothing can be laid from here (no drawing)."; return; }
            // The callback gets its own copy, so later edits here cannot change what was laid. The
            // window stays open until Laid closes it.
            try { LayIt(Copy(_rec)); }
            catch (Exception ex) { Fault.Note("KerbCutWindow — Lay the Kerb Cut", ex); FootLine.Text = "not laid: " + ex.Message; }
        }
    }
}
