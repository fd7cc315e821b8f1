/*
 * Builds a priced bill of quantities for one project from a list of counted rows and shows it in a
 * scrolling set of tables with a totals bar above. BuildCore groups the registered counts into
 * sections and priced lines and looks up each line's stored rate. RenderBill then draws one grid
 * per section, and RenderBand draws the stacked bar, the legend and the footer. Typing in a rate
 * box repaints the line, its section and the band at once, but the rate is only stored by Commit,
 * which runs on Return, on focus loss or on a click on the last-used rate. A rate taken from
 * another project is marked To Check in the settings until it is typed over or confirmed. When a
 * recount delegate is given, settle events restart a 1.5 s timer that counts again, rebuilds, and
 * writes what moved in the footer; Export writes an .xlsx and a .csv that share one time stamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Xl;
using LandscapeSuite.Data;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfCombo = System.Windows.Controls.ComboBox;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfDock = System.Windows.Controls.Dock;
using WpfSeparator = System.Windows.Controls.Separator;

namespace LandscapeSuite.UI
{
    public partial class BoqWindow : Window
    {
        /// <summary>
        /// The four text blocks of one section that PaintSection rewrites after a rate change: the
        /// sum and blank count on the section head, and the left and right cells of the subtotal
        /// row.
        /// </summary>
        private sealed class SectionWidgets { public TextBlock Sum, Blank, SubLeft, SubRight; }
        /// <summary>
        /// The project whose id keys every rate read and write; when it is null, Build draws
        /// nothing, and Commit and Ghost_Click store nothing.
        /// </summary>
        private readonly Project _p;
        /// <summary>
        /// The rows the bill is built from. The constructor never leaves this null, and Recount
        /// replaces it only when the delegate returns a list.
        /// </summary>
        private List<CountRow> _counts;

        // 6d733d6473e6 — what is asked again when the count settles, through the
        // same door the window is opened by.
        private readonly Func<List<CountRow>> _recount;
        // The project's own kinds and library, given by the surface asking for
        // the bill; read from where this stood first when nothing is given.
        private readonly List<BlockDef> _blocks;
        /// <summary>
        /// Category list for the bed rule and the code map; when this or _blocks is null, CodeMap
        /// returns null and lines show their Ref instead of a code.
        /// </summary>
        private readonly List<Category> _cats;
        /// <summary>
        /// Stored rates by item key (item, variant and line suffix), read again on every BuildCore;
        /// a failed read leaves it empty, so every line starts blank.
        /// </summary>
        private Dictionary<string, BoqRate> _rates;
        /// <summary>
        /// Short codes keyed by PlantCode.CodeKey; null when CodeMap could not build them.
        /// </summary>
        private Dictionary<string, string> _codes;
        /// <summary>
        /// Guard set around every programmatic change to a rate box or the currency picker, so
        /// Rate_TextChanged and the CurPick handlers do not take that change as typing. Without it,
        /// setting a box's text would clear a To Check mark that has just been set.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Currency code shown in the footer, the csv total and the xlsx headers; it is only ever a
        /// code such as AED, never a symbol.
        /// </summary>
        private string _currency;
        private string _source;
        /// <summary>
        /// Library records by id, filled on first use by DefOf or LightLine and then reused for the
        /// window's life.
        /// </summary>
        private Dictionary<string, BlockDef> _defsById;
        /// <summary>
        /// Column layout shared by every section table; built once by Cols and changed in place by
        /// ColDrag and ColFit.
        /// </summary>
        private Hn.Col[] _cols;
        /// <summary>
        /// Debounce timer for settle events, created on the first event and stopped when the window
        /// closes.
        /// </summary>
        private DispatcherTimer _settleTimer;
        /// <summary>
        /// Flat bill in display order: each section head row is followed by its lines. BuildCore
        /// replaces it, and RenderBand, RenderBill, export and Recount all read it.
        /// </summary>
        private List<BoqVm> _rows = new List<BoqVm>();
        // Item keys whose rate was taken from another project and not yet checked.
        private readonly Dictionary<string, string> _filledFrom = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the count shown in the footer; Recount resets it.
        /// </summary>
        private DateTime _countedAt = DateTime.Now;

        /// <summary>
        /// Opens the bill without kinds, categories or a recount delegate. In that case there are
        /// no short codes, the bed rule reads its own lists, and there are no live updates.
        /// </summary>
        public BoqWindow(Project p, List<CountRow> counts) : this(p, counts, null, null, null) { }

        /// <summary>
        /// The blocks, cats and recount arguments may each be null; each null turns off the feature
        /// that needs it, as described on the fields above.
        /// </summary>
        public BoqWindow(Project p, List<CountRow> counts, List<BlockDef> blocks, List<Category> cats, Func<List<CountRow>> recount)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            // A null counts list becomes an empty list, so every later Count and LINQ call can run
            // without a null check.
            _p = p; _counts = counts ?? new List<CountRow>(); _blocks = blocks; _cats = cats; _recount = recount;
            // Makes the AutoCAD main window the owner so this window stays with it; if that fails,
            // the window still opens, only without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            Title = "Bill of Quantities" + (p != null ? " — " + p.Code : "");
            // The picker is filled under the guard, so the selection events raised while filling
            // it do not reach CurCommit.
            _loading = true;
            string cur = null; try { cur = Db.GetSetting("boq_currency"); } catch { }
            // A missing, blank or unreadable currency setting falls back to AED; otherwise the
            // stored value is trimmed.
            _currency = string.IsNullOrWhiteSpace(cur) ? "AED" : cur.Trim();
            foreach (string cu in new[] { "AED", "SAR", "QAR", "OMR", "KWD", "BHD", "EGP", "USD", "EUR", "GBP" })
                CurPick.Items.Add(cu);
            // A stored currency that is not in the fixed list is appended, so the picker can still
            // show it.
            if (!CurPick.Items.Contains(_currency)) CurPick.Items.Add(_currency);
            CurPick.Text = _currency;
            _loading = false;
            // The bill is built only after the currency is settled, because RenderBand's footer
            // and later messages read it.
            Build();

            // Live updates are wired only when there is a delegate to recount with. Both settle
            // events share one handler, and it is debounced.
            if (_recount != null)
            {
                LiveCount.Settled += OnSettled;
                LiveCount.DrawingSettled += OnSettled;
                // On close, both handlers are removed and a pending timer is stopped, so a late
                // tick cannot recount for a closed window.
                Closed += (a, b) => { LiveCount.Settled -= OnSettled; LiveCount.DrawingSettled -= OnSettled; if (_settleTimer != null) _settleTimer.Stop(); };
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Read-only view of the current currency code used in footer messages and export headers.
        /// </summary>
        private string Currency { get { return _currency; } }

        /// <summary>d06c9d6e2400 — where the current count came from, said
        /// in the footer under the bill.</summary>
        public string Source
        {
            // Null or empty makes the footer say "the project's count".
            get { return _source; }
            // Setting the source repaints the band so the footer names the new source at once; a
            // failure while repainting is swallowed.
            set { _source = value; try { RenderBand(); } catch { } }
        }

        private void Build()
        {
            // With no project nothing is built, so the window keeps whatever the XAML shows.
            if (_p == null) return;
            // The perf scope times the build, and BuildCore records the number of rows on it.
            using (Perf.Scope perf = Perf.Watch("boq window build")) { BuildCore(perf); }
        }

        // 80834346a9a0 — the project's kinds for the bed rule, read when the
        // bill is built when none were handed in.
        private static List<BlockDef> BedBlocks()
        {
            // Used only when no kinds were passed in; a failed read is noted and gives an empty
            // list, so the bed rule still runs, just with no kinds.
            try { return Db.GetJobBlocks(); }
            catch (Exception e) { Fault.Note("BoqWindow — the project's items were not read for the bed rule", e); return new List<BlockDef>(); }
        }

        private static List<Category> BedCats()
        {
            // Same fallback as BedBlocks, for the category list.
            try { return Db.GetCategoriesFlat(); }
            catch (Exception e) { Fault.Note("BoqWindow — the shelves were not read for the bed rule", e); return new List<Category>(); }
        }

        private void BuildCore(Perf.Scope perf)
        {
            // Rates are read on every build, so a rebuild after a scope or run-way change picks up
            // whatever is stored by then.
            try { _rates = Db.GetRates(_p.Id); }
            catch (Exception ex) { Fault.Note("BoqWindow.GetRates", ex); _rates = new Dictionary<string, BoqRate>(); }
            // Codes are rebuilt with the rates, so they follow the current _counts after a
            // recount.
            _codes = CodeMap();

            // A new list is made rather than cleared. RenderBill then drops the widget handles
            // that belonged to the old rows.
            _rows = new List<BoqVm>();
            // The bed rule may rewrite the counts, and a null result falls back to the raw counts.
            // Only registered rows are billed. Rows are grouped by category, with a blank category
            // going to "Uncategorised", and sections are sorted case-insensitively, so
            // "softscape", "Hardscape" and "" come out as Hardscape, softscape, Uncategorised.
            var bySection = (BedMulch.ApplyProject(_counts, _blocks ?? BedBlocks(), _cats ?? BedCats()) ?? _counts)
                .Where(c => c.Registered).ToList()
                .GroupBy(c => string.IsNullOrWhiteSpace(c.Category) ? "Uncategorised" : c.Category)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

            // Sections are numbered from 1. A section row's Ref is n, and its lines are n.1, n.2
            // and so on.
            int n = 0;
            foreach (var g in bySection)
            {
                n++;
                // A section head row carries only Ref, Description and Section; IsSection keeps it
                // out of every total and count.
                _rows.Add(new BoqVm { Ref = n.ToString(), Description = g.Key, Section = g.Key, IsSection = true });
                // sub counts shaped lines rather than count rows, so an item that yields two lines
                // takes two consecutive numbers, for example 2.3 and 2.4.
                int sub = 0;
                // Items within a section are ordered by name, case-insensitively.
                foreach (var c in g.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    string name, spec;
                    Describe(c, out name, out spec);
                    // A row with no PlantBeds text passes null for its beds, and
                    // PlantBeds.BoqLinesFor alone decides how many lines the row yields.
                    var lines = PlantBeds.BoqLinesFor(c, string.IsNullOrEmpty(c.PlantBeds) ? null : PlantBeds.ForRow(c));
                    // The scope is read once per item key and cached; BoqScope.Apply then reshapes
                    // the lines and supplies each line's lead.
                    var scope = ScopeOf(c.Key);
                    foreach (BoqScope.Shaped sh in BoqScope.Apply(lines, scope))
                    {
                        var ln = sh.Line;
                        sub++;
                        // Each shaped line gets its own rate key: the item key with its variant,
                        // followed by the line's suffix. Lines of one item therefore keep separate
                        // rates.
                        string itemKey = ItemKey(c) + ln.KeySuffix;
                        // A line with no stored rate leaves r null, so Rate, Saved and Note start
                        // at 0, 0 and "", and the line is drawn as blank.
                        BoqRate r; _rates.TryGetValue(itemKey, out r);
                        // The line's own words are appended to the item name, so "Bench" with
                        // words "supply" becomes "Bench · supply".
                        string desc = string.IsNullOrEmpty(ln.Words) ? name : name + " · " + ln.Words;
                        // Unread marks a line measured in a measure unit for a row whose measure
                        // BillUnits does not show. Its quantity is forced to 0, shown as a dash,
                        // and left blank in both exports.
                        _rows.Add(new BoqVm
                        {
                            Ref = n + "." + sub, Code = CodeOf(c), Name = desc, Spec = spec, Lead = sh.Lead,
                            ScopeItem = c.Key, RunItem = string.IsNullOrEmpty(c.RunBill) ? "" : c.Key, ScopeName = name, Scope = scope,
                            Description = BoqScope.Description(sh.Lead, desc, spec),
                            Unit = ln.Unit,
                            Unread = BillUnits.IsMeasureWord(ln.Unit) && !BillUnits.Shows(c),
                            Qty = BillUnits.IsMeasureWord(ln.Unit) && !BillUnits.Shows(c) ? 0 : ln.Qty,
                            Rate = r != null ? r.Rate : 0,
                            Saved = r != null ? r.Rate : 0,
                            Note = r != null ? r.Note : "",
                            ItemKey = itemKey, Section = g.Key
                        });
                    }
                }
            }
            // The tables are drawn before the band, because the band reads the same _rows and both
            // must show the one build.
            RenderBill();
            RenderBand();
            // Only the Build path passes a scope, so the null check covers a direct call without
            // timing.
            if (perf != null) perf.Items = _rows.Count;
        }

        /// <summary>The count is by kind and variant; a line is priced per
        /// such pairing, so the rate key must carry the variant too; one
        /// bottle is not the price of a gallon.</summary>
        private static string ItemKey(CountRow c)
        {
            // The item's key followed by its variant key, for example one kind in two sizes gives
            // two different keys; the line suffix is added in BuildCore.
            return c.Key + CountEngine.VariantKey(c.Variant);
        }

        /// <summary>Each kind's short code, the one the bill's quantities are
        /// tied to; null when there is no kinds-and-library pair to ask.</summary>
        private Dictionary<string, string> CodeMap()
        {
            // Short codes need both the kinds and the categories, so without either the bill keeps
            // its numeric refs.
            if (_blocks == null || _cats == null) return null;
            try
            {
                // Any failure here is caught below and only costs the codes; the bill still
                // builds.
                return ScheduleBuilder.CodeMap(ScheduleBuilder.ScheduleType.Hardscape, _counts, _blocks, _cats, null, null, false, null, null, null, true, null);
            }
            catch (Exception e)
            {
                Fault.Note("BoqWindow.CodeMap — the bill prints refs instead of codes", e);
                return null;
            }
        }

        /// <summary>
        /// Tries the code for the exact id and variant first, then, for a row with a variant, the
        /// code stored for the id with an empty variant; otherwise it returns null and the line
        /// shows its Ref.
        /// </summary>
        private string CodeOf(CountRow c)
        {
            if (_codes == null || string.IsNullOrEmpty(c.Id)) return null;
            string code;
            string variant = CountEngine.VariantKey(c.Variant);
            if (_codes.TryGetValue(PlantCode.CodeKey(c.Id, variant), out code) && !string.IsNullOrEmpty(code)) return code;
            if (!string.IsNullOrEmpty(variant) && _codes.TryGetValue(PlantCode.CodeKey(c.Id, ""), out code) && !string.IsNullOrEmpty(code)) return code;
            return null;
        }

        /// <summary>
        /// Splits a row into the name and spec shown in the Item column and used in the description
        /// and exports.
        /// </summary>
        private void Describe(CountRow c, out string name, out string spec)
        {
            // 6d733d6473e6 — a lighting fixture bills by its catalogue line,
            // split into name and spec at its dash.
            if (!string.IsNullOrEmpty(c.Id) && (c.Category ?? "").StartsWith("Lighting", StringComparison.OrdinalIgnoreCase))
            {
                // A lighting row is described by LightLine's catalogue line instead of its own
                // name.
                string line = LightLine(c);
                int cut = line.IndexOf(" — ", StringComparison.Ordinal);
                // cut + 3 skips the space, dash and space separator, so "Bollard — 900 mm" gives
                // name "Bollard" and spec "900 mm". A separator at position 0 is not treated as a
                // split.
                if (cut > 0) { name = line.Substring(0, cut); spec = line.Substring(cut + 3); }
                else { name = line; spec = ""; }
                return;
            }
            // Every other row starts from its own name, with a null name read as "".
            name = c.Name ?? ""; spec = "";
            // 656c9662ef81 — furniture carries its brand and size words;
            // everything else is described by its variant's parts.
            string words = FurnitureSpec(c);
            // Furniture words, when present, replace the variant parts entirely.
            if (!string.IsNullOrEmpty(words)) { spec = words; return; }
            // Parts go in a fixed order: colour, quality, measure word, size, then the row's
            // description. For example "Grey", "600x600" and description "honed" give "Grey ·
            // 600x600 · honed".
            var parts = new List<string>();
            string v = CountEngine.VariantKey(c.Variant);
            if (!string.IsNullOrEmpty(v))
            {
                string color, qual, measure, size;
                CountEngine.SplitVariantKey(v, out color, out qual, out measure, out size);
                if (!string.IsNullOrEmpty(color)) parts.Add(color);
                if (!string.IsNullOrEmpty(qual)) parts.Add(qual);
                // The measure slot is passed through StripMeasure.PatternWord before use; an empty
                // result drops it from the spec.
                measure = StripMeasure.PatternWord(c, measure);
                if (!string.IsNullOrEmpty(measure)) parts.Add(measure);
                if (!string.IsNullOrEmpty(size)) parts.Add(size);
            }
            // The row's own description is trimmed and added after the variant parts; a blank
            // description adds nothing.
            if (!string.IsNullOrWhiteSpace(c.Description)) parts.Add(c.Description.Trim());
            spec = string.Join(" · ", parts.ToArray());
        }

        /// <summary>bf79f34ac3a4 — how an item is billed, kept in the
        /// project's settings; read once per item; Both to start with.</summary>
        private BoqScope.Scope ScopeOf(string itemId)
        {
            // An empty item id is billed as Both and is not cached.
            if (string.IsNullOrEmpty(itemId)) return BoqScope.Scope.Both;
            BoqScope.Scope s;
            if (_scopes.TryGetValue(itemId, out s)) return s;
            s = BoqScope.Scope.Both;
            // A failed read stays Both, and that value is cached too, so this item's setting is
            // not read again in this window.
            try { s = BoqScope.Parse(Db.GetSetting(BoqScope.SettingKey(itemId))); } catch { }
            // SetScope writes this cache directly after storing a choice, so the Build that
            // follows does not read the setting again.
            _scopes[itemId] = s;
            return s;
        }

        private readonly Dictionary<string, BoqScope.Scope> _scopes =
            new Dictionary<string, BoqScope.Scope>(StringComparer.Ordinal);

        /// <summary>df51cb104986 — a library record by id, for the furniture
        /// words line; one read per project's library, not per line.</summary>
        private BlockDef DefOf(string id)
        {
            // Returns null for an empty id or an id with no record.
            if (string.IsNullOrEmpty(id)) return null;
            if (_defsById == null)
            {
                // The first call fills the whole map at once. It uses the kinds passed in when
                // there are any, and otherwise Db.BlocksJobFirst; when two records share an id,
                // the later one wins.
                _defsById = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                try
                {
                    // If this read fails, the map keeps whatever it held and is never filled
                    // again, so later lookups just return null.
                    foreach (BlockDef b in _blocks ?? Db.BlocksJobFirst())
                        if (b != null && !string.IsNullOrEmpty(b.Id)) _defsById[b.Id] = b;
                }
                catch { }
            }
            BlockDef d;
            _defsById.TryGetValue(id, out d);
            return d;
        }

        /// <summary>656c9662ef81 — the words a furniture line is described
        /// by: its brand and its size's own words. The size is the placed
        /// variant's own row, else the only record when the kind has one.
        /// Blank for anything that is not furniture or has no size on
        /// hand.</summary>
        private readonly Dictionary<string, System.Collections.Generic.List<BlockSize>> _sizesById =
            new Dictionary<string, System.Collections.Generic.List<BlockSize>>(StringComparer.Ordinal);

        /// <summary>
        /// Returns "" for a null row, a row without an id, a record that is not furniture, or a row
        /// with no size on hand, so Describe falls back to the variant parts.
        /// </summary>
        private string FurnitureSpec(CountRow c)
        {
            if (c == null || string.IsNullOrEmpty(c.Id)) return "";
            try
            {
                BlockDef def = DefOf(c.Id);
                // Only records whose Domain.Of value is "furn" get furniture words.
                if (def == null || Domain.Of(def) != "furn") return "";
                System.Collections.Generic.List<BlockSize> sizes;
                if (!_sizesById.TryGetValue(c.Id, out sizes))
                {
                    // Sizes are read once per id. A null result is cached as an empty list, so it
                    // is not asked again.
                    sizes = Db.GetBlockSizes(c.Id) ?? new System.Collections.Generic.List<BlockSize>();
                    _sizesById[c.Id] = sizes;
                }
                // The size is the placed variant's own row, else the only
                // record.
                BlockSize bs = BoqScope.SizeOfRow(sizes, CountEngine.VariantKey(c.Variant));
                // A row whose variant matches no size row still takes the kind's single size
                // record when it has exactly one; with two or more records, it gets no words.
                if (bs == null && sizes.Count == 1) bs = sizes[0];
                if (bs == null) return "";
                System.Collections.Generic.Dictionary<string, string> props = null;
                // Property read failures leave props null, and the brand is then worked out from
                // the record alone.
                try { props = Db.ItemProps(c.Id); } catch { }
                return BoqScope.FurnitureSpec(LightRef.Brand(def, props), bs);
            }
            catch (Exception e) { Fault.Note("BoqWindow.FurnitureSpec — the line keeps its size words", e); return ""; }
        }

        /// <summary>bf79f34ac3a4 — the lead on a line that carries one
        /// is the way it is billed and opens the menu that changes it;
        /// a right click on the item opens it too.</summary>
        private void OpenScopeMenu(BoqVm line, FrameworkElement at)
        {
            // Only lines that belong to an item have a scope, and the menu needs an element to
            // open against.
            if (line == null || string.IsNullOrEmpty(line.ScopeItem) || at == null) return;
            var menu = new WpfContextMenu { PlacementTarget = at };
            // One checkable entry per scope, with the line's current scope checked. pick is a copy
            // made for each entry, and its click handler uses it.
            foreach (BoqScope.Scope s in BoqScope.All)
            {
                BoqScope.Scope pick = s;
                var mi = new MenuItem { Header = BoqScope.Word(s), IsCheckable = true, IsChecked = s == line.Scope };
                mi.Click += (o, e) => SetScope(line, pick);
                menu.Items.Add(mi);
            }
            // 4fd7d1752ce0 — a run kind's bill style lives in the same menu,
            // kept where the quantity it changes is.
            if (!string.IsNullOrEmpty(line.RunItem))
            {
                menu.Items.Add(new WpfSeparator());
                string way = "";
                // A failed read of the run setting counts as "metre", so the metre entry shows
                // checked.
                try { way = SiteBill.WayOf(Db.GetSetting(SiteBill.SettingKey(line.RunItem))); } catch { way = "metre"; }
                // Ways and WayWords are read in parallel: WayWords[i] is the label for Ways[i].
                for (int i = 0; i < SiteBill.Ways.Length; i++)
                {
                    // w is declared inside the loop, so each click handler keeps its own way.
                    string w = SiteBill.Ways[i];
                    var mi = new MenuItem { Header = SiteBill.WayWords[i], IsCheckable = true, IsChecked = w == way };
                    mi.Click += (o, e) => SetRunWay(line, w);
                    menu.Items.Add(mi);
                }
            }
            // The menu is opened at the name cell through PlacementTarget.
            menu.IsOpen = true;
        }

        private void SetRunWay(BoqVm line, string way)
        {
            // Only run items carry this setting.
            if (line == null || string.IsNullOrEmpty(line.RunItem)) return;
            // The choice is kept in the open project's settings, so with no current project
            // nothing is stored and the footer says so.
            if (_p == null || Db.GetCurrentProject() == null)
            {
                Foot("Open the project first: the choice is kept in its file.", false);
                return;
            }
            // Only "parts" is stored; any other way is stored as "", which SiteBill.WayOf reads
            // back, so metre is the stored default.
            try { Db.SetSetting(SiteBill.SettingKey(line.RunItem), way == "parts" ? way : ""); }
            catch (Exception e)
            {
                Fault.Note("BoqWindow.SetRunWay — the choice was not kept", e);
                Foot("Not kept: " + e.Message, false);
                return;
            }
            // The run way changes the lines an item yields, so the whole bill is rebuilt; rates
            // stay keyed by item key and so are found again for lines that keep their key.
            Build();
            Foot((line.ScopeName ?? "The item") + " bills " + (way == "parts" ? "By Its Parts" : "By the Metre") + " · its rates kept, check them.", true);
        }

        private void SetScope(BoqVm line, BoqScope.Scope s)
        {
            // Picking the scope the line already has does nothing.
            if (line == null || string.IsNullOrEmpty(line.ScopeItem) || s == line.Scope) return;
            if (_p == null || Db.GetCurrentProject() == null)
            {
                Foot("Open the project first: the choice is kept in its file.", false);
                return;
            }
            // The setting is written first; a failure is noted, reported in the footer, and leaves
            // the cache and the bill unchanged.
            try { Db.SetSetting(BoqScope.SettingKey(line.ScopeItem), BoqScope.Store(s)); }
            catch (Exception e)
            {
                Fault.Note("BoqWindow.SetScope — the choice was not kept", e);
                Foot("Not kept: " + e.Message, false);
                return;
            }
            // The cache is updated before Build, so ScopeOf returns the new scope without reading
            // it back.
            _scopes[line.ScopeItem] = s;
            Build();
            Foot((line.ScopeName ?? "The item") + " bills " + BoqScope.Word(s) + " · its rates kept, check them.", true);
        }

        /// <summary>d06c9d6e2400 — the kind's own variants, read once per
        /// window.</summary>
        private readonly Dictionary<string, List<LightVariant>> _lightCodes =
            new Dictionary<string, List<LightVariant>>(StringComparer.Ordinal);

        /// <summary>6d733d6473e6 — each light kind's brand, read once per
        /// window.</summary>
        private readonly Dictionary<string, string> _lightBrand =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>6d733d6473e6 — the lighting bill line: the catalogue
        /// code's words with the brand; the placed variant's own code when it
        /// has one, else the only record of the kind.</summary>
        private string LightLine(CountRow c)
        {
            // First visit for an id loads its variants, a failure giving an empty list, and its
            // brand; both are cached for the window.
            List<LightVariant> vs;
            if (!_lightCodes.TryGetValue(c.Id, out vs))
            {
                try { vs = Db.GetLightVariants(c.Id) ?? new List<LightVariant>(); }
                catch { vs = new List<LightVariant>(); }
                _lightCodes[c.Id] = vs;
                // 656c9662ef81 — the brand from the library record and its
                // properties.
                BlockDef d;
                // Fills _defsById the same way DefOf does when it has not been filled yet, so the
                // brand lookup below has records to search.
                if (_defsById == null)
                {
                    _defsById = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                    try { foreach (var b in _blocks ?? Db.BlocksJobFirst()) if (b != null && !string.IsNullOrEmpty(b.Id)) _defsById[b.Id] = b; }
                    catch { }
                }
                _defsById.TryGetValue(c.Id, out d);
                Dictionary<string, string> props = null;
                try { props = Db.ItemProps(c.Id); } catch { }
                // The brand is cached even when it comes back null, so it is not worked out again.
                _lightBrand[c.Id] = LightRef.Brand(d, props);
            }
            string brand; _lightBrand.TryGetValue(c.Id, out brand);
            // f35756684ac5 — the placed variant's code half, matched
            // case-insensitively with a record of its own; else an unknown
            // code printed bare, else the only record.
            string code = null;
            // The first part of the split variant key is the catalogue code; the other parts are
            // not used here.
            string variant = CountEngine.VariantKey(c.Variant);
            if (!string.IsNullOrEmpty(variant))
            {
                string qual, measure, sh;
                CountEngine.SplitVariantKey(variant, out code, out qual, out measure, out sh);
            }
            LightVariant v = null;
            // A code is matched against the kind's records trimmed and case-insensitively, so "
            // ab12" matches "AB12". A code with no record becomes a bare variant holding only that
            // code.
            if (!string.IsNullOrEmpty(code))
            {
                foreach (LightVariant lv in vs)
                    if (string.Equals((lv.Code ?? "").Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase)) { v = lv; break; }
                if (v == null) v = new LightVariant { Code = code };
            }
            else if (vs.Count == 1) v = vs[0];
            return LightRef.BoqLine(c.Name, brand, v);
        }

        // 4fd7d1752ce0 — frozen once and shared by every line of the bill.
        private static readonly Brush GridLine = Frozen("#3A3A3A");
        /// <summary>
        /// Background for each section's subtotal row.
        /// </summary>
        private static readonly Brush SubRow = Frozen("#2A2A2A");
        /// <summary>
        /// Edge for blank rate boxes, the ghost bar segment and dashed legend swatches.
        /// </summary>
        private static readonly Brush GhostEdge = Frozen("#5A4A2A");

        /// <summary>
        /// Parses a hex colour string into a frozen brush. A frozen brush cannot be changed, so it
        /// can be shared by every cell of every table.
        /// </summary>
        private static Brush Frozen(string hex)
        {
            var b = new SolidColorBrush((WpfColor)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        private static readonly Brush StoneBrush = Frozen("#9A8A78");
        private static readonly Brush GreenBrush = Frozen("#5E9C6A");
        private static readonly Brush LightBrush = Frozen("#6FA8DC");
        private static readonly Brush OtherBrush = Frozen("#8C8C8C");
        /// <summary>
        /// Fill for the blank-value segment of the bar and the unpriced legend swatch.
        /// </summary>
        private static readonly Brush HatchBrush = Hatch();

        private static Brush SectionBrush(string section)
        {
            // 6d733d6473e6 — matched on the prefix, so a section's own subhead
            // still takes its group's colour rather than falling into the
            // uncoloured rest.
            var s = section ?? "";
            // The checks run in order and are case-insensitive, so "Softscape / Shrubs" gives
            // GreenBrush, and anything that matches none of them gives OtherBrush.
            if (s.StartsWith("Hardscape", StringComparison.OrdinalIgnoreCase)) return StoneBrush;
            if (s.StartsWith("Softscape", StringComparison.OrdinalIgnoreCase)) return GreenBrush;
            if (s.StartsWith("Lighting", StringComparison.OrdinalIgnoreCase)) return LightBrush;
            return OtherBrush;
        }

        private static Brush Hatch()
        {
            // 6d733d6473e6 — a repeating line pattern, a diagonal on a tile.
            var pen = new System.Windows.Media.Pen(Frozen("#3A3A3A"), 3);
            var dg = new GeometryDrawing(null, pen, new LineGeometry(new System.Windows.Point(0, 8), new System.Windows.Point(8, 0)));
            var dg2 = new DrawingBrush(dg)
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 8, 8), ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Viewbox = new System.Windows.Rect(0, 0, 8, 8), ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute
            };
            // Frozen so the one static brush can be used in both the bar and the legend.
            dg2.Freeze();
            return dg2;
        }

        private void RenderBand()
        {
            // Non-section lines, blank ones included; blanks add nothing to total because their
            // Rate is 0.
            var priced = _rows.Where(r => !r.IsSection).ToList();
            double total = priced.Sum(r => r.Amount);
            // A blank line is any line whose rate is zero or less.
            int blank = priced.Count(r => r.Rate <= 0);
            // Lines still marked To Check; more than one line can share an item key, and each such
            // line counts.
            int unsaved = priced.Count(r => _filledFrom.ContainsKey(r.ItemKey));

            TotalText.Text = BoqVm.Money(total);
            TotalSub.Inlines.Clear();
            // With no lines, the sub-line says only that nothing registered is placed.
            if (priced.Count == 0) TotalSub.Inlines.Add(new Run("nothing registered is placed"));
            else
            {
                if (blank > 0)
                {
                    // For example 10 lines with 3 blank reads "7 of 10 lines priced · 3 blank, not
                    // in it", with the blank part in amber.
                    TotalSub.Inlines.Add(new Run((priced.Count - blank) + " of " + priced.Count + " lines priced · "));
                    TotalSub.Inlines.Add(new Run(blank + " blank, not in it") { Foreground = Hn.Br(this, "HnAmber") });
                }
                else
                    TotalSub.Inlines.Add(new Run("every one of " + priced.Count + " lines priced"));
            }

            // Sections are taken in row order. Every section starts at 0, so a section made only
            // of blank lines still gets a legend entry of 0.00.
            var sections = _rows.Where(r => r.IsSection).Select(r => r.Section).ToList();
            var sums = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var s in sections) sums[s] = 0;
            foreach (var r in priced) sums[r.Section] += r.Amount;
            double blankValue = 0;
            // Estimates what the blank lines would come to, only for the bar. Each blank uses the
            // last rate it carried anywhere, otherwise the average rate of priced lines in its own
            // section, otherwise 0.
            foreach (var r in priced.Where(x => x.Rate <= 0))
            {
                double f = 0;
                string src;
                f = LastUsed(r.ItemKey, out src);
                if (f <= 0)
                {
                    // 6d733d6473e6 — what the blank would likely come to at
                    // its own section's average priced line; never added into
                    // a section's real total, only onto this estimate.
                    var sib = priced.Where(x => x.Section == r.Section && x.Rate > 0).ToList();
                    if (sib.Count > 0) f = sib.Average(x => x.Rate);
                }
                // This uses the unrounded Qty. For example a blank of qty 12 in a section whose
                // priced lines carry 10 and 20 adds 12 × 15 = 180.
                blankValue += r.Qty * f;
            }

            // The bar and legend are rebuilt from nothing on every call, which is how every rate
            // keystroke repaints them.
            Stack.Children.Clear();
            Stack.ColumnDefinitions.Clear();
            Legend.Children.Clear();

            // Segment widths are shares of the real total plus the blank estimate. For example,
            // sections of 600 and 200 with a 200 estimate get star widths of 0.6, 0.2 and 0.2.
            double grand = total + blankValue;
            int col = 0;
            foreach (string s in sections)
            {
                double v = sums[s];
                // A section worth 0 gets no bar segment but still gets its legend entry.
                if (v > 0 && grand > 0)
                {
                    Stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(v / grand, GridUnitType.Star) });
                    var seg = new Border
                    {
                        Background = SectionBrush(s), Margin = new Thickness(0, 0, 2, 0),
                        Cursor = Cursors.Hand, ToolTip = s + " · " + BoqVm.Money(v), Tag = s
                    };
                    // The segment's Tag holds the section name, and Segment_Click uses it to
                    // scroll to that section's head.
                    seg.MouseLeftButtonUp += Segment_Click;
                    Grid.SetColumn(seg, col++);
                    Stack.Children.Add(seg);
                }
                string shortName = SectionShort(s);
                Legend.Children.Add(LegendEntry(SectionBrush(s), false, shortName, BoqVm.Money(v), false, s));
            }
            // The hatched segment appears only when there is a positive estimate; its tooltip
            // gives the blank count, not the estimate.
            if (blankValue > 0 && grand > 0)
            {
                Stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(blankValue / grand, GridUnitType.Star) });
                var ghost = new Border
                {
                    Background = HatchBrush, BorderBrush = GhostEdge, BorderThickness = new Thickness(1),
                    ToolTip = blank + " blank line" + (blank == 1 ? "" : "s") + " — not in the total"
                };
                Grid.SetColumn(ghost, col++);
                Stack.Children.Add(ghost);
            }
            if (blank > 0)
                Legend.Children.Add(LegendEntry(HatchBrush, true, "unpriced", blank + " line" + (blank == 1 ? "" : "s"), true, null));

            // A bar with nothing to draw still gets one column definition.
            if (Stack.ColumnDefinitions.Count == 0) Stack.ColumnDefinitions.Add(new ColumnDefinition());

            // Unregistered rows are counted from _counts, before the bed rule, and they are never
            // billed.
            int unread = _counts.Count(c => !c.Registered);
            // The footer names where the count came from and when, then adds notes for unbilled
            // kinds and unchecked rates.
            string foot = _counts.Count == 0 ? "no count yet" : "quantities from " + (string.IsNullOrEmpty(_source) ? "the project's count" : _source) + " · " + _countedAt.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (unread > 0) foot += " · " + unread + " kind" + (unread == 1 ? "" : "s") + " placed with no library record " + (unread == 1 ? "is" : "are") + " not in this bill";
            if (unsaved > 0) foot += " · " + unsaved + " rate" + (unsaved == 1 ? "" : "s") + " from another project, unchecked";
            // The footer dot shows the ok colour only when no line is blank and no rate is
            // awaiting a check.
            Foot(foot, blank == 0 && unsaved == 0);
        }

        private static string SectionShort(string s)
        {
            s = s ?? "";
            // Cuts at the first '/', '›' or '>' that is not the first character, so "Hardscape /
            // Paving" shows as "Hardscape".
            int cut = s.IndexOfAny(new[] { '/', '›', '>' });
            return (cut > 0 ? s.Substring(0, cut) : s).Trim();
        }

        private UIElement LegendEntry(Brush swatch, bool dashed, string name, string value, bool amber, string section)
        {
            // A legend entry is clickable only when it names a section; that section is kept in
            // Tag for Segment_Click.
            var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0), Cursor = section != null ? Cursors.Hand : Cursors.Arrow, Tag = section };
            p.Children.Add(new Border
            {
                Width = 9, Height = 9, Background = swatch, Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                BorderBrush = dashed ? GhostEdge : null, BorderThickness = new Thickness(dashed ? 1 : 0)
            });
            p.Children.Add(new TextBlock
            {
                Text = name + " ", FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Hn.Br(this, amber ? "HnAmber" : "HnInk3")
            });
            p.Children.Add(new TextBlock
            {
                Text = value, FontSize = 11, FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Hn.Br(this, amber ? "HnAmber" : "HnInk2")
            });
            if (section != null) p.MouseLeftButtonUp += Segment_Click;
            return p;
        }

        private void Segment_Click(object sender, MouseButtonEventArgs e)
        {
            var el = sender as FrameworkElement;
            // Both bar segments and legend entries carry the section name in Tag; anything else is
            // ignored.
            string s = el != null ? el.Tag as string : null;
            FrameworkElement head;
            // Scrolls the section's head into view; heads are registered by RenderBill, and a
            // failure to scroll is ignored.
            if (s != null && _sectionHeads.TryGetValue(s, out head))
            { try { head.BringIntoView(); } catch { } }
        }

        // ───── the bill ──────────────────────────────────────────────────────
        private readonly Dictionary<string, FrameworkElement> _sectionHeads = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal);
        /// <summary>
        /// Every section's table, so a column resize is applied to all of them together.
        /// </summary>
        private readonly List<Grid> _tables = new List<Grid>();
        // Per section, the cells that move with its rates; repainted alone.
        private readonly Dictionary<string, SectionWidgets> _sectionSums = new Dictionary<string, SectionWidgets>(StringComparer.Ordinal);

        private Hn.Col[] Cols()
        {
            // Built once per window from defaults stored under "boq"; Item is the only column
            // given a star value, so it takes the spare width.
            if (_cols == null) _cols = Hn.Widths("boq", new[]
            {
                new Hn.Col("Code", 68), new Hn.Col("Item", 200, 1), new Hn.Col("Unit", 46),
                new Hn.Col("Qty", 90), new Hn.Col("Rate", 118), new Hn.Col("Amount", 124)
            });
            return _cols;
        }
        /// <summary>
        /// A column with a star value shares the spare width; any other column is a fixed number of
        /// pixels.
        /// </summary>
        private static GridLength ColLength(Hn.Col c) { return c.Star > 0 ? new GridLength(c.Star, GridUnitType.Star) : new GridLength(c.Width); }

        private void ApplyCols()
        {
            var cols = Cols();
            // Only as many columns as both the layout and the grid have are resized.
            foreach (Grid g in _tables)
                for (int i = 0; i < cols.Length && i < g.ColumnDefinitions.Count; i++)
                    g.ColumnDefinitions[i].Width = ColLength(cols[i]);
        }

        private void ColDrag(int i, double delta)
        {
            var cols = Cols();
            // A star column is first turned into a fixed width taken from its rendered width, at
            // least 52. For example, Item drawn at 310 and dragged by +20 becomes a fixed 330.
            double now = cols[i].Star > 0 ? Math.Max(52, ActualCol(i)) : cols[i].Width;
            // A drag cannot make a column narrower than 24.
            cols[i].Width = Math.Max(24, now + delta);
            cols[i].Star = 0;
            // The new widths are saved under "boq" and then pushed to every table.
            Hn.SaveWidths("boq", cols);
            ApplyCols();
        }

        private double ActualCol(int i)
        {
            // Measures from the first table; with no table, or a bad index, it returns 96.
            try { return _tables.Count > 0 ? _tables[0].ColumnDefinitions[i].ActualWidth : 96; }
            catch { return 96; }
        }

        private void ColFit(int i)
        {
            var cols = Cols();
            // Starts from the header's own width, then widens the column to its longest text.
            double best = Hn.TextWidth(this, cols[i].Head, false);
            foreach (BoqVm r in _rows)
            {
                // Section rows have no cells in these columns.
                if (r.IsSection) continue;
                string t;
                bool mono;
                switch (i)
                {
                    case 0: t = r.Code ?? r.Ref; mono = true; break;
                    case 1: t = r.Name + (string.IsNullOrEmpty(r.Spec) ? "" : "   " + r.Spec); mono = false; break;
                    case 2: t = r.Unit; mono = false; break;
                    case 3: t = r.QtyText; mono = true; break;
                    // The rate column is measured as if every rate were at least 999,999.00, so a
                    // short rate does not shrink the box below room for typing a large one.
                    case 4: t = BoqVm.Money(Math.Max(r.Rate, 999999)); mono = true; break;
                    default: t = BoqVm.Money(r.Amount); mono = true; break;
                }
                best = Math.Max(best, Hn.TextWidth(this, t, mono));
            }
            // The Item column gets 8 extra pixels; every column is at least 24 wide and becomes
            // fixed.
            cols[i].Width = Math.Max(24, best + (i == 1 ? 8 : 0));
            cols[i].Star = 0;
            Hn.SaveWidths("boq", cols);
            ApplyCols();
        }

        private void RenderBill()
        {
            // Clears the drawn tables and every map of section widgets, then redraws everything
            // from _rows.
            Host.Children.Clear();
            _sectionHeads.Clear();
            _sectionSums.Clear();
            _tables.Clear();
            // Widget handles on the rows are cleared, so PaintGhost and the handlers never touch
            // controls from a table that is no longer shown.
            foreach (var r in _rows) { r.RateBox = null; r.GhostText = null; r.FromText = null; r.AmountText = null; }

            // With no rows, a hint is shown instead; its wording depends on whether anything was
            // counted at all.
            if (_rows.Count == 0)
            {
                Host.Children.Add(Hn.Hint(this, _counts.Count == 0
                    ? "Nothing is counted yet — place something, or register this project's drawings."
                    : "Nothing registered is placed. Only library items can be billed."));
                return;
            }

            // Each section head row in _rows becomes a head bar and one table; its lines are the
            // non-section rows with the same Section name.
            foreach (BoqVm section in _rows.Where(r => r.IsSection))
            {
                string secKey = section.Section;
                var lines = _rows.Where(r => !r.IsSection && r.Section == secKey).ToList();

                // In the dock panel the swatch sits on the left. The sum is docked right first and
                // the blank note after it, so the note sits just left of the sum, and the title
                // fills what remains as the last child.
                var head = new DockPanel { Height = 30, Margin = new Thickness(0, 8, 0, 6), LastChildFill = true };
                var swatch = new Border
                {
                    Width = 4, Height = 14, Background = SectionBrush(secKey), Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                DockPanel.SetDock(swatch, WpfDock.Left);
                head.Children.Add(swatch);
                var sumBlock = Hn.Number(new TextBlock
                {
                    FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                DockPanel.SetDock(sumBlock, WpfDock.Right);
                head.Children.Add(sumBlock);
                // 6d733d6473e6 — what is still blank, said on the head's own
                // line, amber, the way the value column below already reads it.
                var blankLine = new TextBlock
                {
                    FontSize = 10.5, Foreground = Hn.Br(this, "HnAmber"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
                };
                DockPanel.SetDock(blankLine, WpfDock.Right);
                head.Children.Add(blankLine);
                head.Children.Add(new TextBlock
                {
                    Text = secKey, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                Host.Children.Add(head);
                // The head is kept by section name, for scrolling from the bar and the legend.
                _sectionHeads[secKey] = head;

                // One table per section, columns shared across tables.
                var g = new Grid { Background = Hn.Br(this, "HnShot"), Margin = new Thickness(0, 0, 0, 4) };
                // Every table gets the same column widths from Cols, so the columns line up across
                // sections.
                foreach (Hn.Col cd in Cols()) g.ColumnDefinitions.Add(new ColumnDefinition { Width = ColLength(cd) });
                _tables.Add(g);

                // 6d733d6473e6 — the table's own outer edge, one line round it.
                var wrap = new Border { BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1), Child = g };

                int row = 0;
                // Header row: the column names, each with a grip to drag or fit.
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
                Hn.Col[] widths = Cols();
                for (int i = 0; i < widths.Length; i++) {
                    var cell = new Grid();
                    cell.Children.Add(HeadText(widths[i].Head, i >= 3));
                    if (i < widths.Length - 1) cell.Children.Add(Hn.Grip(this, i, ColDrag, ColFit));
                    Cell(g, row, i, cell, Hn.Br(this, "HnHeader"));
                }
                row++;

                foreach (BoqVm li in lines)
                {
                    // Line rows grow to fit a two-line name but are never shorter than 30.
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 30 });
                    BoqVm line = li;
                    // A line with no rate is drawn as blank: amber edge, empty rate box and a dash
                    // for the amount.
                    bool ghost = line.Rate <= 0;

                    // The code cell shows the short code, or the Ref when there is none.
                    var codeCell = Cell(g, row, 0, Mono((line.Code ?? line.Ref), "HnInk2", false), null);
                    // A blank line gets a 3-pixel amber left edge on its code cell; PaintBlankEdge
                    // changes this edge later when the rate changes.
                    if (ghost) codeCell.BorderThickness = new Thickness(3, 0, 1, 1);
                    codeCell.BorderBrush = ghost ? Hn.Br(this, "HnAmber") : GridLine;
                    if (ghost) codeCell.Tag = "blank";

                    // 6d733d6473e6 — the item's own name carries the wrap and
                    // the scope lead rides within it, clicking through onto the
                    // bill's one scope menu; two lines set by the line height,
                    // trimmed past that.
                    var second = new TextBlock
                    {
                        FontSize = 11.5, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, MaxHeight = 32, LineHeight = 14,
                        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 2, 8, 2),
                        Foreground = Hn.Br(this, "HnInk")
                    };
                    // The lead run takes the click itself and marks it handled, so the click does
                    // not go on to the text block's other handlers.
                    if (!string.IsNullOrEmpty(line.Lead))
                    {
                        var lead = new Run(line.Lead + " ") { Foreground = Hn.Br(this, "HnSelEdge"), Cursor = Cursors.Hand };
                        lead.MouseLeftButtonUp += (s3, e3) => { OpenScopeMenu(line, second); e3.Handled = true; };
                        second.Inlines.Add(lead);
                    }
                    // A right click anywhere on the name opens the same menu.
                    second.MouseRightButtonUp += (s3, e3) => { OpenScopeMenu(line, second); e3.Handled = true; };
                    second.Inlines.Add(new Run(line.Name ?? ""));
                    if (!string.IsNullOrEmpty(line.Spec))
                        second.Inlines.Add(new Run("   " + line.Spec) { FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
                    // The rate note, when there is one, is shown only as the name's tooltip.
                    if (!string.IsNullOrEmpty(line.Note)) second.ToolTip = line.Note;
                    Cell(g, row, 1, second, null);

                    Cell(g, row, 2, Plain(line.Unit ?? "", "HnInk3"), null);
                    Cell(g, row, 3, Mono(line.QtyText, "HnInk", true), null);

                    // The rate box, the last-used rate and the from line sit together in one grid
                    // cell, and PaintGhost decides which of them are visible.
                    var rateCell = new Grid { Margin = new Thickness(4, 0, 4, 0) };
                    // Tag links the box back to its line for every handler. A blank rate shows an
                    // empty box rather than 0.00, which PaintGhost relies on to decide whether to
                    // show the last rate.
                    var box = Hn.Number(new TextBox
                    {
                        Height = 24, FontSize = 11.5, TextAlignment = TextAlignment.Right,
                        Padding = new Thickness(6, 0, 6, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                        Background = Hn.Br(this, "HnSunken"),
                        Foreground = Hn.Br(this, "HnInk"),
                        BorderBrush = ghost ? GhostEdge : Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                        Text = ghost ? "" : BoqVm.Money(line.Rate), Tag = line
                    });
                    Hn.NumericOnly(box);
                    // Selecting all on focus means a typed figure replaces the old rate instead of
                    // being added to it.
                    box.GotKeyboardFocus += (s2, e2) => box.SelectAll();
                    box.PreviewKeyDown += Rate_KeyDown;
                    // TextChanged updates the line live, while LostFocus and Return store the
                    // rate.
                    box.TextChanged += Rate_TextChanged;
                    box.LostFocus += Rate_LostFocus;
                    rateCell.Children.Add(box);

                    // 6d733d6473e6 — the last rate the item was given, taken by a
                    // click rather than the tab key.
                    var ghostRate = new TextBlock
                    {
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                        Cursor = Cursors.Hand, FontFamily = new FontFamily("Consolas"), FontSize = 11,
                        Foreground = Hn.Br(this, "HnInkOff"), Tag = line,
                        Visibility = Visibility.Collapsed
                    };
                    // Clicking the last rate takes it in through Ghost_Click; a mouse click is
                    // needed because the tab key moves past it.
                    ghostRate.MouseLeftButtonUp += Ghost_Click;
                    rateCell.Children.Add(ghostRate);

                    // 6d733d6473e6 — pinned to the rate cell's bottom edge; the
                    // one place an unchecked rate asks to be confirmed.
                    var fromLine = new TextBlock
                    {
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 6, -1),
                        FontSize = 9, Foreground = Hn.Br(this, "HnAmber"),
                        Cursor = Cursors.Hand, Tag = line, Visibility = Visibility.Collapsed
                    };
                    fromLine.MouseLeftButtonUp += Confirm_Click;
                    rateCell.Children.Add(fromLine);
                    Cell(g, row, 4, rateCell, null);

                    var amt = Mono(ghost ? "—" : BoqVm.Money(line.Amount), ghost ? "HnAmber" : "HnInk", true);
                    amt.FontWeight = ghost ? FontWeights.Normal : FontWeights.SemiBold;
                    Cell(g, row, 5, amt, null);

                    // The widgets are kept on the line, so rate changes repaint just this row
                    // instead of rebuilding the table.
                    line.RateBox = box; line.GhostText = ghostRate; line.FromText = fromLine; line.AmountText = amt;
                    PaintGhost(line);
                    row++;
                }

                // Section subtotal
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
                var subLeft = Plain("", "HnInk3");
                Cell(g, row, 0, subLeft, SubRow, 5);
                var subRight = Mono("", "HnInk2", true);
                subRight.FontWeight = FontWeights.SemiBold;
                Cell(g, row, 5, subRight, SubRow);

                Host.Children.Add(wrap);
                // The section's widgets are registered before PaintSection, which looks them up by
                // section name.
                _sectionSums[secKey] = new SectionWidgets { Sum = sumBlock, Blank = blankLine, SubLeft = subLeft, SubRight = subRight };
                PaintSection(secKey);
            }
        }

        private void PaintSection(string s)
        {
            SectionWidgets w;
            // A section that is not drawn is skipped.
            if (!_sectionSums.TryGetValue(s, out w)) return;
            // Sums the amounts of the section's lines; blanks add 0 and are counted separately.
            var priced = _rows.Where(r => !r.IsSection && r.Section == s).ToList();
            double sum = priced.Sum(r => r.Amount);
            int blank = priced.Count(r => r.Rate <= 0);
            w.Sum.Text = BoqVm.Money(sum);
            w.Blank.Text = blank > 0 ? "· " + blank + " blank" : "";
            // For example, a section with one blank line shows "· 1 blank" on its head and "Paving
            // ·  1 blank line not in it" in its subtotal row.
            w.SubLeft.Text = s + (blank > 0 ? "  ·  " + blank + " blank line" + (blank == 1 ? "" : "s") + " not in it" : "");
            w.SubRight.Text = BoqVm.Money(sum);
        }

        private Border Cell(Grid g, int row, int col, UIElement content, Brush background)
        {
            // A cell that spans one column.
            return Cell(g, row, col, content, background, 1);
        }

        private Border Cell(Grid g, int row, int col, UIElement content, Brush background, int span)
        {
            // Each cell draws only its right and bottom edges, so neighbouring cells share a
            // single grid line.
            var b = new Border
            {
                BorderBrush = GridLine, BorderThickness = new Thickness(0, 0, 1, 1),
                Background = background, Child = content
            };
            Grid.SetRow(b, row);
            Grid.SetColumn(b, col);
            // A span is set only when it is wider than one column.
            if (span > 1) Grid.SetColumnSpan(b, span);
            g.Children.Add(b);
            return b;
        }

        private TextBlock HeadText(string t, bool right)
        {
            // Header text, right-aligned for the number columns.
            return new TextBlock
            {
                Text = t, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk2"),
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left
            };
        }

        private TextBlock Mono(string t, string brush, bool right)
        {
            // Text in the code font with ellipsis trimming; the right-aligned ones are also passed
            // through Hn.Number.
            var tb = new TextBlock
            {
                Text = t ?? "", FontFamily = Hn.CodeFont, FontSize = 11.5,
                Foreground = Hn.Br(this, brush), Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = right ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            return right ? Hn.Number(tb) : tb;
        }

        private TextBlock Plain(string t, string brush)
        {
            // Plain caption text used for units and the subtotal label.
            return new TextBlock
            {
                Text = t ?? "", FontSize = 11, Foreground = Hn.Br(this, brush), Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        // The last rate an item carried anywhere, read once per item until
        // the next recount.
        private readonly Dictionary<string, KeyValuePair<double, string>> _lastUsed =
            new Dictionary<string, KeyValuePair<double, string>>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the last rate the item carried in any project, with a short where-and-when
        /// label. Each item is read once and cached until Recount clears the cache; a failed read
        /// gives 0 and is cached the same way.
        /// </summary>
        private double LastUsed(string itemKey, out string from)
        {
            KeyValuePair<double, string> s;
            if (!_lastUsed.TryGetValue(itemKey, out s))
            {
                double v = 0;
                string note = "", origin = "";
                try { v = Db.LastRateAnywhere(itemKey, out origin, out note); }
                catch (Exception ex) { Fault.Note("BoqWindow.LastUsed", ex); v = 0; }
                // The label starts with the trimmed note, which may be empty.
                string where = (note ?? "").Trim();
                DateTime when;
                // When the origin's first seven characters parse as year and month, the month's
                // short English name is added after the note.
                if (!string.IsNullOrEmpty(origin) && origin.Length >= 7
                    && DateTime.TryParseExact(origin.Substring(0, 7), "yyyy-MM",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                    where = where + (where.Length > 0 ? " " : "") + when.ToString("MMM", CultureInfo.InvariantCulture);
                s = new KeyValuePair<double, string>(v, where);
                _lastUsed[itemKey] = s;
            }
            from = s.Value;
            return s.Key;
        }

        /// <summary>Shows, in a blank rate cell, the rate the item last
        /// carried in any project, taken with a click rather than the tab
        /// key; and marks a rate taken from elsewhere until it is
        /// confirmed.</summary>
        private void PaintGhost(BoqVm line)
        {
            // Rows without drawn widgets, such as those cleared by RenderBill, are skipped.
            if (line.GhostText == null) return;
            // The last rate is offered only on a blank line whose box is also empty, so a partly
            // typed figure hides it.
            bool show = line.Rate <= 0 && string.IsNullOrEmpty(line.RateBox.Text);
            string from = "";
            double last = show ? LastUsed(line.ItemKey, out from) : 0;
            // Nothing is offered when the item never carried a positive rate.
            if (show && last > 0)
            {
                line.GhostText.Inlines.Clear();
                // 15700fe52e90 — the word gets the caption face; the figure
                // stays in the cell's mono face.
                line.GhostText.Inlines.Add(new Run("last " + (string.IsNullOrEmpty(from) ? "" : from) + "  ")
                    { FontFamily = new FontFamily("Segoe UI"), FontSize = 9.5 });
                line.GhostText.Inlines.Add(new Run(BoqVm.Money(last)));
                line.GhostText.ToolTip = "The rate this item last carried" + (string.IsNullOrEmpty(from) ? "" : " on " + from) + " — click to take it.";
                line.GhostText.Visibility = Visibility.Visible;
            }
            else line.GhostText.Visibility = Visibility.Collapsed;

            // 80834346a9a0 — the To Check mark is read once per item.
            LoadUnchecked(line.ItemKey);

            string origin;
            // A To Check line shows its origin and Confirm under the box, and the box stays amber
            // until the line is typed over or confirmed.
            if (_filledFrom.TryGetValue(line.ItemKey, out origin))
            {
                line.FromText.Text = "from " + origin + " · Confirm";
                line.FromText.Visibility = Visibility.Visible;
                // f35756684ac5 — a To Check rate stands amber until it is
                // typed or confirmed.
                line.RateBox.Foreground = Hn.Br(this, "HnAmber");
                line.RateBox.BorderBrush = Hn.Br(this, "HnAmber");
                line.RateBox.ToolTip = "Taken from " + origin + " — not yet checked by you. Typing it, or Confirm under it, makes it yours.";
                line.FromText.ToolTip = "To check: this rate came from " + origin + ". Click Confirm when it is right for this project.";
                return;
            }
            // Otherwise the box goes back to plain ink, with the ghost edge on blank lines and the
            // usual edge on priced ones.
            line.FromText.Visibility = Visibility.Collapsed;
            line.RateBox.Foreground = Hn.Br(this, "HnInk");
            line.RateBox.BorderBrush = line.Rate <= 0 ? GhostEdge : Hn.Br(this, "HnEdge");
            line.RateBox.ToolTip = null;
        }

        private void Ghost_Click(object sender, MouseButtonEventArgs e)
        {
            var el = sender as FrameworkElement;
            var line = el != null ? el.Tag as BoqVm : null;
            // Clicks without a line or a project do nothing.
            if (line == null || _p == null) return;
            string from;
            double last = LastUsed(line.ItemKey, out from);
            // If the cached last rate is no longer positive, nothing is taken.
            if (last <= 0) return;
            e.Handled = true;
            // The mark is set and stored before Commit, so Commit's own PaintGhost already draws
            // the line amber with its origin.
            _filledFrom[line.ItemKey] = string.IsNullOrEmpty(from) ? "another project" : from;
            SaveUnchecked(line.ItemKey, _filledFrom[line.ItemKey]);
            // The box is filled under the guard, so Rate_TextChanged does not remove the mark that
            // was just set.
            _loading = true;
            line.RateBox.Text = BoqVm.Money(last);
            _loading = false;
            // Stores the taken rate for this project, exactly as a typed one would be.
            Commit(line, last);
        }

        private static double Parse(string s)
        {
            // Thousands separators are removed before parsing, so "1,250.5" reads as 1250.5.
            string t = (s ?? "").Replace(",", "").Trim();
            if (t.Length == 0) return 0;
            double v;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0;
            // Text that does not parse, and any value of zero or less, gives 0, which the bill
            // treats as blank; for example "-3" and "abc" both give 0.
            return v > 0 ? v : 0;
        }

        private void Rate_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Changes made under the guard by the code itself are not typing.
            if (_loading) return;
            var box = sender as TextBox;
            var line = box != null ? box.Tag as BoqVm : null;
            if (line == null) return;

            // Typing is a commitment — the row stops being borrowed the moment
            // a figure goes in.
            if (_filledFrom.Remove(line.ItemKey)) SaveUnchecked(line.ItemKey, null);

            double v = Parse(box.Text);
            // Only Rate changes here. Saved and the stored rate wait for Commit, so Escape can
            // still go back to Saved.
            line.Rate = v;
            line.AmountText.Text = v > 0 ? BoqVm.Money(line.Amount) : "—";
            // A live priced amount is drawn in the ok colour; Commit's flash later settles it back
            // to plain ink.
            line.AmountText.Foreground = Hn.Br(this, v > 0 ? "HnOk" : "HnAmber");
            line.AmountText.FontWeight = v > 0 ? FontWeights.SemiBold : FontWeights.Normal;
            line.GhostText.Visibility = Visibility.Collapsed;
            line.FromText.Visibility = Visibility.Collapsed;
            // 4fd7d1752ce0 — the section's own totals and the band move with
            // every rate change; not the whole table.
            PaintSection(line.Section);
            RenderBand();
        }

        private void Rate_LostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            var line = box != null ? box.Tag as BoqVm : null;
            if (line == null) return;
            // Leaving a box stores whatever it parses to, with an empty box storing 0, that is,
            // blank.
            Commit(line, Parse(box.Text));
        }

        private void Rate_KeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            var line = box != null ? box.Tag as BoqVm : null;
            if (line == null) return;
            // Return stores the rate and jumps to the next blank line. The focus move then raises
            // LostFocus on this box, whose second Commit finds no change and so writes no footer.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                Commit(line, Parse(box.Text));
                BoqVm next = NextBlankAfter(line);
                if (next != null && next.RateBox != null)
                {
                    try { next.RateBox.BringIntoView(); } catch { }
                    // Both calls are made: Focus moves focus within the window, and Keyboard.Focus
                    // makes sure the box also has keyboard focus.
                    next.RateBox.Focus();
                    System.Windows.Input.Keyboard.Focus(next.RateBox);
                }
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                line.Rate = line.Saved;
                _loading = true;
                // The box is reset under the guard, so the reset is not taken as typing.
                box.Text = line.Rate > 0 ? BoqVm.Money(line.Rate) : "";
                _loading = false;
                line.AmountText.Text = line.Rate > 0 ? BoqVm.Money(line.Amount) : "—";
                // After Escape a priced amount is drawn in plain ink rather than the ok colour,
                // since nothing new was stored.
                line.AmountText.Foreground = Hn.Br(this, line.Rate > 0 ? "HnInk" : "HnAmber");
                line.AmountText.FontWeight = line.Rate > 0 ? FontWeights.SemiBold : FontWeights.Normal;
                PaintGhost(line);
                PaintSection(line.Section);
                RenderBand();
            }
        }

        private BoqVm NextBlankAfter(BoqVm line)
        {
            // Walks forward from the line and wraps past the end. For example, from C in A,
            // B(blank), C it checks A and then returns B. A line that is not in the list starts
            // the walk at index 0.
            var lines = _rows.Where(r => !r.IsSection).ToList();
            int at = lines.IndexOf(line);
            for (int i = 1; i <= lines.Count; i++)
            {
                BoqVm n = lines[(at + i) % lines.Count];
                // The line itself is skipped, so null means no other line is blank.
                if (!ReferenceEquals(n, line) && n.Rate <= 0) return n;
            }
            return null;
        }

        private void Commit(BoqVm line, double rate)
        {
            // Nothing is stored without a project or a line.
            if (_p == null || line == null) return;
            // The change is measured against the stored rate, with a 1e-7 tolerance, and only a
            // real change writes the saved message to the footer.
            bool changed = Math.Abs(line.Saved - rate) > 1e-7;
            line.Rate = rate;
            line.Saved = rate;

            // The rate is stored with the line's unit and note under the project id and item key;
            // a failure is reported in the footer and the cells are left as they are.
            try { Db.SetRate(_p.Id, line.ItemKey, rate, line.Unit, line.Note); }
            catch (Exception ex)
            {
                Fault.Note("BoqWindow.SetRate", ex);
                Foot("the rate was not saved — " + ex.Message, false);
                return;
            }

            _loading = true;
            // The box is rewritten in money format, so "1250.5" shows as "1,250.50"; this runs
            // under the guard.
            line.RateBox.Text = rate > 0 ? BoqVm.Money(rate) : "";
            _loading = false;
            line.AmountText.Text = rate > 0 ? BoqVm.Money(line.Amount) : "—";
            line.AmountText.FontWeight = rate > 0 ? FontWeights.SemiBold : FontWeights.Normal;
            line.AmountText.Foreground = Hn.Br(this, rate > 0 ? "HnOk" : "HnAmber");
            // A committed figure flashes once and then settles to the cell's
            // own ink; a blank stays amber.
            if (rate > 0) Flash(line);
            else line.AmountText.Foreground = Hn.Br(this, "HnAmber");
            // The code cell's edge follows the new rate, amber while it is blank.
            PaintBlankEdge(line);

            // Repaints the ghost and mark for the line, then its section, then the band.
            PaintGhost(line);
            PaintSection(line.Section);
            RenderBand();
            if (changed) Foot((line.Code ?? line.Ref) + " · " + (rate > 0 ? Currency + " " + BoqVm.Money(rate) : "blank") + " · saved", rate > 0);
        }

        private void PaintBlankEdge(BoqVm line)
        {
            // Re-walk the cell on the table, cheaply: find the Rate cell's
            // border by walking up from the box.
            var cell = line.RateBox.Parent as System.Windows.Controls.Grid;
            var b = cell != null ? cell.Parent as System.Windows.Controls.Border : null;
            var g = b != null ? b.Parent as System.Windows.Controls.Grid : null;
            if (g == null) return;
            int row = Grid.GetRow(b);
            foreach (UIElement child in g.Children)
            {
                var border = child as System.Windows.Controls.Border;
                if (border == null || Grid.GetRow(border) != row || Grid.GetColumn(border) != 0) continue;
                bool blank = line.Rate <= 0;
                border.BorderThickness = new Thickness(blank ? 3 : 0, 0, 1, 1);
                border.BorderBrush = blank ? Hn.Br(this, "HnAmber") : GridLine;
                return;
            }
        }

        private void Flash(BoqVm line)
        {
            // A one-shot 900 ms timer turns the amount from the ok colour back to plain ink, but
            // only if the line is still drawn and priced by then.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            t.Tick += (a, b) =>
            {
                t.Stop();
                try { if (line.AmountText != null && line.Rate > 0) line.AmountText.Foreground = Hn.Br(this, "HnInk"); }
                catch { }
            };
            t.Start();
        }

        // The single currency for the bill, kept per project; shown as its
        // code, never a symbol.

        private void CurPick_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made while filling or resetting the picker are ignored.
            if (_loading) return;
            string v = CurPick.SelectedItem as string;
            if (!string.IsNullOrEmpty(v)) CurCommit(v);
        }

        private void CurPick_KeyDown(object sender, KeyEventArgs e)
        {
            // Return stores what was typed; Escape puts back the current code under the guard
            // without storing anything.
            if (e.Key == Key.Return) { e.Handled = true; CurCommit(CurPick.Text); }
            else if (e.Key == Key.Escape) { e.Handled = true; _loading = true; CurPick.Text = _currency; _loading = false; }
        }

        private void CurPick_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the picker stores its text unless the code is resetting it.
            if (!_loading) CurCommit(CurPick.Text);
        }

        private void CurCommit(string typed)
        {
            // The text is trimmed and uppercased, so " usd" becomes "USD". An empty code or one
            // longer than six characters keeps the current currency.
            string v = (typed ?? "").Trim().ToUpperInvariant();
            if (v.Length == 0 || v.Length > 6) v = _currency;
            if (v != _currency)
            {
                _currency = v;
                // A failed store is noted, and the window still uses the new code until it closes.
                try { Db.SetSetting("boq_currency", v); }
                catch (Exception ex) { Fault.Note("BoqWindow.boq_currency", ex); }
                Foot("Currency is " + v + " for this project", true);
                // The band is repainted so the footer and totals follow the new code.
                try { RenderBand(); } catch { }
            }
            _loading = true;
            // A typed code not yet in the list is added, so the picker can show it; this is done
            // under the guard.
            if (!CurPick.Items.Contains(_currency)) CurPick.Items.Add(_currency);
            CurPick.Text = _currency;
            _loading = false;
        }

        private void OnSettled()
        {
            try
            {
                // A hidden or minimised window ignores the event entirely and does not recount.
                if (!IsVisible || WindowState == System.Windows.WindowState.Minimized) return;

                // Every settle event restarts the 1.5 s timer, so a burst of events leads to a
                // single recount after it ends.
                if (_settleTimer == null)
                {
                    _settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                    _settleTimer.Tick += (a, b) =>
                    {
                        // A rate is being typed right now: the count waits
                        // until the page is at rest.
                        var focused = System.Windows.Input.Keyboard.FocusedElement as TextBox;
                        // While a rate box has keyboard focus the tick returns without stopping,
                        // so the timer fires again every 1.5 s until the box loses focus.
                        if (focused != null && focused.Tag is BoqVm) return;

                        _settleTimer.Stop();
                        Recount();
                    };
                }
                _settleTimer.Stop();
                _settleTimer.Start();
            }
            catch (Exception e) { Fault.Note("BoqWindow.OnSettled", e); }
        }

        /// <summary>Counts again the way the window was asked, then works out
        /// what moved — by item and unit, the same pair the rates are keyed
        /// by — and says so quietly in the footer. 6d733d6473e6.</summary>
        private void Recount()
        {
            // Without a delegate there is nothing to recount with.
            if (_recount == null) return;
            try
            {
                // Snapshot of the old quantities keyed by item key and unit, the same pair the
                // rates are keyed by; if two lines share a key, the later line wins.
                var before = new Dictionary<string, KeyValuePair<string, double>>(StringComparer.Ordinal);
                foreach (BoqVm r in _rows)
                    if (!r.IsSection && r.ItemKey != null)
                        before[r.ItemKey + "|" + r.Unit] = new KeyValuePair<string, double>(r.Name ?? r.Description, r.Qty);

                var counted = _recount();
                // A null result keeps the old counts, and the bill is still rebuilt.
                if (counted != null) _counts = counted;
                _countedAt = DateTime.Now;
                // Clears the cached last rates so blanks read them again. Scopes, To Check marks
                // and the marks already read are kept.
                _lastUsed.Clear();
                Build();

                var notes = new List<string>();
                var after = new HashSet<string>(StringComparer.Ordinal);
                foreach (BoqVm li in _rows)
                {
                    if (li.IsSection || li.ItemKey == null) continue;
                    string key = li.ItemKey + "|" + li.Unit;
                    after.Add(key);
                    KeyValuePair<string, double> old;
                    // A key not in the snapshot is new. A quantity that moved by more than 1e-6 is
                    // written as old → new, for example "Paving 10 → 12".
                    if (!before.TryGetValue(key, out old))
                        notes.Add((li.Name ?? li.Description) + " new " + BoqVm.Fmt(li.Qty));
                    else if (Math.Abs(old.Value - li.Qty) > 1e-6)
                        notes.Add((li.Name ?? li.Description) + " " + BoqVm.Fmt(old.Value) + " → " + BoqVm.Fmt(li.Qty));
                }
                // Keys in the snapshot but not in the new bill are reported as gone, under their
                // old name.
                foreach (KeyValuePair<string, KeyValuePair<string, double>> kv in before)
                    if (!after.Contains(kv.Key)) notes.Add(kv.Value.Key + " gone");

                // Only the first four notes are listed, followed by "+N more"; when nothing moved,
                // the footer is left as it was.
                if (notes.Count > 0)
                    Foot("counted again " + _countedAt.ToString("HH:mm", CultureInfo.InvariantCulture) + " · "
                        + string.Join(" · ", notes.Take(4).ToArray()) + (notes.Count > 4 ? " · +" + (notes.Count - 4) + " more" : ""), true);
            }
            catch (Exception e)
            {
                // A failure is noted and reported in the footer; the bill keeps whatever Build
                // last drew.
                Fault.Note("BoqWindow.Recount", e);
                Foot("the count was not read again — " + e.Message, false);
            }
        }

        // A rate carried in from another project stays marked To Check until
        // the user says it is right; the mark is kept in the project's
        // settings.
        private static string UncheckedKey(string itemKey)
        {
            // One setting per item key, holding the origin of a rate taken from elsewhere.
            return "boq_unchecked_" + itemKey;
        }

        private void SaveUnchecked(string itemKey, string from)
        {
            // Clearing a mark stores "", which LoadUnchecked reads back as no mark; a failed write
            // is only noted.
            try { Db.SetSetting(UncheckedKey(itemKey), from ?? ""); }
            catch (Exception e) { Fault.Note("BoqWindow — the To Check mark was not kept", e); }
        }

        // The origin is settings data, not part of a row's identity, so it is
        // read on the first request of a row and then held in the copy this
        // window already keeps — the marks are read once, not per paint.
        private readonly System.Collections.Generic.HashSet<string> _uncheckedRead = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        private void LoadUnchecked(string itemKey)
        {
            // HashSet.Add returns false for an item already read, so each item's setting is read
            // at most once per window.
            if (string.IsNullOrEmpty(itemKey) || !_uncheckedRead.Add(itemKey)) return;
            try
            {
                string w = Db.GetSetting(UncheckedKey(itemKey));
                // A blank stored value adds no mark; the origin is trimmed.
                if (!string.IsNullOrWhiteSpace(w)) _filledFrom[itemKey] = w.Trim();
            }
            catch { }
        }

        private void Confirm_Click(object sender, MouseButtonEventArgs e)
        {
            var el = sender as FrameworkElement;
            var line = el != null ? el.Tag as BoqVm : null;
            // Tag carries the line, the same way the rate boxes do.
            if (line == null) return;
            e.Handled = true;
            // Confirm clears the mark and its setting but does not write the rate again, since
            // Commit already stored it when it was taken.
            _filledFrom.Remove(line.ItemKey);
            SaveUnchecked(line.ItemKey, null);
            // The figure now belongs to this bill.
            PaintGhost(line);
            Foot((line.Code ?? line.Ref) + " · " + Currency + " " + BoqVm.Money(line.Rate) + " · confirmed", true);
        }

        private void Foot(string text, bool ok)
        {
            try
            {
                // Line breaks become spaces, so any message, including an exception text, stays on
                // the single footer line.
                if (FootLine != null) FootLine.Text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
                // ok picks the ok colour and anything else amber; the controls are null-checked
                // and any failure is swallowed.
                if (FootDot != null) FootDot.Fill = Hn.Br(this, ok ? "HnOk" : "HnAmber");
            }
            catch { }
        }

        // ───── export ──────────────────────────────────────────────────────
        private DateTime _exportWhen = DateTime.Now;

        /// <summary>Taken once per export, so an .xlsx and its .csv carry the
        /// SAME stamp and can never be confused for two different moments.</summary>
        private string ExportPath(string ext)
        {
            // f4e2ac38e31e — the project's export shelf; a free name stamped
            // with the export's time.
            string dir = ExportFolder.Shelf("BOQ");
            // The export folder is created if needed. FreePath is given a name stamped with
            // _exportWhen, so the .xlsx and .csv of one export share a stamp.
            Directory.CreateDirectory(dir);
            return ProjectHomes.FreePath(System.IO.Path.Combine(dir, ProjectHomes.FileName(ProjectHomes.Word(_p), "BOQ", _exportWhen, ext)));
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            string file = null;
            // The stamp is taken once, before either file is written.
            _exportWhen = DateTime.Now;
            // The workbook is written first. If the csv then fails, the xlsx stays on disk and the
            // footer reports the failure.
            try { file = WriteXlsx(); WriteCsv(); }
            catch (Exception ex)
            {
                Fault.Note("BoqWindow.Export", ex);
                Foot("export failed — " + ex.Message, false);
                return;
            }
            int blank = _rows.Count(r => !r.IsSection && r.Rate <= 0);
            // The footer points at the workbook and warns when blank lines were exported without
            // prices.
            Foot("exported → " + file + (blank > 0 ? " · " + blank + " blank line" + (blank == 1 ? "" : "s") + " listed, not priced" : ""), blank == 0);
            // The workbook is opened with the shell's default program.
            try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
            catch { /* the file is there; opening it is a convenience only */ }
        }

        private void WriteCsv()
        {
            string path = ExportPath(".csv");
            var sb = new StringBuilder();
            // Eight columns per row, matching the xlsx.
            sb.AppendLine("Ref,Code,Description,Unit,Qty,Rate,Amount,Note");
            // Section rows keep only their Ref and Description. Unread lines leave Qty empty, and
            // blank lines leave Rate and Amount empty. Numbers use at most two decimals, so 12.5
            // prints as 12.5 and 3 as 3.
            foreach (BoqVm r in _rows)
                sb.AppendLine(string.Join(",", new[] {
                    Csv(r.Ref), Csv(r.IsSection ? "" : r.Code ?? ""), Csv(r.Description), Csv(r.Unit),
                    r.IsSection || r.Unread ? "" : r.BilledQty.ToString("0.##", CultureInfo.InvariantCulture),
                    r.IsSection || r.Rate <= 0 ? "" : r.Rate.ToString("0.##", CultureInfo.InvariantCulture),
                    r.IsSection || r.Rate <= 0 ? "" : r.Amount.ToString("0.##", CultureInfo.InvariantCulture),
                    Csv(r.Note)
                }));
            sb.AppendLine();
            // The total goes in the seventh field, the Amount column, and blanks add nothing to
            // it.
            sb.AppendLine(",,TOTAL (" + Currency + "),,,," + _rows.Where(r => !r.IsSection).Sum(r => r.Amount).ToString("0.##", CultureInfo.InvariantCulture) + ",");
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Csv(string s)
        {
            // 32b9abcf7e91 — a rate note or a description carrying a newline
            // tore the bill's csv one line into two records.
            s = ExportSafe.Cell(s);
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            // Quotes inside are doubled, so He said "x", ok becomes "He said ""x"", ok".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private string WriteXlsx()
        {
            // A real Excel workbook, written through the Xl workbook wrapper.
            string path = ExportPath(".xlsx");
            // Layout: title in row 1, note in row 2, headers in row 4, bill lines from row 5.
            using (var wb = new XlWorkbook())
            {
                var ws = wb.Worksheets.Add("BOQ");
                ws.Cell(1, 1).Value = _p != null ? _p.Code + " — " + _p.Name : "BOQ";
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;
                ws.Cell(2, 1).Value = "Bill of quantities · generated " + Iso.Minute(DateTime.Now) + " · quantities read from the drawing";

                string[] head = { "Ref", "Code", "Description", "Unit", "Qty", "Rate (" + Currency + ")", "Amount (" + Currency + ")", "Note" };
                // c193a16aa455 — the Qty header carries no unit; each row's own
                // unit and number format say it.
                int[] widths = { 6, 9, 58, 7, 12, 14, 16, 28 };
                for (int i = 0; i < head.Length; i++)
                {
                    var c = ws.Cell(4, i + 1);
                    c.Value = head[i];
                    c.Style.Font.Bold = true;
                    c.Style.Fill.BackgroundColor = XlColor.FromArgb(232, 240, 224);
                    ws.Column(i + 1).Width = widths[i];
                }

                int r = 5;
                foreach (BoqVm line in _rows)
                {
                    // A section becomes a merged, shaded band across all eight columns.
                    if (line.IsSection)
                    {
                        var band = ws.Range(r, 1, r, head.Length);
                        band.Merge();
                        band.Style.Fill.BackgroundColor = XlColor.FromArgb(216, 228, 204);
                        band.Style.Font.Bold = true;
                        ws.Cell(r, 1).Value = ExportSafe.Cell(line.Ref + "   " + line.Description);
                        r++;
                        continue;
                    }
                    ws.Cell(r, 1).Value = ExportSafe.Cell(line.Ref);
                    ws.Cell(r, 2).Value = ExportSafe.Cell(line.Code ?? "");
                    ws.Cell(r, 3).Value = ExportSafe.Cell(line.Description);
                    ws.Cell(r, 4).Value = ExportSafe.Cell(line.Unit);
                    // Unread lines leave Qty empty, while the number format is still set on the
                    // cell.
                    if (!line.Unread) ws.Cell(r, 5).Value = line.BilledQty;

                    // Measure units show two decimals; counted units show whole numbers.
                    ws.Cell(r, 5).Style.NumberFormat.Format = BillUnits.IsMeasureWord(line.Unit) ? "#,##0.00" : "#,##0";
                    if (line.Rate > 0)
                    {
                        ws.Cell(r, 6).Value = line.Rate;
                        // The amount is a formula rounding Qty × Rate to two places, the same
                        // rounding BoqVm.Amount uses; blank lines get neither a rate nor a
                        // formula.
                        ws.Cell(r, 7).FormulaA1 = "=ROUND(E" + r + "*F" + r + ",2)";
                        ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
                        ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.00";
                    }
                    ws.Cell(r, 8).Value = ExportSafe.Cell(line.Note);
                    r++;
                }

                // One empty row after the last line, then the total. For example, lines in rows 5
                // to 20 put the total in row 22, summing G5:G20.
                r++;
                ws.Cell(r, 3).Value = "TOTAL";
                ws.Cell(r, 3).Style.Font.Bold = true;
                ws.Cell(r, 7).FormulaA1 = "=SUM(G5:G" + (r - 2) + ")";
                ws.Cell(r, 7).Style.Font.Bold = true;
                ws.Cell(r, 7).Style.NumberFormat.Format = "#,##0.00";

                // The blank and unread warnings go two and three rows under the total, in the same
                // orange.
                int blank = _rows.Count(x => !x.IsSection && x.Rate <= 0);
                if (blank > 0)
                {
                    ws.Cell(r + 2, 3).Value = blank + " item(s) have no rate and are NOT in this total.";
                    ws.Cell(r + 2, 3).Style.Font.FontColor = XlColor.FromArgb(176, 96, 0);
                }
                int unread = _counts.Count(c => !c.Registered);
                if (unread > 0)
                {
                    ws.Cell(r + 3, 3).Value = unread + " kind(s) placed with no library record are not in this bill.";
                    ws.Cell(r + 3, 3).Style.Font.FontColor = XlColor.FromArgb(176, 96, 0);
                }

                wb.SaveAs(path);
            }
            return path;
        }

        /// <summary>One line of the bill, or a section's head when
        /// IsSection is set.</summary>
        public class BoqVm
        {
            /// <summary>
            /// The last rate stored for this line; Escape goes back to it, and Commit compares
            /// against it.
            /// </summary>
            public double Saved;
            /// <summary>
            /// Widgets drawn for this line; RenderBill sets them while drawing and clears them on
            /// every redraw.
            /// </summary>
            public TextBox RateBox;
            public TextBlock GhostText;
            public TextBlock FromText;
            public TextBlock AmountText;
            public string RunItem { get; set; }
            public string Ref { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string Spec { get; set; }
            public string Description { get; set; }
            public string Unit { get; set; }
            public double Qty { get; set; }
            public double Rate { get; set; }
            public string Note { get; set; }
            public string Lead { get; set; }
            public string ScopeItem { get; set; }
            public string ScopeName { get; set; }
            public BoqScope.Scope Scope { get; set; }
            public string ItemKey { get; set; }
            public string Section { get; set; }
            public bool IsSection { get; set; }

            /// <summary>
            /// The quantity rounded to two places, which both exports print.
            /// </summary>
            public double BilledQty { get { return Billed(Qty); } }
            /// <summary>
            /// The amount rounds the billed quantity times the rate to two places, halves away from
            /// zero; for example 12.5 × 3.333 = 41.6625 gives 41.66.
            /// </summary>
            public double Amount { get { return Math.Round(BilledQty * Rate, 2, MidpointRounding.AwayFromZero); } }

            public static double Billed(double qty)
            {
                return Math.Round(qty, 2, MidpointRounding.AwayFromZero);
            }

            public bool Unread { get; set; }
            /// <summary>
            /// Unread lines show a dash instead of their forced zero.
            /// </summary>
            public string QtyText { get { return Unread ? "—" : Fmt(Qty); } }
            public bool NeedsRate { get { return !IsSection && Rate <= 0; } }

            public static string Fmt(double v)
            {
                // A value within 0.005 of a whole number prints with no decimals, so 12.003 prints
                // as "12" and 12.5 as "12.50".
                return Math.Abs(v - Math.Round(v)) < 0.005
                    ? v.ToString("#,##0", CultureInfo.InvariantCulture)
                    : v.ToString("#,##0.00", CultureInfo.InvariantCulture);
            }

            public static string Money(double v)
            {
                // Always two decimals with comma grouping in the invariant culture, so 1250.5
                // prints as "1,250.50".
                return v.ToString("#,##0.00", CultureInfo.InvariantCulture);
            }
        }
    }
}
