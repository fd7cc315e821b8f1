using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Choose how one floor pattern is laid: its direction, its start, its joints,
    /// its mix and what it is laid on, area by area, over a picture that is panned, zoomed
    /// and dragged.
    /// </summary>
    public partial class LayWindow : Window
    {
        private LayWindow.Lag _lag = new LayWindow.Lag();        // long counts run off the clock, and the answer waits to be used
        readonly Dictionary<string, LayCount.SolveResult> _bestSeen = new Dictionary<string, LayCount.SolveResult>(StringComparer.Ordinal); // what Try Best Joints found, the start it carries, so the next draw reuses it
        string _view = "draw";                           // what the drawing shows: "draw" fills each colour as it prints, "pres" in its own colour
        FollowChoice _follow = new FollowChoice();       // the lit area's follow choice

        readonly List<Pick> _picks = new List<Pick>();   // one per Lay: its role, its mode, its choice, its count, its buttons
        readonly double _usign = 1.0;                    // the UCS's own reflection, ±1: an object-space vector is world·_usign, so the whole-site stroke test and the drawn marks spin the SAME way

        // ---- the CHOICE for the lit area (edit in rows; stored on its pick on switch) ----
        string _as = "true";                             // "true" | "hatch"
        string _dir = "0", _start = "edge";
        string _lit = "as";                              // the group the vocabulary leads with
        int _edge = -1;                                  // when Start is an edge: which one; -1 for none
        bool _cuts = true;
        readonly Dictionary<string, bool> _fold = new Dictionary<string, bool>();
        double _k = 1.0;
        LayPt _vx = new LayPt(1, 0), _vy = new LayPt(0, 1);   // the VIEW basis, ortho
        readonly double _vdet = 1.0;                     // the view basis's determinant: its turn direction

        public List<LayPlacer.Lay> Lays => _picks.Select(p => p.Lay).ToList();

        public List<LayPlacer.Choice> Results { get; private set; }

        public LayPlacer.Choice Result { get; private set; }

        static Brush B(string hex)
        {
            SolidColorBrush b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        public LayWindow(List<LayPlacer.Lay> lays, int nAreas, double ucsDeg, string unit,
                         LayPt? viewX = null, LayPt? viewY = null, double ucsSign = 1.0)
        {
            if (viewX.HasValue && viewY.HasValue) { _vx = viewX.Value; _vy = viewY.Value; }
            // The determinant's sign records whether the view basis is mirrored: with viewX=(1,0)
            // and viewY=(0,-1) it is -1, so a drag that turns counter-clockwise in the view turns
            // clockwise on screen.
            _vdet = _vx.X * _vy.Y - _vy.X * _vx.Y;                   // mirrored view: CCW drag is CLOCKWISE on screen
            // A near-zero determinant means the two view axes are parallel or zero, so no turn
            // direction can be read from them; the plan basis, with determinant 1, stands in.
            if (Math.Abs(_vdet) < 1e-9) { _vx = new LayPt(1, 0); _vy = new LayPt(0, 1); _vdet = 1; }   // degenerate: fall back to plan
            // Any negative sign counts as a reflection and anything else as none, so only ±1 is
            // ever stored, whatever value the caller passes.
            _usign = ucsSign < 0 ? -1.0 : 1.0;
            InitializeComponent();
            // The owner is set in its own non-inlined method, so a failure to reach the AutoCAD
            // main window, including loading its types, is caught here and the dialog still opens
            // without an owner.
            try { SetOwner(); } catch { }
            Hn.SheetSize(this);
            _ucs = ucsDeg; _unit = unit ?? "mm";
            // At least one area is always assumed, so the title and the vocabulary never work from
            // zero.
            _nAreas = Math.Max(1, nAreas);
            foreach (LayPlacer.Lay L in lays) _picks.Add(NewPick(L));
            _cur = 0;
            // Load must run before the vocabulary lead is set, so a set of areas leads with
            // "areas" while a single area keeps the lead Load left.
            Load(0);
            if (_nAreas > 1) _lit = "areas";                     // a set was picked: it leads the vocabulary; one area keeps variant as the only caption
            UnitText.Text = _unit;
            BuildViewSeg();

            // The first fit waits for a nonzero width, because fitting an unmeasured stage would
            // scale the picture into nothing; every later resize only redraws and keeps the user's
            // pan and zoom.
            Stage.SizeChanged += (s, e) => { if (!_fitted && Stage.ActualWidth > 0) Fit(); Draw(); };
            Stage.MouseWheel += Stage_Wheel;
            Hn.SetOwnsWheel(Stage, true);                            // the drawing's wheel is its zoom
            // Escape is taken only while a count runs, so at other times it reaches the window as
            // usual.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && _counting) { StopCount(); e.Handled = true; } };
            Closed += (a, b) => { CancelJob(); CancelBest(); }; // a run left behind must not solve for a window that is gone
            Stage.MouseLeftButtonDown += Stage_Down;
            Stage.MouseMove += Stage_Move;
            Stage.MouseLeftButtonUp += Stage_Up;
            // The right button pans; the pivot is cleared on release so the next drag does not
            // start from an old pivot.
            Stage.MouseRightButtonDown += (s, e) => { _dragMode = "pan"; _dragFrom = e.GetPosition(Stage); Stage.CaptureMouse(); };
            Stage.MouseRightButtonUp += (s, e) => { _dragMode = null; _dragFrom = null; _pivot = null; Stage.ReleaseMouseCapture(); };

            Recompute();
            NeverGrow.Hold(this, () => NeverGrow.Text(Report, 4));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetOwner()
        {
            new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
        }

        // a Lay's own buttons start where its SAVED choices are
        Pick NewPick(LayPlacer.Lay lay)
        {
            // every Lay starts on the mix its area saved
            Pick p = new Pick { Lay = lay, Mix = StartMix(lay.Floor) };
            LayPlacer.Target t = lay.Floor;
            // the saved choice of the area, if it was laid
            if (t.Laid && t.Record != null)
            {
                LayRecord r = t.Record;
                p.Dir = r.Dir ?? "0";
                p.Angle = r.DirValue;
                p.Start = r.Start ?? "edge";
                p.Edge = r.StartEdge;
                // the saved direction is read in the UCS it was saved in and cast into this
                // drawing's; when the cast changes it, the note says where it was laid
                string dFrame; double dFrameAngle;
                // A record with no saved UCS angle reads as 0, so a missing value never carries
                // NaN into the frame cast.
                double worksUcs = double.IsNaN(r.UcsDeg) ? 0 : r.UcsDeg;
                LayFrame.Reopen(p.Dir, r.DirValue, worksUcs, r.UcsSign, _ucs, _usign,
                               t.Facts != null ? t.Facts.BondAngle : 0, out dFrame, out dFrameAngle);
                // The note is written only when the cast moved the direction; it quotes the angle
                // as saved, so the user sees where the area was first laid.
                if (dFrame != p.Dir)
                {
                    p.LaidNote = "laid at " + (p.Dir == "custom" ? N(r.DirValue) : p.Dir)
                               + "° in " + UcsWords(worksUcs, r.UcsSign);
                }
                // The cast value replaces the saved one after the note is built, because the note
                // needs the saved direction.
                p.Dir = dFrame; p.Angle = dFrameAngle;
                if (t.Facts != null && t.Facts.Spec != null) { LaySpec sp = t.Facts.Spec;
                    // the area's OWN joint settings, carried as the delta against the pattern
                    if (r.Spec.Joint != sp.Joint) p.JointOwn = r.Spec.Joint == LayJoint.TwoLines ? "two" : "one";
                    if (r.Spec.Joint == LayJoint.TwoLines && Math.Abs(r.Spec.Gap - sp.Gap) > 1e-9) p.GapOwn = r.Spec.Gap; }
                LayPt pt;
                // A start point that cannot be read leaves the pick's point as it was, so a bad
                // record never sets a point.
                if (TryPt(r.StartRef, out pt)) p.Point = pt;
            }
            // the follow's own choice, if the area was laid with it
            if (t.Laid && t.Record != null && t.Record.Dir == "follow")
            { p.Dir = "follow"; p.LaidNote = null; p.Follow = t.Record.Follow != null ? t.Record.Follow.Copy() : new FollowChoice(); }

            // "Laid On" starts at what the area saved, matched by its saved id and name among the variant's build-ups
            LayPlacer.Target rep = lay.Areas.Count > 0 ? lay.Areas[0] : t;
            // The first area of the Lay stands for all of them; with no areas the floor itself is
            // used.
            if (LaidOnRule.RowShown(rep.BuildUps))
            { BuildUp hit = LaidOnRule.Pick(rep.BuildUps, rep.LaidOnId, rep.LaidOnName); p.LaidOn = hit != null ? hit.Name : null; }
            return p;
        }

        // the rows' build-up list — the floor's own variant
        List<BuildUp> Stacks()
        {
            LayPlacer.Lay ly = _picks[_cur].Lay;
            // The same representative as NewPick uses, so the rows offer the list the saved pick
            // was matched against.
            LayPlacer.Target rep = ly.Areas.Count > 0 ? ly.Areas[0] : _t;
            return rep != null ? rep.BuildUps : new List<BuildUp>();
        }

        // the Laid On group: the variant's build-ups, and a note when the saved one is gone
        Border LaidOnGroup()
        {
            List<BuildUp> sk = Stacks();
            if (!LaidOnRule.RowShown(sk)) return null;
            LayPlacer.Target rep = _picks[_cur].Lay.Areas.Count > 0 ? _picks[_cur].Lay.Areas[0] : _t;
            ComboBox cb = new ComboBox { MinWidth = 160, Height = 22, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left };
            int pick = 0;
            for (int i = 0; i < sk.Count; i++)
            { BuildUp bb = sk[i]; if (bb == null) continue; cb.Items.Add(bb.Name ?? ""); if (string.Equals(bb.Name ?? "", _laidOn ?? "", StringComparison.OrdinalIgnoreCase)) pick = cb.Items.Count - 1; }
            cb.SelectedIndex = pick;
            cb.SelectionChanged += (s, e) => { if (cb.SelectedItem == null) return; _laidOn = cb.SelectedItem as string; _lit = "laidon"; FootLine.Text = "Laid On " + _laidOn + " · kept on the area; the schedule keeps one code"; };
            Grid row = Hn.Table(this, 70); Hn.RowCell(this, row, "Laid On", cb);
            TextBlock note = (rep != null && LaidOnRule.Lost(sk, rep.LaidOnId, rep.LaidOnName)) ? Hint("it was laid on " + rep.LaidOnName + ", which the variant no longer has — it stands on " + (sk[0] != null ? sk[0].Name : "the first") + " until you pick", true) : Hint("what this area is laid on · the variant holds the build-ups; the area picks one", false);
            return Grp("laidon", "Laid On", _laidOn ?? "", null, Stack(Pad(row), note));
        }

        // put one Lay's own state in the window
        void Load(int i)
        {
            Pick p = _picks[i]; LayPlacer.Lay L = p.Lay;
            // The area count comes from the Lay's areas, not from the window's total, so each Lay
            // reports only its own.
            _t = L.Floor; _count = L.Areas.Count;
            _h1 = L.H1; _h2 = L.H2;
            _loops = _t.Loops ?? new List<IList<LayPt>>();
            _outer = _loops.Count > 0 ? LayPlacer.Outer(_loops) : new List<LayPt>();
            _as = p.As;
            _jointOwn = p.JointOwn; _gapOwn = p.GapOwn;
            _dir = p.Dir; _angle = p.Angle; _start = p.Start; _point = p.Point; _edge = p.Edge;
            _laidNote = p.LaidNote;
            // Clearing the key forces EnsureMixTiles to rebuild, since the tiles held belong to
            // the floor shown before.
            _mix = p.Mix; _mixKey = null;     // the tiles belong to the floor on screen: the next redraw builds them for THIS one
            _laidOn = p.LaidOn;                      // the area's carried Laid On pick
            _h1Fams = null; _h2Fams = null;                // the new floor's names are not yet seen over
            // These are cleared so a note or release from the previous floor cannot show on this
            // one.
            _released = null; _movedNote = null;
            // The follow choice is copied both when loaded and when saved, so edits in the rows
            // never reach the pick until Save.
            _follow = p.Follow != null ? p.Follow.Copy() : new FollowChoice();
            _fl = null;                              // the follow it was drawn with is per patch too
            SetTitle();
        }

        // save the lit area's rows onto its Lay, and its count if it has one
        void Save()
        {
            // An out-of-range index makes Save do nothing, so a call before any Lay is loaded is
            // harmless.
            if (_cur < 0 || _cur >= _picks.Count) return;
            Pick p = _picks[_cur];
            p.As = _as;
            p.JointOwn = _jointOwn; p.GapOwn = _gapOwn;
            p.Dir = _dir; p.Angle = _angle; p.Start = _start; p.Point = _point; p.Edge = _edge;
            p.LaidNote = _laidNote;
            p.Mix = _mix;                                         // the mix rides with the area it was set on
            p.LaidOn = _laidOn;                                   // Laid On rides with the area, like its mix
            p.Follow = _follow.Copy();
            // A count is kept only for a true-size lay with a spec and no refusal; in every other
            // case the stored start and count are cleared, so a stale count cannot ride with a
            // changed choice.
            if (_as == "true" && _refusal == null && _spec != null) {
                // a count found live, or an estimate where none could be counted, is kept with its start
                if (_c != null || _estimated) { p.Place = _place; p.BestKnown = _bestKnown; p.Count = _c; }
                else { p.Place = null; p.BestKnown = false; p.Count = null; }
            }
            else { p.Place = null; p.BestKnown = false; p.Count = null; }
        }

        void Switch(int i)
        {
            // Switching to the lit area or outside the list is ignored, so the rows are never
            // saved over themselves.
            if (i == _cur || i < 0 || i >= _picks.Count) return;
            // Save must come before the index changes, or the rows would be written onto the area
            // being switched to.
            Save();
            _cur = i; Load(i);
            _lit = "areas";                                // a switch is the user's own pick of an area — the vocabulary locates the area it is about
            Recompute();
        }

        void SetTitle()
        {
            string size = null;
            if (_t.Facts != null && _t.Facts.Spec != null) size = " (" + Size(_t.Facts.Spec) + ")";
            Title = _nAreas <= 1 ? "Lay — " + (_t.Name ?? "the area") + (size ?? "")
                                 : "Lay — " + _nAreas + " Areas" + (_picks.Count > 1 ? " in " + _picks.Count + " Lays" : ", One Floor");
        }

        // one Lay's OWN choice as the returned record — its buttons, its mix
        // and build-up, and NO count
        LayPlacer.Choice ChoiceOf(Pick p)
        {
            LaySpec sp = p.Lay.Floor.Facts != null ? p.Lay.Floor.Facts.Spec : null;
            // the area's OWN two-line controls: when two lines are asked for and
            // there is no own gap, the spec's gap is used AS the value written
            LayPlacer.Choice c = new LayPlacer.Choice
            {
                TrueSize = p.As == "true",
                Dir = p.Dir, DirValue = p.Angle, Start = p.Start, Point = p.Point,
                Joint = p.JointOwn,
                Gap = p.GapOwn,
                Edge = p.Edge,
                // the mix and the build-up are the AREA's own choices, copied out of the pick
                Mix = p.Mix != null ? p.Mix.Copy() : null,
                LaidOn = p.LaidOn
            };
            c.Follow = p.Follow != null ? p.Follow.Copy() : null;
            // With two lines asked and no own gap, the spec's gap is written; if the spec has none
            // above zero, 3.0 is written.
            if (c.TrueSize && c.Joint == "two" && !c.Gap.HasValue)
                c.Gap = (sp != null && sp.Gap > 0) ? sp.Gap : 3.0;
            // "Best Cuts" carries the joints Try Best Joints found, as the START it uses — the same start every count uses; without one it is the old "Best Cuts"
            if (c.TrueSize && c.Start == "best" && p.BestKnown && p.Place.HasValue) c.Place = p.Place;
            return c;
        }

        // why the lit area is laid with others, or by itself
        string WhyText()
        {
            Pick p = _picks[_cur]; LayPlacer.Lay L = p.Lay;
            Func<List<LayPlacer.Target>, string> joinNames = xs => string.Join(" and ", xs.Select(x => x.Name ?? "an area"));
            if (L.Areas.Count > 1)
            {
                // areas the selection did not hold but that joined the floor are named
                if (L.Added.Count > 0)
                    return joinNames(L.Added) + (L.Added.Count > 1 ? " were" : " was") + " not in your selection: laid as one floor with " + joinNames(L.Areas.Where(x => !L.Added.Contains(x)).ToList())
                         + ", so " + (L.Added.Count > 1 ? "they are" : "it is") + " here too. Lay Separately to change one alone.";
                if (L.Joined.Count > 0)
                    return joinNames(L.Joined) + " is not laid yet and touches this floor, in the same variant: it joins it, and the joints continue from it.";
                return "They touch and are the same variant, so they are laid as one floor: one grid, the joints run straight through the seam, and Best Cuts is judged over the whole floor.";
            }
            LayPlacer.Target t0 = L.Areas[0];
            if (L.Split) return (t0.Name ?? "The area") + " is laid on its own: its own start, so the joints may jump at the seam.";
            // A touching area counts as "other" only when it sits in a different Lay key, which is
            // the different-variant case the sentence names.
            Pick other = _picks.FirstOrDefault(x => x != p && x.Lay.Key != L.Key && x.Lay.Areas.Any(y => LayFloor.Touches(y.Loops, t0.Loops)));
            if (other != null) return (t0.Name ?? "The area") + " touches " + other.Lay.Names() + ", but it is a different variant, so it is laid on its own.";
            if (_picks.Any(x => x != p && x.Lay.Key == L.Key)) return (t0.Name ?? "The area") + " does not touch another area of its variant. Join Another Area lays it on one grid with one, so the joints line up across the site.";
            return (t0.Name ?? "The area") + " is laid on its own.";
        }

        // ONE row: the Lay's pattern and size, and its pieces — counted, or estimated from its area
        string RowLine(Pick p)
        {
            LayWindow.Pick P = p;
            LayPlacer.Target t = P.Lay.Floor;
            LaySpec sp = t.Facts != null ? t.Facts.Spec : null;
            string pat = sp != null ? (t.Facts.PatternName != null ? t.Facts.PatternName : LayPattern.BondName(sp.Bond)) + " " + Size(sp) : "—";
            if (P.As != "true") return pat + " · As Hatch";
            if (P.Count != null) return pat + " · " + P.Count.Pieces.ToString("N0", Inv) + " pieces" + (P.Count.Slivers > 0 ? " · " + P.Count.Slivers + " sliver" + (P.Count.Slivers == 1 ? "" : "s") : "");
            // Without a count, the row shows an estimate from the loops' area, marked with ≈ so it
            // is not read as counted.
            if (sp != null && t.Loops != null) return pat + " · ≈ " + LayCount.EstimatePieces(sp, LayCount.AreaMm2(t.Loops)).ToString("N0", Inv) + " pieces";
            return pat;
        }

        // ---- the mix ----
        // the start tiles and the colour each gives, built for the floor, start and mix on
        // screen and kept while those hold, so a redraw with nothing changed solves nothing
        void EnsureMixTiles()
        {
            if (_spec == null || _loops == null || _loops.Count == 0) { _mixTiles = null; _mixIdx = null; return; }
            // The key holds everything the tiles depend on: pattern, start origin and angle with
            // round-trip text, the loops object's identity and the written mix; any change to one
            // rebuilds the tiles.
            string key = string.Join("|", new string[] {
                LayPattern.PatName(_spec),
                _place.O.X.ToString("R", Inv), _place.O.Y.ToString("R", Inv), _place.AngleDeg.ToString("R", Inv),
                RuntimeHelpersHash(_loops),
                _mix != null ? string.Join(";", LayMix.Write(_mix).ToArray()) : "one" });
            if (key == _mixKey) return;
            _mixKey = key; _mixTiles = null; _mixIdx = null;
            // Over 20000 estimated pieces, or when the count was only estimated, the tiles are not
            // built; callers then see no tiles, and MixCounts falls back to shares.
            _mixOver = _estPieces > 20000 || _estimated;      // too many tiles to colour one by one
            if (_mixOver) return;
            List<LayCount.Piece> pieces = LayCount.Classify(_loops, _spec, _place);
            _mixTiles = pieces.Select(pc => pc.Tile).ToList();
            // With no mix every tile gets colour 0, since a new int array holds zeros.
            _mixIdx = _mix == null ? new int[_mixTiles.Count]
                    : LayMix.Assign(_mixTiles.Select(q => LayMix.Centre(q)).ToList(),
                                    _spec.IsSet ? pieces.Select(pc => pc.Role).ToList() : null,
                                    _mix, _spec.L, _spec.W);
        }

        // the loops' own identity, so the same loops give the same key
        static string RuntimeHelpersHash(object o)
        {
            // The identity hash follows the list object, not its points, so a new list with the
            // same points gives a new key and an edited list in place keeps the old one.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o).ToString(CultureInfo.InvariantCulture);
        }

        // what the variant carries for Prints As, read once
        string PrintsStored
        {
            get
            {
                // The value is read once per window; a failed read stores an empty string, so it
                // is not retried on every draw.
                if (_printsStored == null)
                {
                    try { _printsStored = _t == null ? "" : Db.GetVariantPrintsAs(_t.BlockId, _t.VariantKey ?? ""); }
                    catch (Exception ex) { Fault.Note("LayWindow — the variant's Prints As was not read", ex); _printsStored = ""; }
                }
                return _printsStored;
            }
        }

        // Draw: each colour of the mix filled the way it prints
        bool DrawPrints(Geometry area)
        {
            List<ItemColour> cols = Colours;
            // Colours are filled only once a count exists and no drag is running, so dragging
            // stays light, and only when the mix has at least two colours.
            if (_view != "draw" || _mix == null || cols.Count < 2 || _c == null || _dragMode != null) return false;
            EnsureMixTiles();
            if (_mixTiles == null) return false;
            List<KeyValuePair<ItemColour, string>> looks = PrintsAs.Resolve(cols, PrintsStored);
            for (int k = 0; k < looks.Count; k++)
            {
                Brush fill = PrintsAsLook.Fill(looks[k].Value, 6);
                if (fill == null) continue;
                // The loop index is copied so each filter compares against its own colour.
                int kk = k;
                List<IList<LayPt>> tiles = _mixTiles.Where((q, i) => _mixIdx[i] == kk).Select(q => (IList<LayPt>)q).ToList();
                if (tiles.Count > 0) Stage.Children.Add(new Path { Data = Polys(tiles), Fill = fill, Clip = area });
            }
            return true;
        }

        // Present: each colour of the mix in its own colour
        bool DrawColours(Geometry area)
        {
            List<ItemColour> cols = Colours;
            if (_view != "pres" || cols.Count == 0 || _c == null || _dragMode != null) return false;
            EnsureMixTiles();
            if (_mixTiles == null) return false;
            for (int k = 0; k < cols.Count; k++)
            {
                int kk = k;
                List<IList<LayPt>> tiles = _mixTiles.Where((q, i) => _mixIdx[i] == kk).Select(q => (IList<LayPt>)q).ToList();
                if (tiles.Count == 0) continue;
                Stage.Children.Add(new Path { Data = Polys(tiles), Fill = Hex(cols[k].Hex, PArea), Clip = area });
            }
            return true;
        }

        // the pieces per colour: counted from the tiles, or shared out by the mix when there are none
        long[] MixCounts(out bool approx)
        {
            approx = false;
            if (_mix == null || _c == null) return null;
            EnsureMixTiles();
            if (_mixTiles != null && _mixIdx != null) return LayMix.CountBy(_mixIdx, _mix.Shares.Count);
            approx = true;
            // Without tiles the counted total is shared by the mix weights, and the line marks
            // each figure with ≈.
            return LayMix.ByShares(_c.Pieces, LayMix.Weights(_mix.Shares));
        }

        string MixLine()
        {
            bool approx;
            long[] counts = MixCounts(out approx);
            if (counts == null) return "";
            List<ItemColour> cols = Colours;
            // The total is held at least 1, so an all-zero count gives 0.0 % and not a division by
            // zero.
            long total = Math.Max(1L, counts.Sum());
            List<string> parts = new List<string>();
            for (int k = 0; k < counts.Length && k < cols.Count; k++)
                parts.Add(cols[k].Name + " " + (approx ? "≈ " : "") + counts[k].ToString("N0", Inv) + " pcs " + (100.0 * counts[k] / total).ToString("0.0", Inv) + " %");
            return "\n" + string.Join(" · ", parts.ToArray()) + " — one schedule row, with the pieces per colour";
        }

        string MixFoot()
        {
            if (_mix == null) return "";
            List<ItemColour> cols = Colours;
            // A share with no matching colour shows as "?", so a mix longer than the colour list
            // still prints.
            return " · " + string.Join(" · ", _mix.Shares.Select((m, k) => (k < cols.Count ? cols[k].Name : "?") + " " + m.Share.ToString()).ToArray());
        }
    }
}
