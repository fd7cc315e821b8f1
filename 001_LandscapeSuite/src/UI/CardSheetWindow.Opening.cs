/*
 * Builds and drives the card sheet for one plant block: the constructor picks which tabs show from
 * its flags (softscape, placement, hatch-only, a variant or the raw plant) and loads them, and it
 * can end early on several paths while the finally block still applies the card mode and closes
 * the timing. Placement lookups combine the live model with the project register. The Wi* methods
 * work out what a change to a variant's Application means for its schedule code and for what is
 * already drawn. WiAsk asks the user and leaves a plan in _wiPlan, and WiAfterRename consumes that
 * plan once the rename is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
public partial class CardSheetWindow : Window
    {
        /// <summary>
        /// Draft text keyed by ordinal, case-sensitive comparison.
        /// </summary>
        private readonly Dictionary<string, string> _accDraft = new Dictionary<string, string>(StringComparer.Ordinal);
        private int _cPhoto = -1;
        private readonly HashSet<string> _folded = new HashSet<string>();
        private readonly Dictionary<string, double> _scrollAt = new Dictionary<string, double>();
        private readonly List<KeyValuePair<string, ScrollViewer>> _scrollers = new List<KeyValuePair<string, ScrollViewer>>();

        /// <summary>
        /// Case-insensitive set, so keys differing only in letter case count as one entry.
        /// </summary>
        private readonly HashSet<string> _cleared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private string _hvNewL = "";
        private string _hvNewW = "";
        private string _hvNewT = "";
        private readonly double[] _offX = new double[2];
        private readonly double[] _offY = new double[2];
        private readonly Dictionary<string, string> _kerbDraft = new Dictionary<string, string>(StringComparer.Ordinal);
        private List<string> _declared = new List<string>();
        private string _active = "size";
        private string _mkL = "", _mkW = "", _mkT = "";
        private Dictionary<int, AllocatedHatch> _mkHatch = new Dictionary<int, AllocatedHatch>();
        /// <summary>
        /// Text boxes looked up by name regardless of case.
        /// </summary>
        private readonly Dictionary<string, TextBox> _ownBoxes = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, AllocatedHatch> _hDraft = new Dictionary<int, AllocatedHatch>();
        private int _areasN = -1;
        private int _wheelSlot = -1;
        private int _panSlot = -1;
        private readonly List<BandHit> _bands = new List<BandHit>();
        private readonly Dictionary<string, List<double[]>> _secSegs = new Dictionary<string, List<double[]>>(StringComparer.Ordinal);
        private int _hEdit = -1;
        private string _hQ = "";
        private double _hScale = 1;
        /// <summary>
        /// Starts at MinValue so the first activation always passes the 800 ms throttle in the
        /// Activated handler.
        /// </summary>
        private DateTime _lastVarBuild = DateTime.MinValue;

        private int _mkRole = -1;
        private List<BuildUpLayer> _mkLayers = new List<BuildUpLayer>();
        private string _mkPlacedU = "";

        /// <summary>The plant itself rather than one of its variants, and
        /// nothing being made.</summary>
        private bool IsRaw { get { return _variantKey == null && _draft == null; } }

        /// <summary>
        /// Fields are assigned before the window hooks, sizing and Load run. Every return inside
        /// the try still passes through the finally block.
        /// </summary>
        public CardSheetWindow(BlockDef def, string categoryDisplay, Action<BlockDef> onEdit, Action<string> onChanged = null,
            bool placementMode = false, bool hatchOnly = false, bool softscape = false, string variantKey = null,
            bool propsEditable = false, bool jobTier = false, bool makeNew = false)
        {
            // The watch is disposed in the finally block, so the timing is recorded on early
            // returns and exceptions alike.
            var perf = Perf.Watch("data sheet open");
            try
            {
                InitializeComponent();
                Hn.FitScreen(this);
                ArmDeferredLoad();
                _def = def;
                _onEdit = onEdit;
                _onChanged = onChanged;
                _placementMode = placementMode;
                _variantKey = variantKey;
                _propsEditable = propsEditable;
                _jobTier = jobTier;
                // Preparing a new item happens only for a plain data sheet: no variant key, not
                // softscape, not placement, and a block to make it from.
                if (makeNew && variantKey == null && !softscape && !placementMode && def != null) PrepareNew(null);
                // Owning the window by AutoCAD's main window keeps it above the host and minimizes
                // it with it. Any failure is swallowed, and the sheet then opens unowned.
                try
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(this);
                    helper.Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch { }
                // Each time the raw plant sheet regains focus, placed counts are invalidated and
                // the variants list is rebuilt. Activations within 800 ms of the last rebuild are
                // ignored; for example, a second activation 300 ms after the first returns at
                // once.
                Activated += (s, e) =>
                {
                    if (!IsRaw) return;
                    if ((DateTime.Now - _lastVarBuild).TotalMilliseconds < 800) return;
                    _lastVarBuild = DateTime.Now;
                    try
                    {
                        InvalidatePlacedCounts();
                        BuildVariantsList();
                    }
                    catch { }
                };
                // Set before GuardTheClose and Load run.
                _soft = softscape;
                GuardTheClose();
                Hn.SheetSize(this);
                HardCardSize();
                LightProjectSize();
                Load(categoryDisplay);
                // The softscape branch returns early. Only symbol tabs and, for a hatch symbol,
                // the hatch tab are loaded.
                if (softscape)
                {
                    SymBlockTab.Visibility = Visibility.Visible;
                    CategorySymbol symbol = null;
                    try
                    {
                        // A failed lookup leaves the symbol null, so the sheet takes the
                        // symbol-hatch path below.
                        if (!string.IsNullOrEmpty(_def.SymbolId)) symbol = Db.GetCategorySymbol(_def.SymbolId);
                    }
                    catch { }
                    // A hatch symbol seeds this plant's hatch and turns the hatch tab into a
                    // single-hatch editor: second-hatch groups, the H2 and merge tabs, and H2
                    // calibration are hidden, and H1 becomes the preview.
                    if (symbol != null && symbol.IsHatch)
                    {
                        _softHatchSeed = symbol;
                        SymHatchTab.Visibility = Visibility.Collapsed;
                        HatchTab.Visibility = Visibility.Visible;
                        HatchTab.Header = "Hatch Properties";
                        H2Group.Visibility = Visibility.Collapsed;
                        HSGroup.Visibility = Visibility.Collapsed;
                        if (H2Tab != null) H2Tab.Visibility = Visibility.Collapsed;
                        if (MergeTab != null) MergeTab.Visibility = Visibility.Collapsed;
                        if (H1Tab != null)
                        {
                            H1Tab.Header = "Preview";
                            H1Tab.IsSelected = true;
                        }
                        CalH2Btn.Visibility = Visibility.Collapsed;
                        H1Header.Text = "The plant's hatch";
                        HatchTabCap.Text = "THIS PLANT'S HATCH — inherited from its symbol until you save; saving makes it this plant's own and re-draws its placed hatches";
                        try { LoadSymbolTabs(); } catch { }
                        // A failed hatch load is shown in the message line instead of aborting the
                        // window.
                        try { LoadHatchTab(); }
                        catch (Exception ex) { HatchMsg.Text = ex.Message; }
                        return;
                    }
                    HatchTab.Visibility = Visibility.Collapsed;
                    SymHatchTab.Visibility = Visibility.Visible;
                    try { LoadSymbolTabs(); } catch { }
                    return;
                }
                // The raw plant shows its variants list; a variant shows its properties and hatch
                // tabs instead.
                VariantsTab.Visibility = IsRaw ? Visibility.Visible : Visibility.Collapsed;
                VarPropsTab.Visibility = IsRaw ? Visibility.Collapsed : Visibility.Visible;
                HatchTab.Visibility = IsRaw ? Visibility.Collapsed : Visibility.Visible;
                try
                {
                    // The light tab appears only when the block has at least one light variant. A
                    // read failure leaves it at its default visibility.
                    var lights = Db.GetLightVariants(_def.Id);
                    if (lights.Count > 0)
                    {
                        LightTab.Visibility = Visibility.Visible;
                        LoadLightTab(lights);
                    }
                }
                catch { }
                // The raw plant's variants list is left pending here and the constructor stops.
                if (IsRaw)
                {
                    VariantsNote.Text = "reading the project…";
                    _variantsPending = true;
                    return;
                }
                // Records which variant key the sheet was loaded with.
                _loadedVariantKey = _variantKey;
                if (_propsEditable)
                {
                    SheetTab.Visibility = Visibility.Collapsed;
                    ShowGroup(VarPropsTab);
                }
                // Variant chip, properties and hatches are loaded only when Making is false.
                if (!Making)
                {
                    ShowVariantChip();
                    LoadVariantProps();
                    try { LoadHatchTab(); }
                    catch (Exception ex) { HatchMsg.Text = ex.Message; }
                }
                // Placement opens the hatch tab when any stored hatch for this variant has a
                // pattern, and the properties tab otherwise. A failed read counts as no hatch.
                if (placementMode)
                {
                    SheetTab.Visibility = Visibility.Collapsed;
                    SaveHatchBtn.Content = "✔ Use These & Place";
                    Title = "Place " + (def != null ? def.Name : "") + " — Which Variant?";
                    bool hasHatch = false;
                    try
                    {
                        hasHatch = Db.GetBlockHatches(_def.Id, _variantKey).Any(h => !string.IsNullOrEmpty(h.Pattern));
                    }
                    catch { }
                    if (hasHatch) ShowGroup(HatchTab);
                    else ShowGroup(VarPropsTab);
                    HatchMsg.Text = "Fill at least one plan hatch — H1 (and H2 for a second layer) — then Use These & Place.";
                    return;
                }
                // Hatch-only mode hides the data sheet and shows only the allocated hatches.
                if (hatchOnly)
                {
                    SheetTab.Visibility = Visibility.Collapsed;
                    ShowGroup(HatchTab);
                    Title = "Allocated Hatches — " + (def != null ? def.Name : "");
                }
            }
            finally
            {
                // Runs on every path out of the constructor, including the early returns. The item
                // count treats a null hatch-options or variant-rows list as zero.
                try { ApplyCardMode(); } catch { }
                perf.Items = (_hatchOpts == null ? 0 : _hatchOpts.Count) + (_variantRows == null ? 0 : _variantRows.Count);
                perf.Note = "pictures + allocation preview deferred past first paint";
                perf.Dispose();
            }
        }

        public void SelectHatchTab()
        {
            // Failures are swallowed, so the call leaves the current tab in place.
            try { ShowGroup(HatchTab); } catch { }
        }

        /// <summary>Where the plant is placed in the project: the open
        /// drawing first, then every other drawing the register names,
        /// with its quantity.</summary>
        private string WherePlacedInJob(string name)
        {
            var where = new List<string>();
            try
            {
                // Null only when there is no active document or reading it failed. A document
                // whose saved path is null gives "" here instead.
                string open = null;
                try
                {
                    var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (d != null) open = DrawingPath.Saved(d.Name) ?? "";
                }
                catch { }
                bool inOpen = false;
                try
                {
                    // The open drawing is listed from the live model's keys, not from the
                    // register.
                    if (CountEngine.KeysInModel().Contains(CountEngine.KeyOf(_def))) inOpen = true;
                }
                catch { }
                if (inOpen) where.Add("the open drawing" + (open != null ? " (" + Path.GetFileName(open) + ")" : ""));
                var perFile = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                // Sums register quantities per drawing file for this plant, skipping the open
                // drawing, which was already covered above.
                foreach (var row in Db.GetDrawingCounts(null))
                {
                    if (row == null || row.Path == null) continue;
                    // Rows are matched by item id when both the row and the block carry one, and
                    // otherwise by name, ignoring case.
                    bool byId = !string.IsNullOrEmpty(row.ItemId) && _def != null && !string.IsNullOrEmpty(_def.Id);
                    bool ours = byId
                        ? string.Equals(row.ItemId, _def.Id, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(row.Name ?? "", name, StringComparison.OrdinalIgnoreCase);
                    if (!ours) continue;
                    string full;
                    try { full = Path.GetFullPath(row.Path); }
                    catch { full = row.Path; }
                    // Paths are normalized so the same file written two ways sums into one entry.
                    // For example, rows for a.dwg with 3 and 2 give "a.dwg × 5"; a total of 0
                    // shows the file name alone.
                    if (open == null || !string.Equals(full, open, StringComparison.OrdinalIgnoreCase))
                    {
                        double had;
                        perFile.TryGetValue(full, out had);
                        perFile[full] = had + row.Qty;
                    }
                }
                foreach (var kv in perFile)
                    where.Add(Path.GetFileName(kv.Key) + (kv.Value > 0 ? " × " + kv.Value.ToString("0.##") : ""));
            }
            catch { }
            // An empty list, including one left empty by a swallowed error, gives the fallback
            // message pointing to a re-read.
            if (where.Count != 0) return string.Join(" · ", where.ToArray());
            return "the project register says it is placed, but no drawing names it — Project tab → ⟳ re-reads them";
        }

        /// <summary>
        /// Both clear buttons are disabled while the block's key is among the project's placed
        /// keys, and the tooltip says why. A failed count reads as not placed, which leaves them
        /// enabled.
        /// </summary>
        private void SyncClearEnabled()
        {
            bool placed = false;
            try { placed = JobCount.KeysInJob().Contains(CountEngine.KeyOf(_def)); }
            catch { }
            string tip = placed
                ? "Can't clear while " + _def.Name + " is placed in this project — those instances would be left with no symbol to draw them as. Erase them, or use ◈ Change block to swap them to another symbol."
                : "Drop the symbol link — the picker asks again on the next placement.";
            if (SymClearBlockBtn != null)
            {
                SymClearBlockBtn.IsEnabled = !placed;
                SymClearBlockBtn.ToolTip = tip;
            }
            if (SymClearHatchBtn != null)
            {
                SymClearHatchBtn.IsEnabled = !placed;
                SymClearHatchBtn.ToolTip = tip;
            }
        }

        private bool WiCode(out string was, out string becomes, out bool kept)
        {
            // Outputs are set first so callers get empty values whenever the method returns false.
            was = becomes = "";
            kept = false;
            // Returns false when nothing changed, when the original variant has no code, or when
            // working it out fails. The failure case is noted through Fault.
            if (!WiChanged()) return false;
            try
            {
                was = VariantCodeOf(_def, _orig.EditKey) ?? "";
                if (was.Length == 0) return false;
                string newKey = _draft.Key();
                var rules = CodeRuleSet.Current();
                var flat = Db.GetCategoriesFlat() ?? new List<Category>();
                var byId = new Dictionary<string, Category>(StringComparer.Ordinal);
                // When ids repeat, the first category with that id wins.
                foreach (var c in flat) if (c != null && c.Id != null && !byId.ContainsKey(c.Id)) byId[c.Id] = c;
                var shape = CodeRules.ShapeFor(rules, CodeRules.RootsOf(flat), byId, _def, newKey);
                var rows = Db.GetProjectCodes();
                // Finds the live, non-retired code row for this block and its original variant
                // key, with a null key treated as "".
                var row = rows.FirstOrDefault(a => a != null && !a.Retired && a.BlockId == _def.Id
                    && string.Equals(a.VariantKey ?? "", _orig.EditKey ?? "", StringComparison.Ordinal));
                // The new code comes from the old code, the shape for the new key, whether the old
                // code went out on an issue, and every code in the project (null rows count as
                // ""). kept reports whether an issued code held its number.
                becomes = CodeRules.CodeAfterChange(was, shape, CodeRules.IsIssued(row),
                    rows.Select(a => a == null ? "" : a.Code), out kept);
                return true;
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the code the Application gives was not worked out; the card says none", ex); return false; }
        }

        private System.Windows.UIElement WiCodeLine()
        {
            string was, becomes; bool kept;
            // Returns null when there is no code consequence to show, so the caller adds no line.
            if (!WiCode(out was, out becomes, out kept)) return null;
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 4) };
            line.Children.Add(new TextBlock { Text = "Schedule Code", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // When the code moves, the old code is struck through and the new one follows in
            // amber. Otherwise the line says it stays, noting the issue when the code was kept.
            bool moves = !string.Equals(was, becomes, StringComparison.Ordinal);
            line.Children.Add(new TextBlock { Text = was, FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = moves ? B("HnInk3") : B("HnInk"), TextDecorations = moves ? TextDecorations.Strikethrough : null, VerticalAlignment = VerticalAlignment.Center });
            if (moves)
            {
                line.Children.Add(new TextBlock { Text = "  →  ", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
                line.Children.Add(new TextBlock { Text = becomes, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnAmber"), VerticalAlignment = VerticalAlignment.Center });
            }
            else line.Children.Add(new TextBlock { Text = kept ? "  stays · it went out on an issue, Health asks" : "  stays", FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            return line;
        }

        private string WiFoot()
        {
            // Returns null when nothing changed, so no footer is shown.
            if (!WiChanged()) return null;
            // Labels of the changed fields, in VariantDraft's order. If a change is reported but
            // no listed field differs, the footer falls back to "Application".
            var names = VariantDraft.Order.Where(f => _draft.Changed(f, _orig)).Select(VariantDraft.Label).ToList();
            if (names.Count == 0) names.Add("Application");
            // For example, two changed fields read "2 changes not saved: A · B", followed by what
            // happens to the code.
            string say = names.Count + (names.Count == 1 ? " change" : " changes") + " not saved: " + string.Join(" · ", names.ToArray());
            string was, becomes; bool kept;
            if (!WiCode(out was, out becomes, out kept)) return say + " · Save Changes keeps it.";
            if (kept) return say + " · " + was + " went out on an issue: it keeps its number and Health asks.";
            if (string.Equals(was, becomes, StringComparison.Ordinal)) return say + " · the code stays " + was + ".";
            return say + " · the code becomes " + becomes + ", tags and tables follow.";
        }

        /// <summary>
        /// One decimal place in invariant culture, whatever the user's locale; for example, 12.345
        /// gives "12.3".
        /// </summary>
        private static string N1(double d) { return d.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>The consequence of the change, through what is already
        /// drawn. True when Save should go on.</summary>
        private bool WiAsk(string oldKey, string newKey)
        {
            // The plan is stored before the dialog so WiAfterRename can act on it. Cancelling
            // clears it again.
            var plan = new WiPlan {
                OldWord = HardKind.KeyWord(oldKey), NewWord = HardKind.KeyWord(newKey) };
            _wiPlan = plan;
            double qty = 0, len = 0, area = 0; long pieces = 0; bool linear = false;
            try
            {
                // Totals quantity, length, area and pieces over registered rows of this plant
                // whose variant key equals the old key. A run is reported when any matching row is
                // linear.
                foreach (var r in JobOrDrawingRows()) { if (r == null || !r.Registered || !CountEngine.RowIs(r, _def)) continue;
                    if (!string.Equals(CountEngine.VariantKey(r.Variant) ?? "", oldKey ?? "", StringComparison.Ordinal)) continue;
                    qty += r.Qty; len += r.LengthM; area += r.AreaM2; pieces += r.Pieces; linear |= r.IsLinear; }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — what the variant has drawn was not read for the ask", ex); }
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (d != null)
                {
                    // The open drawing's identity falls back to the document name when it has no
                    // saved path. OpenHas is true when its live rows still hold the old variant.
                    string path = DrawingPath.Saved(d.Name) ?? d.Name;
                    plan.OpenPath = DrawingPath.Key(path);
                    plan.OpenName = Path.GetFileNameWithoutExtension(d.Name);
                    plan.OpenHas = (LiveCount.Rows() ?? new List<CountRow>()).Any(r =>
                        r != null && CountEngine.RowIs(r, _def)
                        && string.Equals(CountEngine.VariantKey(r.Variant) ?? "", oldKey ?? "", StringComparison.Ordinal));
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the drawing in front was not read for the ask", ex); }
            try
            {
                // Closed drawings stranded by the rename are collected once each, excluding the
                // open drawing, which is handled separately.
                foreach (var z in VariantRename.StrandedClosedFiles(_def.Id, _def.Name, oldKey))
                {
                    string p = DrawingPath.Key(z.Key);
                    if (!string.IsNullOrEmpty(p) && !string.Equals(p, plan.OpenPath, StringComparison.OrdinalIgnoreCase)
                        && !plan.ClosedPaths.Contains(p)) plan.ClosedPaths.Add(p);
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the closed drawings were not read for the ask", ex); }
            // Drawings affected: each closed one, plus the open one when it holds the old variant.
            int done = plan.ClosedPaths.Count + (plan.OpenHas ? 1 : 0);
            string code = CodeOfVariant(oldKey);
            var used = new List<string>();
            // Runs are shown only for linear rows. Length and area are converted to bill units
            // with one decimal place.
            if (linear && qty > 0) used.Add(qty.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + (qty == 1 ? " run" : " runs"));
            if (len > 0) used.Add(N1(BillUnits.Len(len)) + " " + BillUnits.LenWord());
            if (area > 0) used.Add(N1(BillUnits.Area(area)) + " " + BillUnits.AreaWord());
            if (pieces > 0) used.Add(pieces.ToString(System.Globalization.CultureInfo.InvariantCulture) + " pieces");
            // With nothing drawn to report, the dialog falls back to the placed quantity and unit
            // held by the sheet.
            if (used.Count == 0 && _mkPlacedQ > 0) used.Add(Num(_mkPlacedQ) + " " + _mkPlacedU);
            string moveWas, moveCode; bool moveKept;
            bool moveHas = WiCode(out moveWas, out moveCode, out moveKept);
            // Uses the canonical word when one exists, and otherwise the raw new word.
            string want = WhatIsIt.Canon(plan.NewWord).Length > 0 ? WhatIsIt.Canon(plan.NewWord) : plan.NewWord;
            var a = new AskWindow(this, "Change the Application",
                "Enter: Change · Esc: Cancel", "Make It " + WhatIsIt.A(want));
            a.Para(code + " is drawn: " + string.Join(", ", used.ToArray())
                + (done > 0 ? ", in " + done + (done == 1 ? " drawing." : " drawings.") : "."));
            string means = WhatIsIt.Means(want);
            a.Para("As " + WhatIsIt.A(want) + " it is "
                + (means.Length > 0 ? means : "drawn and counted by its word")
                + (moveHas ? moveKept ? ", and keeps " + moveWas + " (it went out on an issue: Health asks)"
                                      : ", coded " + moveCode
                                      : "")
                + ", listed under " + want + ".");
            // The open drawing gets one of three outcomes: its runs are re-laid now, it stays as
            // drawn with a Health note, or it stays laid and is counted under the new kind.
            if (plan.OpenHas)
            {
                if (OldKindHealth.CanReLay(plan.OldWord, want))
                    a.Para(plan.OpenName + " is open: its runs are re-laid now, one Ctrl+Z.");
                else if (OldKindHealth.NeedsNote(plan.OldWord, want))
                    a.Para(plan.OpenName + " is open: what is drawn stays as it is drawn, and Health names it (Drawn as Its Old Kind). "
                        + OldKindHealth.ByHandTip(plan.OldWord, want));
                else a.Para(plan.OpenName + " is open: it stays laid as it is, counted as " + WhatIsIt.A(want) + ".");
            }
            if (plan.ClosedPaths.Count > 0)
            {
                // At most three closed names are listed. For example, five closed drawings show
                // three names, then " and 2 more are closed".
                var names = plan.ClosedPaths.Take(3).Select(p => Path.GetFileNameWithoutExtension(p)).ToList();
                string extra = plan.ClosedPaths.Count > 3 ? " and " + (plan.ClosedPaths.Count - 3) + " more" : "";
                bool one = plan.ClosedPaths.Count == 1;
                a.Para(string.Join(", ", names.ToArray()) + extra + (one ? " is" : " are") + " closed: "
                    + (OldKindHealth.NeedsNote(plan.OldWord, want)
                        ? (one ? "it gets" : "each gets") + " a Health row when it opens. Nothing is written to a closed drawing."
                        : "nothing to re-draw; " + (one ? "it is" : "they are") + " counted as " + WhatIsIt.A(want) + " when read."));
            }
            // Anything but a confirmed dialog clears the plan and stops the save.
            if (a.ShowDialog() != true) { _wiPlan = null; return false; }
            return true;
        }

        /// <summary>After a rename the Application ID changed: re-lay the
        /// open drawing's kerbs from the file's rows, re-word its tags, and
        /// leave the old lines in the books.</summary>
        private void WiAfterRename(string itemId, string oldKey, string newKey)
        {
            // The plan is taken and cleared together, so it is acted on at most once per ask.
            var plan = _wiPlan; _wiPlan = null;
            // With no plan, nothing is done: the ask was never made or was cancelled.
            if (plan == null) return;
            string want = WhatIsIt.Canon(plan.NewWord).Length > 0 ? WhatIsIt.Canon(plan.NewWord) : plan.NewWord;
            if (plan.OpenHas && OldKindHealth.CanReLay(plan.OldWord, want))
            {
                // If re-laying fails, the open path is added to the closed paths so the note step
                // below lists it with them.
                try { Drawing.Kerbs.KerbRun.RelayRunsOfInline(itemId, newKey, "laid as " + WhatIsIt.A(want)); }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the runs were not laid again after the Application changed; Health names them", ex); plan.ClosedPaths.Add(plan.OpenPath); }
            }
            try
            {
                int rows;
                // Tags are re-worded across the drawing. A failure is only noted, and the tags
                // follow at the next Update Tags.
                Drawing.CalloutPlacer.UpdateAll(out rows);
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the tags did not follow the Application's code; they follow at the next Update Tags", ex); }
            try
            {
                var drawn = new System.Collections.Generic.List<string>();
                bool named = OldKindHealth.NeedsNote(plan.OldWord, want);
                // Drawings are named in the note only when the kind change needs one: every closed
                // drawing, plus the open one when its runs could not be re-laid.
                if (named)
                {
                    drawn.AddRange(plan.ClosedPaths);
                    if (plan.OpenHas && !OldKindHealth.CanReLay(plan.OldWord, want) && plan.OpenPath.Length > 0) drawn.Add(plan.OpenPath);
                }
                // Reads the note list, adds this rename's entry and writes it back. This happens
                // even when no drawing is named.
                OldKindHealth.Write(OldKindHealth.Add(OldKindHealth.Read(), drawn, itemId, oldKey, newKey, plan.OldWord));
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the Drawn as Its Old Kind notes were not written", ex); }
        }
    }
}
