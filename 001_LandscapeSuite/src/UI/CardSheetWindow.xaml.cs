/*
 * Builds the Access part of the card sheet for a hard variant laid as a ramp or a flight of steps.
 * Each size field opens in its own pane, where the variant's own value sits beside what the access
 * profile gives. AccessKind decides whether the part applies at all, and AccessPane reads the
 * field from the part the card is opened at. AccessPaneBody then builds that field's editor. Edits
 * are staged through StageAcc into a draft, and AccessVals lays that draft over the stored values,
 * which are read once and cached in _accVals. The cache is cleared after the shared Properties
 * window saves, so the next read returns the saved sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow : System.Windows.Window
    {
        /// <summary>
        /// Stored ramp and steps sizes of the variant, read lazily by AccessVals and kept until set
        /// back to null. They never hold unsaved edits, which live in the draft.
        /// </summary>
        private Dictionary<string, string> _accVals;
        /// <summary>
        /// Filled as the out value of the same Db.VariantValsOf read that fills _accVals.
        /// </summary>
        private string _accVid;
        private ThisArea _area;
        private Document _areaDoc;
        private bool _areaQueued;
        internal const string LayAsHatch = "Lay as Hatch";
        internal const string LayAtTrueSize = "Lay at True Size";
        private bool _cardLoaded;
        private bool _jobTier;
        private string _cName;
        private string _cDesc;
        private string _cCatId;
        private string _cUnits;
        private Dictionary<string, string> _cProps;
        private Dictionary<string, string> _libProps;
        private string _libDesc;
        private List<BlockSize> _cSizes;
        private List<KeyValuePair<string, string>> _cAttrs;
        private List<string> _cPhotos;
        private bool _cDirty;
        private string _cSaid;
        private CardSnapshot _cOpened;
        private string _rootName;
        private CardFrame _cframe;
        public Action<BlockDef, string> FillRequested;
        private Button _openProjectBtn;
        private string _projectWord;
        private bool _pvSet;
        private bool _patFly;
        private Border _planFrame;
        private UIElement _planInk;
        private string _hvFootSaid;
        private string _fzSel;
        private HardCardBody _hpBody;
        private List<ItemColour> _hpColours;
        private Button _hpSearch;
        private Button _hpMore;
        private Border _hpUnit;
        private bool _hpSame;
        private HardCardBody _hvBody;
        private VariantDraft _hv;
        private VariantChoices _hvChoices;
        private string _hvName;
        private bool _hvRenaming;
        private Button _hvRenameBtn;
        private Button _hvDeleteBtn;
        private string _hvDoor;
        private Dictionary<string, int> _hvShares;
        private bool _hvNewOpen;
        private string _hvLays;
        private string _hvLaysKept;
        private List<VariantBuildUp> _hvBus;
        private Dictionary<string, int> _hvKept;
        private string _hatchTabSig;
        private bool _angleSync;
        private AllocatedHatch _a1;
        private AllocatedHatch _a2;
        private HatchStage _stMerge;
        private HatchStage _st1;
        private HatchStage _st2;
        private HatchStage.Layer _o1;
        private HatchStage.Layer _o2;
        private bool _calibrating;
        private Dictionary<string, string> _kerbVals;
        private string _kerbVid;
        private const string KerbPartPrefix = "kerb:";
        private const string KerbFamilyRow = "family";
        private Button _moreBtn;
        private string _lpView;
        private ContentControl _lpPic;
        private TextBlock _lpGloss;
        private object _lpCodeCtx;
        private bool _lpCodeTried;
        private VariantDraft _draft;
        private VariantDraft _orig;
        private VariantChoices _choices;
        private bool _mkPres;
        private bool _mkSizeOpen;
        private bool _mkPickTop;
        private bool _mkTopAll;
        private Dictionary<string, string> _mkStart;
        private Dictionary<int, string> _mkHatchStart;
        private string _mkSaid;
        private bool _mkSaidBad;
        private string _mkFrom;
        private bool _mkLayersAfter;
        private bool _mkPending;
        private double _mkPlacedQ;
        private Canvas _mkStage;
        private TextBlock _mkNote;
        private Border _mkStageBox;
        private Border _mkNoteBox;
        private Visibility? _mkDelVis;
        private Visibility? _mkLibVis;
        private Visibility? _mkTakeVis;
        internal const double PickerRoomH = 212;
        public Action<string, string> VariantSaved;
        internal const string JointNote = "The joint is not set here: it is chosen for each area when it is laid (the Laying tab's Piece part), and kept on that area.";
        private CodeRuleSet _wiRules;
        private ActUndo.Act _renameUndo;
        private string _renameOld;
        private string _renameNew;
        private bool _followingUndo;
        private Dictionary<string, string> _ownEdits;
        private string _ownEditsFor;
        private bool _ownAdding;
        private string _ownFail;
        /// <summary>
        /// The part the card is opened at; access parts are "acc:" followed by a field name, such
        /// as "acc:landing".
        /// </summary>
        private string _part;
        /// <summary>
        /// Fixed height of a part pane; taller content scrolls vertically inside it.
        /// </summary>
        internal const double PartPaneH = 318;
        private CloseGuard _guard;
        private PatternPool _poolCtl;
        private string _poolKey;
        private string _poolCur;
        private Action<CategorySymbol> _poolTake;
        private bool _poolQuiet;
        private const string PrintsPart = "prints";
        private string _paDraft;
        private bool _soft;
        private int _pv;
        private Image _photoImg;
        private TextBlock _noPhoto;
        private int _hPv;
        private DispatcherTimer _wheelTimer;
        private double _wheelScale;
        private Point _panFrom;
        private double _panDx;
        private double _panDy;
        private TextBlock _panLine;
        private string _previewWaited;
        private string _previewDrained;
        private Action _previewWaiter;
        private string _bandKey;
        private string _bandName;
        private double _bandScale;
        private DispatcherTimer _bandTimer;
        internal const double PreviewFrameH = 168;
        internal const double SectionCanvasH = 166;
        private bool _hGal;
        private List<CategorySymbol> _hAll;
        private string _hPattern;
        private double _hAngle;
        private double _hPaper;
        private int _hTransp;
        private string _hColor;
        private string _hSaid;
        public Action<BlockDef> ShowInLibraryRequested;
        private ThisOneGroup _thisOne;
        internal const string TileOpensLine = "Opens the tile in AutoCAD's Block Editor: draw, then Save the Tile (or Close)";
        internal const string TileAfterClose = "This card was opened as a dialog, which holds the drawing: the tile opens as soon as this window (and the one it came from) closes.";
        private bool _vpReady;
        private string _loadedVariantKey;
        private bool _collides;
        private bool _propsEditable;
        private Dictionary<string, int> _placedOf;
        private WiPlan _wiPlan;
        private readonly BlockDef _def;
        private readonly Action<BlockDef> _onEdit;
        private readonly Action<string> _onChanged;
        private bool _hatchLoaded;
        private readonly bool _placementMode;
        private string _variantKey;
        private ImageSource _photoSource;
        private CategorySymbol _softHatchSeed;
        private Grid _specGrid;
        public Action<BlockDef, string> SheetRequested;
        private bool _shown;
        private int _loadGen;
        private bool _previewPending;
        private bool _variantsPending;
        private LazyFill.Pump _pump;
        private List<HatchOpt> _hatchOpts;
        private List<VariantRow> _variantRows;
        private string _photoPath;
        private string _symBlockPath;
        private CategorySymbol _symBlockSym;

        // ──────────────────────────────────────────────────────── the Access pane

        /// <summary>True while a ramp or steps size is changed and not yet saved.</summary>
        private bool AccessDirty => _accDraft.Count > 0;

        /// <summary>"ramp" or "steps" for a hard variant laid as a flight; otherwise empty.</summary>
        private string AccessKind()
        {
            // No access part while making a variant, on a raw card, on a soft card, on anything
            // but a hard variant card, or with no definition. In each of these cases the empty
            // string means "not a flight".
            if (Making || IsRaw || _soft || !IsHardVariantCard() || _def == null) return "";
            try
            {
                // A null variant key is passed as empty, so the sort is asked for the type's
                // default variant.
                string sort = HardKind.FlightSort(_def.Id, _variantKey ?? "");
                if (string.Equals(sort, "Ramp", StringComparison.OrdinalIgnoreCase)) return "ramp";
                if (string.Equals(sort, "Steps", StringComparison.OrdinalIgnoreCase)) return "steps";
            }
            catch (System.Exception ex) { Fault.Note("CardSheetWindow.AccessKind", ex); }
            // Reached for any other sort and after a failure, so callers can test the kind with
            // Length == 0 alone.
            return "";
        }

        /// <summary>The size fields a kind has, in the order they are shown.</summary>
        private string[] AccessFields(string kind)
        {
            // The order here is the order the fields are shown in. AccessPane also uses it to
            // accept only fields that belong to the kind.
            if (kind == "ramp") return new[] { "width", "landing", "gradient", "rails", "groove_where" };
            if (kind == "steps") return new[] { "riser", "going", "width", "landing", "rails", "groove_where" };
            return new string[0];
        }

        private int AccessRowCount()
        {
            return 0;
        }

        /// <summary>The variant's stored sizes, with the unsaved changes laid over them.</summary>
        private Dictionary<string, string> AccessVals()
        {
            // The read is done once. A failed read caches an empty map, so it is not retried until
            // _accVals is cleared.
            if (_accVals == null)
            {
                try
                {
                    _accVals = Db.VariantValsOf(_def.Id, _variantKey ?? "", out _accVid);
                }
                catch (System.Exception ex)
                {
                    Fault.Note("CardSheetWindow — the variant's ramp and steps sizes were not read", ex);
                    // Ordinal comparer, matching the copy below, so field keys are matched
                    // case-sensitively.
                    _accVals = new Dictionary<string, string>(StringComparer.Ordinal);
                }
            }
            // Copies the cache, so overlaying the draft never changes the stored values. For
            // example, stored {width:1200} with draft {width:"", landing:"1500"} gives
            // {landing:1500}.
            Dictionary<string, string> vals = new Dictionary<string, string>(_accVals, StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> d in _accDraft)
            {
                // An empty draft value means "back to the profile", so the stored value is dropped
                // rather than shown.
                if (string.IsNullOrEmpty(d.Value)) vals.Remove(d.Key);
                else vals[d.Key] = d.Value;
            }
            return vals;
        }

        /// <summary>The active drawing's unit, millimetres when there is none.</summary>
        private static void AccUnit(out string unit, out double mmPerU)
        {
            // Defaults hold when there is no active drawing, because the early return below leaves
            // them as they are.
            unit = "mm";
            mmPerU = 1;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                unit = ThumbnailService.UnitShortOf(doc.Database) ?? "mm";
                mmPerU = ThumbnailService.MmPerUnitOf(doc.Database);
                // The negated test also catches NaN, not just zero or negative values. Any
                // unusable scale falls back to millimetres with a factor of 1.
                if (!(mmPerU > 0))
                {
                    mmPerU = 1;
                    unit = "mm";
                }
            }
            catch
            {
                // Any failure reading the drawing gives the same millimetre default.
                unit = "mm";
                mmPerU = 1;
            }
        }

        private static string AccLen(double mm, double mmPerU, string unit) => MadeUnits.Said(mm);

        private static string AccMm(double mm) => MadeUnits.Said(mm);

        /// <summary>The label an access field is shown under.</summary>
        private static string AccWord(string field)
            => field == "groove_where" ? "LED Groove" : VariantVals.Label(field);

        /// <summary>The kind's resolution key for a field.</summary>
        private static string AccKey(string field, string kind)
        {
            // Maps a field to the profile key it is resolved under, which differs by kind for
            // width, landing and rails. For example, width on steps gives "step_w".
            switch (field)
            {
                case "width": return kind == "ramp" ? "ramp_w" : "step_w";
                case "landing": return kind == "ramp" ? "walk_land_l" : "step_land_l";
                case "riser": return "walk_step_rise";
                case "going": return "walk_step_going";
                case "rails": return kind == "ramp" ? "ramp_rails_from" : "step_rails_from";
            }
            // Gradient and groove_where have no single profile key. Callers handle those fields
            // before they index the profile.
            return "";
        }

        /// <summary>
        /// Each access field opens in a pane of its own; nothing is listed here.
        /// </summary>
        private void AccessRows(StackPanel list)
        {
            string kind = AccessKind();
            if (kind.Length == 0 || _def == null || IsRaw || _soft) return;
        }

        /// <summary>
        /// A row with the button that opens what every flight of the type shares,
        /// and a summary of it.
        /// </summary>
        private Border FlightPropsRow()
        {
            // Null means no row. This is the case whenever the card is not a flight variant.
            if (_def == null || IsRaw || _soft) return null;
            string kind = AccessKind();
            if (kind.Length == 0) return null;
            string title = kind == "ramp" ? "Ramp" : "Steps";

            string said = "";
            try
            {
                // The profile is resolved fresh each time the row is built. A failure leaves the
                // summary empty and the button is still shown.
                AccessNumbers p = AccessProfile.Resolve(out _);
                said = FlightProps.Summary(title, AccessVals(), p);
            }
            catch (System.Exception ex) { Fault.Note("CardSheetWindow — the flight's summary", ex); }

            string head = FlightProps.Title(title);
            // The button opens the type's Properties window for this definition and variant. The
            // callback runs after a save there.
            Button open = Hn.BtnSmall(this, head + "…", () =>
            {
                try
                {
                    TypePropertiesWindow.Open(this, _def, _variantKey ?? "", () =>
                    {
                        // Drops the cached sizes so the rebuilt body rereads what the Properties
                        // window saved.
                        _accVals = null;
                        CardSay(head + " saved; the flights drawn with it follow.", false);
                        BuildRefBody();
                    });
                }
                catch (System.Exception ex)
                {
                    Fault.Note("CardSheetWindow — the Properties window did not open", ex);
                    CardSay(head + " did not open: " + ex.Message, true);
                }
            });
            open.ToolTip = "Opens " + head + ": what every " + (title == "Ramp" ? "ramp" : "flight") + " of this type shares";

            StackPanel row = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(132, 2, 0, 4) };
            row.Children.Add(open);
            row.Children.Add(new TextBlock
            {
                Text = said,
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 10.5,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Bottom rule only, so the row reads as one line of the reference body.
            return new Border { Child = row, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        /// <summary>
        /// The text shown for an access field: the variant's own value, or what the
        /// profile gives when the variant has none.
        /// </summary>
        private string AccessText(string f, string kind,
            Dictionary<string, string> vals, AccessNumbers n,
            RampSpec rs, StepsSpec ss, double mmPerU, string unit, out bool own)
        {
            // A field counts as the variant's own only when the merged values carry a non-empty
            // entry for it. The groove case below decides this differently.
            own = vals.ContainsKey(f) && !string.IsNullOrEmpty(vals[f]);
            switch (f)
            {
                case "riser": return AccMm(ss.Riser.Value) + "  ·  at most";
                case "going": return AccMm(ss.Going.Value);
                case "width": return AccLen(kind == "ramp" ? rs.W : ss.W, mmPerU, unit);
                case "landing": return AccLen(kind == "ramp" ? rs.LandL : ss.Landing.Value, mmPerU, unit);
                // With no own gradient, the whole range the profile allows is shown, because every
                // fit in it is tried.
                case "gradient": return own ? RampEngine.Slope(rs.Gradient.Value)
                    : RampEngine.Slope(n.Gentle) + " to " + RampEngine.Slope(n.RampMax) + ", every fit";
                case "rails":
                    int r = kind == "ramp" ? rs.RailSides : ss.RailSides;
                    // Stored rails codes are 0 for none, 1 for one side, and any other
                    // non-negative value for both sides. A negative value falls through to the
                    // profile's wording.
                    if (own && r >= 0) return r == 1 ? "one side" : r == 0 ? "none" : "both sides";
                    // The profile text gives the rise from which rails go on both sides, looked up
                    // under the kind's rails key.
                    return "both sides from a rise of " + AccLen(n[AccKey(f, kind)], mmPerU, unit);
                case "groove_where":
                    string g = kind == "ramp" ? rs.GrooveWhere : ss.GrooveWhere;
                    // For the groove, ownership comes from the resolved spec's position, not from
                    // the values map: anything but "none" counts as set.
                    own = g != "none";
                    if (!own) return "none";
                    AccessVal gw = kind == "ramp" ? rs.GrooveW : ss.GrooveW;
                    AccessVal gd = kind == "ramp" ? rs.GrooveD : ss.GrooveD;
                    return "along the " + VariantVals.GrooveWord(g).ToLowerInvariant()
                        + "  ·  " + StepsSpec.Mm(gw.Value) + " × " + MadeUnits.Said(gd.Value);
            }
            // Shown for any field this switch does not know.
            return "—";
        }

        /// <summary>The pane of the access part the card is opened at, or null.</summary>
        private UIElement AccessPane()
        {
            // Null means the card is not opened at an access part, so the caller shows something
            // else.
            if (string.IsNullOrEmpty(_part) || !_part.StartsWith("acc:", StringComparison.Ordinal)) return null;
            string kind = AccessKind();
            // Strips the four-character "acc:" prefix; "acc:riser" gives "riser".
            string f = _part.Substring(4);
            // Rejects a field that is not in the current kind's list, such as "riser" on a ramp,
            // and a card that is no longer a flight.
            if (kind.Length == 0 || Array.IndexOf(AccessFields(kind), f) < 0) return null;

            StackPanel inner = new StackPanel();
            try
            {
                AccessPaneBody(inner, f, kind);
            }
            catch (System.Exception ex)
            {
                Fault.Note("CardSheetWindow — a Ramp and Steps part was not shown", ex);
                inner.Children.Add(Hn.Hint(this, "This part could not be shown: " + ex.Message));
            }
            // The pane keeps the fixed part height, so switching parts does not resize the card.
            // Horizontal scrolling is off, so hints wrap instead.
            Border pane = new Border
            {
                Height = PartPaneH,
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Focusable = false,
                    Content = inner
                }
            };
            // The group is titled with the field's label, so groove_where reads "LED Groove".
            return Hn.Group(this, AccWord(f), null, null, pane);
        }

        /// <summary>The body of an access part's pane: the variant's value beside the profile's.</summary>
        private void AccessPaneBody(StackPanel inner, string f, string kind)
        {
            // Read once here and passed to every length shown in this pane.
            AccUnit(out string unit, out double mmPerU);
            Dictionary<string, string> vals = AccessVals();
            AccessNumbers n = AccessProfile.Resolve(out _);
            string plural = kind == "ramp" ? "ramps" : "flights";

            // The groove has its own layout, so it is handed to GroovePane before any of the
            // number handling below.
            if (f == "groove_where")
            {
                GroovePane(inner, kind, vals, n);
                return;
            }

            if (f == "rails")
            {
                inner.Children.Add(Hn.Hint(this, "Rails on this variant's " + plural
                    + ". By the Rise leaves it to the profile: both sides from a rise of "
                    + AccLen(n[AccKey(f, kind)], mmPerU, unit) + "."));
                vals.TryGetValue("rails", out string rails);
                // Maps the stored code to a segment. Empty gives 0 (By the Rise), "0" gives 1
                // (None), "1" gives 2 (One Side), and anything else gives 3 (Both Sides).
                int at = string.IsNullOrEmpty(rails) ? 0 : rails == "0" ? 1 : rails == "1" ? 2 : 3;
                inner.Children.Add(Hn.Seg(this, new[] { "By the Rise", "None", "One Side", "Both Sides" }, at, i =>
                {
                    // The segment index minus one gives the stored code: Both Sides (3) stages
                    // "2". By the Rise stages an empty value, which removes the variant's own
                    // rails.
                    StageAcc("rails", i == 0 ? "" : (i - 1).ToString(AccInv));
                    BuildRefBody();
                }));
                inner.Children.Add(LaidWith());
                return;
            }

            // Riser and going are always shown in millimetres. Width and landing go through
            // AccLen, and the gradient is a ratio with no unit.
            bool inMm = f == "riser" || f == "going";
            bool slope = f == "gradient";
            string key = slope ? "" : AccKey(f, kind);
            // The profile column shows the gradient range, or the resolved value with its profile
            // wording. "Yours to Fill" is added when the profile marks the key so.
            string theirs = slope
                ? RampEngine.Slope(n.Gentle) + " to " + RampEngine.Slope(n.RampMax) + ", every fit"
                : (inMm ? AccMm(n[key]) : AccLen(n[key], mmPerU, unit)) + " · " + AccessProfile.Word(key)
                  + (n.YoursToFill(key) ? " · Yours to Fill" : "");

            string say;
            switch (f)
            {
                case "width":
                    say = "This variant's " + plural + " are this wide. Leave it to the profile and they take " + AccessProfile.Word(key) + ".";
                    break;
                case "landing":
                    say = "A landing on this variant's " + plural + " is this long.";
                    break;
                case "riser":
                    say = "A riser at most: the rise is shared into equal risers no higher than this.";
                    break;
                case "going":
                    say = "Each tread's going.";
                    break;
                default:
                    say = "This variant's gradient: its ramps are tried at it alone. Leave it empty and every fit of the profile is tried.";
                    break;
            }
            inner.Children.Add(Hn.Hint(this, say + " Saved with Save, with every other part."));

            vals.TryGetValue(f, out string raw);
            double value = VariantVals.Parse(f, raw);
            // NaN from parsing means no own value, so the box starts empty. A gradient shows at
            // most one decimal: 12.5 stays "12.5" and 12.0 shows "12".
            string shown = double.IsNaN(value) ? "" : slope ? value.ToString("0.#", AccInv) : MadeUnits.Box(value);

            Grid table = Hn.Table(this, 130);
            TextBox box = Hn.NumBox(this, shown, t =>
            {
                // An emptied box stages an empty value, which hands the field back to the profile.
                if (string.IsNullOrWhiteSpace(t))
                {
                    StageAcc(f, "");
                    PartsFoot();
                    return;
                }
                double z;
                // Gradient text is read as a plain number after turning a comma into a point, so
                // "12,5" reads as 12.5. Lengths go through MadeUnits.Parse.
                bool read = slope
                    ? double.TryParse(t.Trim().Replace(',', '.'), NumberStyles.Float, AccInv, out z)
                    : MadeUnits.Parse(t, out z);
                // Unreadable, zero and negative entries are ignored and leave the draft as it was.
                // A gradient below 1, meaning steeper than 1 : 1, is also ignored.
                if (!read || z <= 0 || (slope && z < 1)) return;
                // Staged in round-trip form, so the value saved is the value parsed, with no
                // rounding.
                StageAcc(f, z.ToString("R", AccInv));
                PartsFoot();
            });
            box.Width = 90;
            box.HorizontalAlignment = HorizontalAlignment.Left;
            // While typing, only the foot is refreshed. The whole body is rebuilt once the box
            // loses focus.
            box.LostFocus += (s, e) => BuildRefBody();

            StackPanel cell = new StackPanel { Orientation = Orientation.Horizontal };
            // The "1 : " prefix makes a gradient entry of 12 read as 1 : 12. Lengths get the unit
            // word after the box instead.
            if (slope)
                cell.Children.Add(new TextBlock { Text = "1 : ", Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center });
            cell.Children.Add(box);
            cell.Children.Add(new TextBlock
            {
                Text = slope ? "" : MadeUnits.Word(),
                Margin = new Thickness(10, 0, 0, 0),
                FontSize = 11,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            Hn.RowCell(this, table, "This variant", cell);
            Hn.Row(this, table, "The profile's", theirs, true, null);
            inner.Children.Add(table);
            inner.Children.Add(LaidWith());

            // Stages an empty value, the same as clearing the box. AccessVals then drops the field
            // and the profile's value applies again.
            Button back = Hn.BtnSmall(this, "Back to the Profile's", () =>
            {
                StageAcc(f, "");
                BuildRefBody();
            });
            back.Margin = new Thickness(8, 8, 0, 0);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            inner.Children.Add(back);
        }
    }
}
