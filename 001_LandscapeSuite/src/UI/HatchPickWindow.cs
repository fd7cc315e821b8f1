using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Pick a Hatch. The pool (every pattern your library holds, with AutoCAD's own
    /// behind it) is the LEFT column. SELECTING a tile runs the preview on the RIGHT
    /// and changes nothing yet: a patch of the pick drawn over the variant's other
    /// plan hatch (Overlay over Background, Section alone), its size / angle /
    /// transparency boxes, and what the slot was. "Use as …" keeps it; the
    /// "All n variants of …" checkbox covers the whole item. Cancel changes nothing.
    /// </summary>
    public partial class HatchPickWindow : Window
    {
        // Named ONCE, shared by every caller and by the pool's own headers.
        public const string Background = "Background Hatch";
        public const string Overlay    = "Overlay Hatch";
        public const string Section    = "Section Hatch";
        public const string PlantSlot  = "Plant Hatch";

        internal const double PaperView = 40d;

        private readonly string _slot;                    // Background / Overlay / Section — the title's word
        private readonly string _what;                    // "the item's Background Hatch", used in the card's words
        private readonly int    _slotIx;                  // 0 Background, 1 Overlay, 2 Section
        private readonly PatternPool _pool;
        private List<AllocatedHatch> _others;             // the variant's other slots' hatches, as they stand now
        private readonly string _current;                 // the slot's pattern, so the pool shows it as applied

        private string _pairBlock;
        private string _pairVk;
        private List<HatchPickRules.Pair> _pairs;
        private bool _plantMode;
        private string _plantName = "";
        private bool _card;
        private AllocatedHatch _now;
        private AllocatedHatch _was;
        private string _cardPattern;
        private double _paper;
        private bool _paperTyped;
        private double _module;
        private int _cTransp;
        private bool _paperSlot;
        private double _den = 1d;
        private TextBox _sizeBox;
        private bool _cWheeling;
        private int _allN;
        private string _allItem;
        private TextBlock _modelLine;
        private TextBlock _autoLink;

        /// <summary>The hatch the dialog chose; it has already joined the library if it
        /// came from AutoCAD. Clear sets Chosen to null and Cleared to true: the caller
        /// then saves a blank slot instead of leaving the variant's old hatch in force.</summary>
        public CategorySymbol Chosen { get; private set; }
        public bool Cleared { get; private set; }

        private bool _addMode;
        public bool JoinedLibrary { get; private set; }

        /// <summary>Add to the Library with nothing waiting to be hatched: pick one of
        /// AutoCAD's patterns and it joins the library. Returns the pattern added, or
        /// null when none.</summary>
        public static CategorySymbol AddFromAutoCad(System.Windows.Window owner)
        {
            // Add mode passes a current pattern of null, so no tile shows as applied.
            var w = new HatchPickWindow("Hatch", "", "Pick a pattern AutoCAD ships. It joins your hatch library under its own name.", null);
            w._addMode = true;
            w._card = false;                      // no place, no size, no card: the AutoCad tab, the pool, Add
            w._pool.ShowSource = false;           // Plant / Building / Outside / Your Library: there is NO library to pick from here
            w.UseBtn.Content = "Add to the Library";
            w.Title = "Pick a Hatch  |  From AutoCAD";
            w.CodeText.Text = "";
            // Setting the owner can throw when the owner window is not shown yet, and the dialog
            // opens without one.
            if (owner != null) { try { w.Owner = owner; } catch { } }
            return w.ShowDialog() == true ? w.Chosen : null;
        }

        public HatchPickWindow(string slot, string what, string ask, string current)
        {
            InitializeComponent();
            Hn.WheelFollowsCursor(this);

            _slot    = SlotName(slot);
            _slotIx  = SlotIndex(_slot);
            _what    = what ?? "";
            _current = current;

            try
            {
                // The AutoCAD main window is set as the owner, so the dialog stays above the
                // drawing. When AutoCAD is not there, it opens on its own.
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }

            Title = CardTitle(_slot, _what);
            AskText.Text = string.IsNullOrEmpty(ask)
                ? (_what.Length == 0 ? "Pick its " + _slot + "." : "Pick the " + _slot + " for " + _what + ".")
                : ask;
            CodeText.Text = _what;
            ItemText.Text = "";
            ItemSep.Visibility = Visibility.Collapsed;
            UseBtn.Content = Act();

            // The current pattern is handed to the pool before filling, so its tile is marked as
            // applied.
            _pool = new PatternPool(this, true, 132) { Current = current };
            _pool.Picked    += OnPicked;
            _pool.Activated += p => Use_Click(null, null);
            _pool.Refused   += p => Say(p.Name + " is greyed: " + p.Grey + ".", true);
            _pool.Greyer    = p => GreyOf(p);
            PoolHost.Child = _pool;

            // Enter is ONLY "use"; Cancel changes nothing.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Return && _pool.Selected != null) { Use_Click(null, null); e.Handled = true; } };

            // The pool fills only once the window has loaded. With nothing selected, the
            // empty-state text still runs once, so the footer is never blank.
            Loaded += (s, e) => { if (_addMode) _pool.ShowAutoCad(true); else _pool.Fill(); if (_pool.Selected == null) OnPicked(null); _pool.FocusFind(); };

            // Plain and plant dialogs open as a card right away. Add mode sets the card off again
            // after building.
            ForCardSlot(null, null);        // the card's plan is open from the first moment
        }

        // ===================================================== the card

        /// <summary>Pick a Background/Overlay/Section hatch for one VARIANT, as a
        /// card: reads the variant's other slots, names the item, opens the card on
        /// the slot's current hatch and records the variant's look-alike pairs.</summary>
        public HatchPickWindow ForVariant(BlockDef def, string vk)
        {
            if (def == null) return this;
            try { _others = Db.GetBlockHatches(def.Id, vk ?? ""); }
            catch (Exception e) { Fault.Note("HatchPickWindow — the variant's other hatches were not read", e); }
            ItemText.Text = def.Name ?? "";
            ItemSep.Visibility = string.IsNullOrEmpty(def.Name) ? Visibility.Collapsed : Visibility.Visible;
            // Only a slot that holds a pattern opens the card as a current hatch; an empty entry
            // counts as no hatch.
            var w = _others == null ? null : _others.FirstOrDefault(a => a != null && a.Slot == _slotIx && !string.IsNullOrEmpty(a.Pattern));
            // ForCardSlot runs again here, so the title, the button and the paper-slot state catch
            // up with the variant's current hatch.
            ForCardSlot(w, w);
            ForPair(def.Id, vk);
            return this;
        }

        /// <summary>The place's other slots — they decide whether the Overlay may
        /// open ("Overlay sits on a Background"), and the preview draws them.</summary>
        public HatchPickWindow WearingWith(IEnumerable<AllocatedHatch> others, string itemName)
        {
            _others = others == null ? null : new List<AllocatedHatch>(others);
            ItemText.Text = itemName ?? "";
            ItemSep.Visibility = string.IsNullOrEmpty(itemName) ? Visibility.Collapsed : Visibility.Visible;
            return this;
        }

        /// <summary>The project's hatch pairs, each named by its variant code; items
        /// under the softscape categories are left out.</summary>
        internal static Func<List<HatchPickRules.Pair>> ReadPairs = DefaultPairs;
        private static List<HatchPickRules.Pair> DefaultPairs()
        {
            var relaxed = new List<HatchPickRules.Pair>();
            List<Category> cats = null; try { cats = Db.Library.Categories(); } catch { cats = null; }
            foreach (var p0 in Db.ProjectHatchPairs())
            {
                BlockDef h = null; try { h = Db.BlockJobFirst(p0.BlockId); } catch { h = null; }
                if (h == null) continue;
                // When the categories cannot be read, nothing is left out.
                if (cats != null && PlantHatchPick.UnderSoftscape(h.CategoryId, cats)) continue;
                // The code falls back to the item's name, then to empty, when there is no variant
                // code or it cannot be read.
                try { p0.Code = VariantCode.Of(h, p0.VariantKey) ?? h.Name ?? ""; } catch { p0.Code = h.Name ?? ""; }
                relaxed.Add(p0);
            }
            return relaxed;
        }

        /// <summary>Record the ONE look-alike this pick writes from, and regrey the pool.
        /// </summary>
        public HatchPickWindow ForPair(string blockId, string vk)
        {
            _pairBlock = blockId ?? ""; _pairVk = vk ?? "";
            // A failed read leaves the pairs null, so no pattern greys as a look-alike.
            try { _pairs = ReadPairs != null ? ReadPairs() : null; }
            catch (Exception e) { Fault.Note("HatchPickWindow — the project's pairs were not read; nothing greys as a look-alike", e); _pairs = null; }
            if (_pool != null) _pool.Regrey();
            return this;
        }

        /// <summary>What the other plan slot wears as it stands, else null.</summary>
        private string OtherPlanPattern()
        {
            if (_others == null) return null;
            // Slot 2 maps to 0, but OtherPlanPattern's callers skip the Section slot or check the
            // index first.
            int other = _slotIx == 0 ? 1 : 0;                 // Background ↔ Overlay; never Section
            var w = _others.FirstOrDefault(a => a != null && a.Slot == other && !string.IsNullOrEmpty(a.Pattern));
            return w == null ? null : w.Pattern;
        }
        /// <summary>What greys a pattern, and why, named to the user. Nothing greys
        /// when adding a pattern or for the Section slot; a plant's pick follows the
        /// plant rule; an Overlay with no Background to sit on greys at once.</summary>
        private void GreyOf(PatternPool.Pick p)
        {
            if (p == null) return;
            p.Grey = null;
            if (_addMode || _slotIx == 2) return;                 // adding a pattern, or the Section slot: nothing greys
            // In plant mode AutoCAD's patterns never grey. A library pattern greys by the plant
            // rule, based on which plants already use it.
            if (_plantMode) { p.Grey = p.FromAutoCad ? null : HatchPickRules.PlantWhy(p.WornBy); return; }
            // Overlay sits on a Background: with no Background, EVERY overlay greys at once.
            if (_slotIx == 1 && !HatchPickRules.OverlayMayOpen(OtherPlanPattern()))
            { p.Grey = "pick a Background first"; return; }
            p.Grey = HatchPickRules.Why(_slotIx, p.Pattern, OtherPlanPattern(), _pairBlock, _pairVk, _pairs);
        }

        public bool ForAPlant { get { return _plantMode; } }

        /// <summary>The card for a plant's own hatch: the plant's shelf in the pool, the
        /// plant's current hatch as what it was.</summary>
        public HatchPickWindow ForPlant(string plantName, string shelf, IList<CategorySymbol> offered, IDictionary<string, List<string>> wornBy, ICollection<string> projectOwn, AllocatedHatch was, string wearsId, string ask)
        {
            _plantMode = true;
            ForCardSlot(was, was);
            _plantName = plantName ?? "";
            _pool.UsePlantShelf(shelf, offered, wornBy, projectOwn);
            _pool.CurrentId = wearsId;
            Title = PlantHatchPick.Title(_plantName, PlantSlot);
            AskText.Text = string.IsNullOrEmpty(ask) ? "Pick the Plant Hatch for " + _plantName + ". A plant's hatch is its own." : ask;
            ItemText.Text = shelf ?? "";
            CodeText.Text = "";
            ItemSep.Visibility = Visibility.Collapsed;
            UseBtn.Content = "Use as Plant Hatch";
            return this;
        }

        internal HatchPickWindow UseLibrary(IList<CategorySymbol> syms)
        {
            _pool.UsePlantShelf("Your Library", syms, null, null);
            return this;
        }

        internal string FirstTab { get { return _pool.LibraryLabel; } }
        internal IList<PatternPool.Pick> FirstTabPicks { get { return _pool.LibraryPicks; } }
        internal void PickTile(PatternPool.Pick p) { _pool.Select(p); }
        internal void PressUse() { Use_Click(null, null); }

        /// <summary>The size box typed from outside: paper mm on a paper slot, else the scale.</summary>
        internal void TypeSize(double v)
        {
            // On a paper slot the value is clamped and becomes a typed size; otherwise it sets the
            // scale as given, with no check.
            if (_paperSlot) { _paper = HatchPaper.Clamp(v); _paperTyped = true; }
            else _cScale = v;
            if (_sizeBox != null)
            {
                // The same guard as the wheel: setting the box text would otherwise fire its
                // handler and run the typed path once more.
                _cWheeling = true;
                try { _sizeBox.Text = Fmt(_paperSlot ? _paper : _cScale, "0.##"); }
                finally { _cWheeling = false; }
            }
            CardRedraw();
        }

        /// <summary>The slot's name as the dialog says it: Section, Plant, Top/Overlay
        /// and Base/Background are recognised anywhere in the word; blank is Background.</summary>
        public static string SlotName(string slot)
        {
            var s = (slot ?? "").Trim();
            // A blank or null slot reads as Background.
            if (s.Length == 0) return Background;
            // Section is tested before the others, so a word holding both Section and Base gives
            // Section.
            if (s.IndexOf("Section", StringComparison.OrdinalIgnoreCase) >= 0) return Section;
            if (s.IndexOf("Plant", StringComparison.OrdinalIgnoreCase) >= 0) return PlantSlot;
            if (s.IndexOf("Top", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Overlay", StringComparison.OrdinalIgnoreCase) >= 0) return Overlay;
            if (s.IndexOf("Base", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("Background", StringComparison.OrdinalIgnoreCase) >= 0) return Background;
            // Any other word is title-cased as it stands and is then treated as index 0 by
            // SlotIndex.
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant());
        }

        private static int SlotIndex(string slot)
        {
            if (slot == Overlay) return 1;
            if (slot == Section) return 2;
            return 0;
        }

        private string Act()
        {
            return _addMode ? "Add to the Library" : "Use as " + (_plantMode ? PlantSlot : _slot);
        }

        private Brush B(string key) { return (Brush)FindResource(key); }

        /// <summary>A tile picked: the card when there is one, else the plain add-to-library view.</summary>
        private void OnPicked(PatternPool.Pick p)
        {
            if (_card) { CardPicked(p); return; }
            UseBtn.IsEnabled = p != null;
            FactsHost.Child = null;
            UsersHost.Children.Clear();
            WearPic.Child = null;
            WearHead.Text = "The Pick";
            if (p == null)
            {
                WearNote.Text = "Click a pattern to see it here at the size it will draw.";
                Say("Pick one of AutoCAD's patterns. " + Act() + " adds it to your hatch library.", false);
                return;
            }
            // The add view has no card scale, so it previews at the library scale, or 1 when there
            // is none.
            double scale = p.Sym != null && p.Sym.HatchScale > 0d ? p.Sym.HatchScale : 1d;
            try { WearPic.Child = PatternPool.WearStage(p.Pattern, scale, 0d, _slotIx, null); }
            catch (Exception e) { Fault.Note("HatchPickWindow — the 1 m patch was not drawn", e); }
            WearNote.Text = p.Name + ", at the size it will draw.";
            var g = Hn.Table(this, 92);
            Hn.Row(this, g, "Pattern", p.Name == p.Pattern ? p.Pattern : p.Name + "  ·  " + p.Pattern);
            FactsHost.Child = g;
            Say(p.Pattern + " picked. Add to the Library keeps it in your hatch library. Cancel changes nothing.", false);
        }

        private void Say(string s, bool bad)
        {
            FootLine.Text = s ?? "";
            StateDot.Fill = B(bad ? "HnAmber" : "HnOk");
        }

        /// <summary>The repeat's size on the sheet in mm: the typed one, else Auto's.
        /// 0 when the slot is not a paper slot or the pattern's repeat is unknown.</summary>
        internal double PaperFor(string pattern)
        {
            if (!_paperSlot) return 0d;
            // A pattern with no known repeat has no paper size; the card then shows and keeps its
            // plain scale.
            if (Repeat(pattern) <= 0d) return 0d;
            if (_paperTyped && _paper > 0d) return _paper;
            // Under Auto the size comes from the pattern's shape, the module, the plot scale and
            // plant mode, so it can differ from one pattern to the next.
            return HatchPaper.AutoMm(HatchPaper.ShapeOf != null ? HatchPaper.ShapeOf(pattern) : null, _module, _den, _plantMode);
        }

        internal bool PaperAuto { get { return !_paperTyped; } }

        internal void BackToAuto()
        {
            _paperTyped = false;
            _paper = 0d;
            // Rebuilding the card puts the box back to Auto's size; without the rebuild the typed
            // value would still show.
            if (_card) CardPicked(_pool != null ? _pool.Selected : null);
            CardRedraw();
        }

        public HatchPickWindow ForModule(double moduleMm)
        {
            // Zero or negative means no module, which lets ForCardSlot take the one stored with
            // the slot.
            _module = moduleMm > 0d ? moduleMm : 0d;
            return this;
        }

        /// <summary>The pattern's repeat: its shape's, else its period.</summary>
        private static double Repeat(string pattern)
        {
            try
            {
                var shape = HatchPaper.ShapeOf != null ? HatchPaper.ShapeOf(pattern) : null;
                // A shape repeat is preferred when above 0; otherwise, or when the shape lookup
                // throws, the pattern's period is used.
                if (shape != null && shape.Repeat > 0d) return shape.Repeat;
            }
            catch { }
            return Period(pattern);
        }

        public double PickScale
        {
            get
            {
                if (!_paperSlot || Chosen == null) return _cScale;
                // A paper slot reports the scale worked out from the paper size and the repeat.
                // When that comes out at 0, it falls back to the card's scale.
                double s = HatchPaper.AnnoScale(PaperFor(Chosen.HatchPattern), Repeat(Chosen.HatchPattern));
                return s > 0d ? s : _cScale;
            }
        }
        public double PickAngle { get { return _cAngle; } }
        /// <summary>
        /// The Section slot never carries transparency, whatever was typed.
        /// </summary>
        public int PickTransparency { get { return _slotIx != 2 ? _cTransp : 0; } }

        public HatchPickWindow ForCardSlot(AllocatedHatch now, AllocatedHatch was)
        {
            _card     = true;
            _now      = now != null && !string.IsNullOrEmpty(now.Pattern) ? now : null;
            _was      = was != null && !string.IsNullOrEmpty(was.Pattern) ? was : null;
            _cScale   = _now != null && _now.Scale > 0d ? _now.Scale : 1d;
            _cAngle   = _now != null ? _now.Angle : 0d;
            _cTransp  = _now != null ? _now.Transparency : 0;
            _cardPattern = _now == null ? null : _now.Pattern;
            // Background and Overlay are sized on the sheet; Section is not.
            _paperSlot = _slotIx != 2;
            PatchWord.Text = _paperSlot ? HatchPickWindow.PaperView.ToString("0", CultureInfo.InvariantCulture) + " mm of the sheet" : "1 m patch";
            // A stored paper size counts as typed only when it is above 0.
            _paperTyped = _now != null && _now.PaperTyped && _now.PaperMm > 0d;
            _paper      = _paperTyped ? _now.PaperMm : 0d;
            // The caller's module wins; the stored one is used only when none was given.
            if (_module <= 0d && _now != null) _module = _now.ModuleMm;        // the caller's own, else the one stored with the slot
            // A plot scale that fails to read counts as 1:1.
            try { _den = ReadDen != null ? ReadDen() : 1d; } catch { _den = 1d; }
            if (!_plantMode) Title = CardTitle(_slot, _what);
            UseBtn.Content = Act();
            HookScaleWheel();
            return this;
        }
        /// <summary>Ctrl + Wheel with the cursor over the patch steps its size: paper
        /// mm on a paper slot, the scale otherwise.</summary>
        private bool _wheelHooked;
        private void HookScaleWheel()
        {
            // The wheel is hooked once only, since ForCardSlot runs from the constructor and can
            // run again from ForVariant or ForPlant.
            if (_wheelHooked) return;
            _wheelHooked = true;
            Hn.CtrlWheel(WearPic, (up, e) =>
            {
                // Returning false leaves the wheel event unhandled, so with no card or no pick the
                // patch scrolls as usual.
                if (!_card || _pool == null || _pool.Selected == null) return false;
                if (_paperSlot)
                {
                    // The step starts from the size in force, typed or Auto, so the first wheel
                    // turn under Auto moves on from what is shown and does not jump from 0. The
                    // result is clamped and becomes a typed size.
                    _paper = HatchPaper.Clamp(Hn.ScaleStep(PaperFor(_pool.Selected.Pattern), up, 0.2, 50d));
                    _paperTyped = true;
                }
                else _cScale = Hn.ScaleStep(_cScale, up, 0.0001, 100000d);
                if (_sizeBox != null)
                {
                    // The flag makes the box's text handler ignore this write, so the size the
                    // wheel set is not parsed back and clamped a second time.
                    _cWheeling = true;
                    try { _sizeBox.Text = _paperSlot ? HatchPickWindow.Fmt(_paper, "0.##") : HatchPickWindow.Fmt(_cScale, "0.######"); if (_autoLink != null && _paperSlot) _autoLink.Visibility = Visibility.Visible; }
                    finally { _cWheeling = false; }
                }
                CardRedraw();
                return true;
            });
        }
        public bool ForAllVariants { get { return AllVariantsBox.Visibility == Visibility.Visible ? AllVariantsBox.IsChecked == true : false; } }
        /// <summary>The one hatch of an item, set on all its variants at once — the
        /// "All n" checkbox, shown only when the item has two variants or more.</summary>
        public HatchPickWindow OfferAllVariants(string itemName, int n)
        {
            _allN = n; _allItem = itemName ?? "";
            // With fewer than two variants the box stays hidden, so ForAllVariants reads false.
            if (n < 2) { AllVariantsBox.Visibility = Visibility.Collapsed; return this; }
            AllVariantsBox.Content = "Use for All Variants of " + _allItem + " (" + n + ")";
            AllVariantsBox.Visibility = Visibility.Visible;
            // These handlers are added on every call, so more than one call redraws the card more
            // than once.
            AllVariantsBox.Checked += (s, e) => { if (_card) CardRedraw(); };
            AllVariantsBox.Unchecked += (s, e) => { if (_card) CardRedraw(); };
            return this;
        }
        public static string CardTitle(string slot, string what)
        {
            return "Pick a Hatch  |  " + SlotName(slot) + (string.IsNullOrEmpty(what) ? "" : "  ·  " + what);
        }
        private static string Fmt(double d, string f) { return d.ToString(f, CultureInfo.InvariantCulture); }
        /// <summary>'Tile_Base at 0.38, 15°' — or 'none'.</summary>
        public static string HatchWords(string pattern, double scale, double angle)
        {
            if (string.IsNullOrEmpty(pattern)) return "none";
            // A scale of 0 or less is shown as 1. An angle within 1e-9 of 0 is left out, so "X at
            // 0.5" has no degrees.
            return pattern + " at " + Fmt(scale > 0d ? scale : 1d, "0.####") + (Math.Abs(angle) > 1e-9 ? ", " + Fmt(angle, "0.#") + "°" : "");
        }
        /// <summary>What the slot was, for the card's WAS row: a typed paper size, Auto
        /// for a plan slot, else the pattern's scale.</summary>
        public static string WasWords(AllocatedHatch a)
        {
            if (a == null || string.IsNullOrEmpty(a.Pattern)) return "none";
            if (a.PaperTyped && a.PaperMm > 0d) return a.Pattern + "  ·  " + HatchPickWindow.Fmt(a.PaperMm, "0.##") + " mm  ·  " + HatchPickWindow.Fmt(a.Angle, "0.#") + "°";
            // A plan slot without a typed size is sized by Auto, so its scale means nothing to the
            // user and is not shown.
            if (a.Slot != 2) return a.Pattern + "  ·  Auto  ·  " + HatchPickWindow.Fmt(a.Angle, "0.#") + "°";
            return HatchWords(a.Pattern, a.Scale, a.Angle);
        }
        /// <summary>Would Use as … change this slot at all? The same pattern at the
        /// same scale, angle and transparency does not. A slot with nothing in it
        /// takes anything at all.</summary>
        public static bool CardChanges(AllocatedHatch now, string pattern, double scale, double angle, int transp)
        {
            // A blank pattern is never a change, so Use can never write an empty pattern through
            // this test.
            if (string.IsNullOrEmpty(pattern)) return false;
            if (now == null || string.IsNullOrEmpty(now.Pattern)) return true;
            if (!string.Equals(now.Pattern, pattern, StringComparison.OrdinalIgnoreCase)) return true;
            // A stored scale of 0 or less counts as 1, the same default the card starts from, so
            // an unset scale does not look like a change.
            if (Math.Abs((now.Scale > 0d ? now.Scale : 1d) - scale) > 1e-9) return true;
            if (Math.Abs(now.Angle - angle) > 1e-9) return true;
            return now.Transparency != transp;
        }
        /// <summary>The PAPER-size form: with a typed paper size the paper size, not
        /// the scale, decides.</summary>
        public static bool CardChanges(AllocatedHatch now, string pattern, double scale, double angle, int transp, double paperMm)
        {
            if (string.IsNullOrEmpty(pattern)) return false;
            if (paperMm > 0d)
            {
                // With a typed paper size the scale is left out: the scale follows from the paper
                // size, so comparing it would flag a change that is not there.
                if (now == null || string.IsNullOrEmpty(now.Pattern)) return true;
                return !string.Equals(now.Pattern, pattern, StringComparison.OrdinalIgnoreCase)
                    || Math.Abs(now.PaperMm - paperMm) > 1e-9
                    || Math.Abs(now.Angle - angle) > 1e-9
                    || now.Transparency != transp;
            }
            return CardChanges(now, pattern, scale, angle, transp);
        }
        private bool Changes(PatternPool.Pick p)
        {
            if (p == null) return false;
            // The paper rule applies only when the pattern's repeat is known; otherwise the scale
            // decides, as on a Section slot.
            if (_paperSlot && Repeat(p.Pattern) > 0d)
            {
                // PAPER mode: the page size is the size. Same pattern alone is NOT a
                // change — the same pattern at a different typed size is one.
                if (_now == null || string.IsNullOrEmpty(_now.Pattern) || !string.Equals(_now.Pattern, p.Pattern, StringComparison.OrdinalIgnoreCase)) return true;
                // Going between a typed size and Auto is a change even when the millimetres happen
                // to agree.
                if ((_now.PaperTyped && _now.PaperMm > 0d) != _paperTyped) return true;
                // The typed size is compared only when one is typed now; under Auto the stored
                // millimetres do not count.
                if (_paperTyped && Math.Abs(_now.PaperMm - _paper) > 1e-9) return true;
                if (Math.Abs(_now.Angle - _cAngle) > 1e-9) return true;
                return _now.Transparency != PickTranspFor();
            }
            // The paperMm of 0 sends this to the scale form on purpose, so a stored paper size
            // plays no part here.
            return CardChanges(_now, p.Pattern, _cScale, _cAngle, PickTranspFor(), 0d);
        }
        private int PickTranspFor() { return _slotIx == 2 ? 0 : _cTransp; }
        private void CardPicked(PatternPool.Pick p)
        {
            FactsHost.Child = null;
            UsersHost.Children.Clear();
            WearHead.Text = _plantMode ? "On the Bed" : (_what.Length == 0 ? "The Pick" : "On " + _what);
            // A NEW pattern starts at its reading scale — but a pattern that was
            // ALREADY on this slot keeps the slot's own scale (reverting to a
            // remembered tile while picking shouldn't snap the scale to the
            // pattern's base).
            if (p != null && !string.Equals(_cardPattern ?? "", p.Pattern ?? "", StringComparison.OrdinalIgnoreCase))
            {
                // The slot's own pattern picked again takes back the stored scale, and 0 or less
                // counts as 1.
                if (_now != null && string.Equals(_now.Pattern, p.Pattern, StringComparison.OrdinalIgnoreCase)) _cScale = _now.Scale > 0d ? _now.Scale : 1d;
                else _cScale = p.Sym != null && p.Sym.HatchScale > 0d ? p.Sym.HatchScale : 1d;
                _cardPattern = p.Pattern;
            }
            var g = Hn.Table(this, 92);
            Hn.Row(this, g, "Pattern", p == null ? "pick one on the left" : (p.Name == p.Pattern ? p.Pattern : p.Name + "  ·  " + p.Pattern));
            _sizeBox = null; _modelLine = null;
            if (p != null)
            {
                if (_paperSlot)
                {
                    var w = new StackPanel();
                    var line = new StackPanel { Orientation = Orientation.Horizontal };
                    // A value that fails to parse or is 0 or less is ignored, and the last good
                    // size stays in force. A good value turns Auto off and shows the link back to
                    // Auto.
                    line.Children.Add(CardBox(Fmt(PaperFor(p.Pattern), "0.##"), "mm on paper", s => { if (_cWheeling) return; double v; if (Num(s, out v) && v > 0d) { _paper = HatchPaper.Clamp(v); _paperTyped = true; if (_autoLink != null) _autoLink.Visibility = Visibility.Visible; CardRedraw(); } },
                        tb => { _sizeBox = tb; tb.ToolTip = "One repeat of the pattern on the sheet, in paper mm. Auto: simple lines " + Fmt(HatchPaper.Default(_plantMode), "0.##") + " mm, motifs " + Fmt(HatchPaper.MotifMm(), "0.##") + " mm, the slab's own size when it prints 5–10 mm. Typing a size overrides Auto. Ctrl + Wheel: Scale on the patch"; }));
                    _autoLink = new TextBlock { Text = "↺ Auto", FontSize = 11.5, Foreground = B("HnLit"), Cursor = Cursors.Hand, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                        Visibility = _paperTyped ? Visibility.Visible : Visibility.Collapsed,
                        ToolTip = "Back to Auto: one repeat at a readable size, from the pattern and the slab" };
                    _autoLink.MouseLeftButtonUp += (o, e) => { e.Handled = true; BackToAuto(); };
                    line.Children.Add(_autoLink);
                    w.Children.Add(line);
                    _modelLine = new TextBlock { FontSize = 10, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
                    w.Children.Add(_modelLine);
                    Hn.RowCell(this, g, "Size", w);
                }
                else
                {
                    Hn.RowCell(this, g, "Size", CardBox(Fmt(_cScale, "0.####"), "scale",
                        s => { if (_cWheeling) return; double v; if (Num(s, out v) && v > 0d) { _cScale = v; CardRedraw(); } },
                        tb => { _sizeBox = tb; tb.ToolTip = "The section's own scale (its drawing is at the section's 1:20 or 1:10). Ctrl + Wheel: Scale on the patch"; }));
                }
                // The angle takes any number, negatives and values past 360 included, and passes
                // it on as typed.
                Hn.RowCell(this, g, "Angle", CardBox(Fmt(_cAngle, "0.#"), "°", s => { double v; if (Num(s, out v)) { _cAngle = v; CardRedraw(); } }));
                if (_slotIx != 2)
                    Hn.RowCell(this, g, "Transparency", CardBox(_cTransp.ToString(CultureInfo.InvariantCulture), "%", s => { double v; if (Num(s, out v)) { _cTransp = (int)Math.Max(0, Math.Min(90, v)); CardRedraw(); } }));
            }
            Hn.Row(this, g, "Was", WasWords(_was), true);
            if (p != null)
            {
                if (_plantMode)
                    Hn.Row(this, g, "Used By", p.FromAutoCad ? "not in your library yet" : (p.WornBy.Count == 0 ? "only this plant" : PlantHatchPick.UsedByWords(p.WornBy)), false, p.FromAutoCad ? null : (p.WornBy.Count > 0 ? "amber" : "ok"));
                else
                    Hn.Row(this, g, "Used By", p.FromAutoCad ? "not in your library yet" : (p.Users.Count == 0 ? "nothing else on this project" : string.Join(", ", p.Users.ToArray())), false, !p.FromAutoCad && p.Users.Count > 0 ? "amber" : null);
            }
            var host = new StackPanel();
            host.Children.Add(g);
            if (_now != null && !_plantMode)
            {
                var clear = Hn.BtnSmall(this, "Clear the " + _slot + "…", ClearIt);
                clear.HorizontalAlignment = HorizontalAlignment.Left;
                clear.Margin = new Thickness(6, 6, 6, 4);
                clear.ToolTip = "Asks first: the variant then has no " + _slot;
                host.Children.Add(clear);
            }
            FactsHost.Child = host;
            CardRedraw();
        }
        private static bool Num(string s, out double d)
        {
            // A trailing degree or percent sign is dropped, and the invariant culture reads "0.5"
            // the same on every locale.
            return double.TryParse((s ?? "").Trim().TrimEnd('°', '%'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
        /// <summary>A value box wearing a unit, as one element for the card's cell.</summary>
        private UIElement CardBox(string text, string unit, Action<string> set, Action<TextBox> keep = null)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            var tb = Hn.Number(Hn.Box(this, text, set));
            tb.Width = 64;
            if (keep != null) keep(tb);
            line.Children.Add(tb);
            if (!string.IsNullOrEmpty(unit))
                line.Children.Add(new TextBlock { Text = unit, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = B("HnInk3") });
            return line;
        }
        private double PaperViewScale(double paperMm, double period)
        {
            if (!(paperMm > 0d) || !(period > 0d)) return 0d;
            // Scales the repeat so the patch shows it at paperMm on a sheet drawn 25 units per
            // paper mm; with both AllocMmPerU and the period at 1, a 5 mm repeat gives 125. Zero,
            // negative or NaN on either side gives 0, and the callers then fall back.
            return paperMm * 25d / (period * HatchScale.AllocMmPerU);
        }
        /// <summary>The slot's scale on ITS OWN terms: a paper slot previews at the
        /// page size the user set (or Auto picked); a metric slot at its exact scale.</summary>
        private double PatchScale(string pattern)
        {
            if (!_paperSlot) return _cScale;
            double p = PaperViewScale(PaperFor(pattern), Repeat(pattern));
            // With no known repeat, the plain scale is brought onto the sheet preview by 25 over
            // the plot denominator. The denominator is held at 1 or more so a missing or zero
            // scale never divides by zero.
            return p > 0d ? p : _cScale * 25d / Math.Max(1d, _den);
        }
        /// <summary>The plan's OTHER hatch, drawn with the picked one as it will
        /// really stand. A paper slot's other slot is drawn at THAT slot's own
        /// effective scale.</summary>
        private List<AllocatedHatch> PatchOthers()
        {
            if (_others == null || _slotIx == 2) return null;
            if (!_paperSlot) return _others;
            var outs = new List<AllocatedHatch>();
            foreach (var a in _others)
            {
                if (a == null) continue;
                // Each other slot is redrawn at its own effective paper size, not at the picked
                // slot's size, so the two hatches stand together as they will print.
                double s = PaperViewScale(HatchPaper.Effective(a, _den, _plantMode), Repeat(a.Pattern));
                // A copy is made so the stored hatch keeps its scale; only the preview's scale
                // changes, and the colour, angle and transparency carry over unchanged.
                outs.Add(new AllocatedHatch { Slot = a.Slot, Pattern = a.Pattern, Angle = a.Angle, Color = a.Color, Transparency = a.Transparency, Scale = s > 0d ? s : (a.Scale > 0d ? a.Scale : 1d) * 25d / Math.Max(1d, _den) });
            }
            return outs;
        }
        private void CardRedraw()
        {
            var p = _pool.Selected;
            WearPic.Child = null;
            if (p == null)
            {
                WearNote.Text = "Click a pattern to see it here at the size it will draw.";
                UseBtn.IsEnabled = false;
                Say(_slotIx == 1 && !_plantMode && !HatchPickRules.OverlayMayOpen(OtherPlanPattern())
                    ? "An Overlay sits on a Background: pick a Background first. Cancel changes nothing."
                    : "Pick a pattern, then " + Act() + ". Cancel changes nothing.", false);
                return;
            }
            double period = Period(p.Pattern);
            if (_modelLine != null)
                _modelLine.Text = period > 0d
                    ? HatchPaper.SheetWords(PaperFor(p.Pattern), !_paperTyped, _den, HatchScale.MmPerU, HatchScale.UnitName)
                    : "its repeat is not known: it draws at its scale " + Fmt(_cScale, "0.####");
            var others = PatchOthers();
            bool changes; bool wall; string paperDesc;
            try
            {
                // The picked slot itself stands on the plan's OTHER hatch: Overlay
                // over Background, Background under Overlay, Section alone.
                var stage = PatternPool.WearStage(p.Pattern, PatchScale(p.Pattern), _cAngle, _slotIx, others, _plantMode ? _cTransp : 0);
                // A paper slot's caption reads in sheet millimetres, at the same 25 units per mm
                // as PaperViewScale.
                if (_paperSlot) { stage.CaptionMmPerU = 25d; stage.CaptionUnit = "mm of the sheet"; }
                WearPic.Child = stage;
            }
            catch (Exception e) { Fault.Note("HatchPickWindow — the 1 m patch was not drawn", e); }
            WearNote.Text = PatchWords(p);
            changes = Changes(p); wall = ForAllVariants;
            // Use stays on with no change when every variant is being set, so this variant can
            // pass its hatch to the rest.
            UseBtn.IsEnabled = changes || wall;
            paperDesc = _paperSlot && period > 0d ? Fmt(PaperFor(p.Pattern), "0.##") + " mm" : "scale " + Fmt(_cScale, "0.####");
            if (!changes && wall) { Say("This variant has it already; " + Act() + " sets it on all " + _allN + " variants of " + _allItem + ". It waits in amber until you Save.", false); return; }
            if (!changes) { Say("Nothing changes yet — pick another pattern, or change its size, angle or transparency.", false); return; }
            if (_plantMode) Say(p.Name + " at " + paperDesc + ". " + Act() + " keeps it; its beds follow, one Ctrl+Z.", false);
            else Say(p.Name + " at " + paperDesc + "." + (p.FromAutoCad ? " It joins your library." : "") + (ForAllVariants ? "  On all " + _allN + " variants of " + _allItem + "." : "") + " " + Act() + " keeps it" + (_what.Length == 0 ? "" : " on " + _what) + " (amber until Save).", false);
        }
        /// <summary>The patch's words, said the way the slot will draw it.</summary>
        private string PatchWords(PatternPool.Pick p)
        {
            if (_plantMode) return p.Name + " at " + (_paperSlot && Period(p.Pattern) > 0d ? Fmt(PaperFor(p.Pattern), "0.##") + " mm on paper" : "its scale") + ", on the bed as it will draw.";
            if (_slotIx == 2) return p.Name + ", the section hatch alone, at its section scale.";
            var under = OtherPlanPattern();
            if (string.IsNullOrEmpty(under)) return p.Name + ", at the size it will draw.";
            return p.Name + (_slotIx == 0 ? " under the Overlay " : " over the Background ") + under + ", at the size it will draw.";
        }
        /// <summary>Clear asks, EVERY time, and names what leaves the drawing.</summary>
        private void ClearIt()
        {
            // Clearing a Background can also take the Overlay, since an Overlay needs a Background
            // to sit on.
            var overlay = _slotIx == 0 && HatchPickRules.ClearingBackgroundTakesOverlay(OtherPlanPattern());
            string head = overlay ? "Clear the Background and Overlay" : "Clear the " + _slot;
            string body = overlay
                ? "An Overlay sits on a Background: clearing the Background clears its Overlay " + OtherPlanPattern() + " too."
                : "The variant then has none.";
            // Declining leaves Cleared and Chosen as they were, and the dialog stays open.
            if (!Ask.Act(this, head, head + "?", body, head, "Keep It", "It waits in amber on the card; nothing is kept until you Save.")) return;
            Cleared = true;
            ClearedOverlayToo = overlay;
            Chosen = null;
            Hn.EndDialog(this, true);
        }
        /// <summary>True when Clear also takes the Overlay (Background only).</summary>
        public bool ClearedOverlayToo { get; private set; }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.EndDialog(this, false);
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            var w = _pool.Selected;
            if (w == null) { Say("Pick a pattern first.", true); return; }
            // The grey is worked out again here, because Enter or a double-click can reach this
            // without a fresh regrey.
            GreyOf(w);
            if (!string.IsNullOrEmpty(w.Grey)) { Say(w.Name + " is greyed: " + w.Grey + ".", true); return; }
            // A card that would change nothing ends with no result, unless every variant is being
            // set.
            if (_card && !Changes(w) && !ForAllVariants) return;        // the level panel's own null contract
            // A tile with no library symbol is treated like an AutoCAD pattern and goes through
            // the library first, so Chosen always points to a library entry.
            if (w.FromAutoCad || w.Sym == null)
            {
                try { Chosen = PatternPool.JoinLibrary(w.Pattern, _plantMode); JoinedLibrary = Chosen != null; }
                catch (Exception ex) { Fault.Note("HatchPickWindow — an AutoCAD pattern did not join the library", ex); Say(w.Pattern + " did not join the library: " + ex.Message, true); return; }
                if (Chosen == null)
                {
                    Fault.Note("HatchPickWindow — " + w.Pattern + " did not join the library", new InvalidOperationException("the library gave nothing back for it"));
                    Say(w.Pattern + " did not join the library: the library gave nothing back for it.", true);
                    return;
                }
            }
            else
            {
                // In add mode a pattern already in the library is refused, so the only way to add
                // one is from AutoCAD.
                if (_addMode) { Say(w.Name + " is already in your library.", true); return; }   // one way in: From AutoCAD
                Chosen = w.Sym;
            }
            Hn.EndDialog(this, true);
        }

        /// <summary>Writes the dialog's verdict onto one variant: a cleared slot, or
        /// the chosen hatch with its scale, angle, transparency and paper size.</summary>
        public void KeepOn(string blockId, string vk)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            // Clearing the Background along with its Overlay also blanks slot 1, the Overlay. Each
            // blank slot is written with scale 1, angle 0, no colour and no transparency.
            if (Cleared) { Db.SetBlockHatch(blockId, vk ?? "", _slotIx, null, 1d, 0d, null, 0); if (ClearedOverlayToo) Db.SetBlockHatch(blockId, vk ?? "", 1, null, 1d, 0d, null, 0); return; }   // the level panel's clear rule
            // Nothing chosen and nothing cleared, as after Cancel, leaves the variant untouched.
            if (Chosen == null) return;
            // The variant's existing hatch colour is handed straight on so
            // SetBlockHatch keeps it — a NEW pick only chooses the pattern.
            var withColor = _now != null ? _now.Color : null;
            Db.SetBlockHatch(blockId, vk ?? "", _slotIx, Chosen.HatchPattern, PickScale > 0d ? PickScale : 1d, PickAngle, withColor, PickTransparency);
            // The paper size is written after the hatch itself; 0 stands for Auto.
            Db.SetBlockHatchPaper(blockId, vk ?? "", _slotIx, PickPaperMm);
        }

        private double _cScale = 1d;
        private double _cAngle;
        /// <summary>The typed paper size of the pick in mm, or 0 when Auto decides
        /// (or the slot is not a paper slot).</summary>
        public double PickPaperMm { get { return _paperSlot && _paperTyped && Chosen != null && Repeat(Chosen.HatchPattern) > 0d ? _paper : 0d; } }

        internal static Func<double> ReadDen = DefaultDen;
        private static double DefaultDen()
        {
            double den = 0d;
            try { CommandBridge.ReadInDocument((doc, tr) => { string note; den = Ink.PlotDenominatorOf(doc.Database, out note); }); }
            catch (Exception e) { Fault.Note("HatchPickWindow — the drawing's scale was not read; 1:1 is shown", e); }
            // A denominator that is 0 or cannot be read becomes 1, so dividing by it stays safe.
            return den > 0d ? den : 1d;
        }

        internal static Func<string, double> PeriodOfPattern = PatHatch.PeriodOf;
        private static double Period(string pattern)
        {
            // A failed or missing lookup gives 0, which means the repeat is not known.
            try { return PeriodOfPattern != null ? PeriodOfPattern(pattern) : 0d; } catch { return 0d; }
        }
    }
}
