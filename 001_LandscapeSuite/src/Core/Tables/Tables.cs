/*
 * Keeps the tables dialog's choices and selection. Info must be filled before Load is called,
 * because the default ticks and the column lists are built from it. Each setter writes its change
 * back through the Save callback and ignores any failure. The selection is either a schedule about
 * to go out (SelType) or a placed table (SelPlaced with SelHandle). Ctx resolves which one it is,
 * and nearly every setter does nothing while Picking is set. The rest turns that state into the
 * chips, captions, footer and preview bands, and SheetCol and SheetRow hold one column and one row
 * of a schedule's table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using static LandscapeSuite.Core.ScheduleBuilder;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>The state behind the tables dialog: which schedules go out, how they look, and where they go.</summary>
    ///
    /// <remarks>
    /// A schedule goes onto the drawing as a table or a legend, or out
    /// to Excel, CSV or the clipboard. A table already placed keeps its
    /// own columns and look, and is marked stale when its inputs change.
    /// </remarks>
    public sealed class TablesDraft
    {
        public string ProjectName = "", ProjectCode = "", Drawing = "", DrawingPath = "", Space = "Model";
        /// <summary>
        /// The time of the count, used in the workbook and CSV file names and shown as HH:mm in the
        /// footer.
        /// </summary>
        public DateTime Counted = DateTime.Now;
        /// <summary>
        /// Only schedule types with an entry here can be added, can go out, or get column lists in
        /// Load.
        /// </summary>
        public readonly Dictionary<ScheduleType, SchedInfo> Info = new Dictionary<ScheduleType, SchedInfo>();
        public List<PlacedTable> Placed = new List<PlacedTable>();
        public int ProjectDrawings;                          // the project's drawing count, for Whole Project
        public ScheduleBuilder.Casing Casing;
        public string ShxFont;
        public string ExportDir = "";
        /// <summary>
        /// Load first sets every type in TableRules.Order to false, so a saved tick list replaces
        /// the defaults and does not add to them.
        /// </summary>
        public readonly Dictionary<ScheduleType, bool> Tick = new Dictionary<ScheduleType, bool>();
        /// <summary>
        /// Column lists keyed by ColsKey, such as "Softscape|Legend". Ordinal comparison keeps keys
        /// exact.
        /// </summary>
        private readonly Dictionary<string, List<string>> _cols =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        public TableLook Look = new TableLook();
        public bool OpenAfter = true;
        public string FileName = "";
        public List<ScheduleType> PickList = new List<ScheduleType>();
        /// <summary>
        /// Either "send" or "placed". SetJob maps any other word to "send".
        /// </summary>
        public string Job = "send";
        public bool SelPlaced;
        public ScheduleType SelType;
        public string SelHandle;
        public TableAs As;
        public TableScope Scope;
        /// <summary>
        /// The key of the one open chip, or null when none is open.
        /// </summary>
        public string Open;
        public WayOut Out;
        public string Confirm;
        public string StatusDot;
        public string StatusBold;
        public string StatusText;
        /// <summary>
        /// While true, the setters return without changing anything, and Primary offers an Esc
        /// cancel instead.
        /// </summary>
        public bool Picking;
        /// <summary>
        /// The writer for saved choices. Put calls it, so a null Save means nothing is persisted.
        /// </summary>
        public Action<string, string> Save;
        /// <summary>
        /// A blank or whitespace-only code falls back to the project name for file names.
        /// </summary>
        public string FileWord { get { return string.IsNullOrWhiteSpace(ProjectCode) ? ProjectName : ProjectCode; } }

        /// <summary>Reads the saved choices through get (which may be null).</summary>
        public void Load(Func<string, string> get)
        {
            // A null getter acts as one that finds nothing, so every choice takes its default.
            if (get == null) get = _ => null;
            // Which schedules: ticked.  With no saved ticks, every schedule
            // with kinds on the sheet is ticked, else Softscape.
            string ticks = get("sched_tbl_ticks");
            foreach (ScheduleType t in TableRules.Order) Tick[t] = false;
            // Only a missing key triggers the defaults. A saved list leaves ticked only the words
            // that parse as schedule types.
            if (ticks == null)
            {
                foreach (KeyValuePair<ScheduleType, SchedInfo> kv in Info)
                    if (kv.Key != ScheduleType.Unregistered && kv.Value.SheetKinds > 0)
                        Tick[kv.Key] = true;
                // When no schedule has kinds counted on the sheet, Softscape is ticked so that
                // something goes out.
                if (!Tick.Values.Any(on => on)) Tick[ScheduleType.Softscape] = true;
            }
            else
                foreach (string word in ticks.Split(','))
                    if (Enum.TryParse(word.Trim(), out ScheduleType t)) Tick[t] = true;

            // Any value other than "legend", including a missing one, means Table.
            As = get("sched_tbl_as") == "legend" ? TableAs.Legend : TableAs.Table;
            string way = get("sched_tbl_out") ?? "";
            // For example, "csv" gives Csv. A missing or unknown word, such as the "dwg" that
            // SetOut writes, gives Drawing.
            Out = way == "xlsx" ? WayOut.Excel : way == "csv" ? WayOut.Csv : way == "copy" ? WayOut.Copy : WayOut.Drawing;
            // The tables' own text height is tried first. The schedule builder's saved height is
            // used only when that is absent.
            string text = get("sched_tbl_text") ?? get("sched_text_ht");   // the builder's word as a fallback

            Look = new TableLook {
                TextMm = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? TableRules.SnapText(v) : 2.5,
                Fit = TableRules.FitOf(get("sched_symbol_fit")),
                Total = get("sched_tbl_total") != "0",
                TrueTiles = get("sched_tbl_symbol") != "hatch",
                Colour = TableFace.ColourOf(get("sched_tbl_colour"))
            };
            // Opening after export stays on unless "0" was saved.
            OpenAfter = get("sched_tbl_open_after") != "0";

            // The lists are rebuilt from scratch on every Load, so a schedule no longer in Info
            // loses its lists.
            _cols.Clear();
            foreach (KeyValuePair<ScheduleType, SchedInfo> kv in Info)
            {
                List<string> keys = kv.Value.Keys();
                // Each schedule gets a table column list built from the saved string, the keys it
                // has, and a default that takes the builder's own default into account.
                _cols[ColsKey(kv.Key, TableAs.Table)] = TableRules.Columns(get(TableRules.ColumnsKey(kv.Key, TableAs.Table)), keys, TableRules.TableDefault(kv.Key, keys, kv.Value.BuilderDefault));
                // A legend list is made only for schedules that TableRules says have a legend.
                // ColsOf falls back to the table list for the others.
                if (TableRules.HasLegend(kv.Key)) _cols[ColsKey(kv.Key, TableAs.Legend)] = TableRules.Columns(get(TableRules.ColumnsKey(kv.Key, TableAs.Legend)), keys, TableRules.LegendDefault(kv.Key, keys));
            }

            FileName = TableRules.WorkbookName(FileWord, Counted);
            // Shows the first ticked schedule in the standard order. With nothing ticked, SelType
            // keeps its current value.
            foreach (ScheduleType t in TableRules.Order)
                if (Ticked(t)) { SelType = t; break; }
        }

        private static string ColsKey(ScheduleType t, TableAs a) { return t + "|" + a; }

        private void Put(string key, string value)
        {
            // Any exception from Save is swallowed, so a failed write never interrupts the dialog.
            try { if (Save != null) Save(key, value); } catch { }
        }

        public List<string> ColsOf(ScheduleType t, TableAs a)
        {
            // Asking for a legend's columns on a schedule without a legend returns its table
            // columns.
            if (a == TableAs.Legend && !TableRules.HasLegend(t)) a = TableAs.Table;
            List<string> l;
            // Returns the stored list itself, not a copy, which is why SpecFor, CtxSpec and
            // EditCols copy it before use.
            return _cols.TryGetValue(ColsKey(t, a), out l) ? l : new List<string>();
        }

        private void SetCols(ScheduleType t, TableAs a, List<string> cols)
        {
            _cols[ColsKey(t, a)] = cols;
            // Persists the list as comma-joined keys under the schedule's columns key.
            Put(TableRules.ColumnsKey(t, a), string.Join(",", cols.ToArray()));
        }

        /// <summary>
        /// A type with no entry counts as unticked.
        /// </summary>
        public bool Ticked(ScheduleType t) { bool v; return Tick.TryGetValue(t, out v) && v; }
        public bool HasLegend(ScheduleType t) { return TableRules.HasLegend(t); }

        public List<ScheduleType> Going()
        {
            // Going means ticked, with data, and able to go out in the chosen form, listed in
            // TableRules.Order order.
            return TableRules.Order.Where(t => Ticked(t) && Info.ContainsKey(t) && TableRules.CanGo(t, As)).ToList();
        }

        public PlacedTable PlacedByHandle(string h)
        {
            foreach (PlacedTable p in Placed)
                if (string.Equals(p.Handle, h, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>The selected thing: a placed table, or the selected schedule as the current choices would send it.</summary>
        public TablesCtx Ctx()
        {
            if (SelPlaced)
            {
                PlacedTable p = PlacedByHandle(SelHandle);
                if (p != null)
                    return new TablesCtx { Placed = p, Type = p.Type, As = p.As, Scope = p.Scope, Cols = p.ColsNow, Look = p.LookNow };
                // A handle that no longer matches a placed table drops the selection back to the
                // schedule being sent.
                SelPlaced = false;                     // the table is gone from the page: back to sending
            }
            // The context keeps the chosen As even for a schedule without a legend, while its
            // columns are that schedule's table columns.
            TableAs a = As == TableAs.Legend && HasLegend(SelType) ? TableAs.Legend : TableAs.Table;
            return new TablesCtx { Type = SelType, As = As, Scope = Scope, Cols = ColsOf(SelType, a), Look = Look };
        }

        /// <summary>What one schedule's table would be, as the current choices say.</summary>
        public TableSpec SpecFor(ScheduleType t)
        {
            TableAs a = As == TableAs.Legend && HasLegend(t) ? TableAs.Legend : TableAs.Table;
            // The columns and look are copied, so a spec can be changed without touching the
            // draft.
            return new TableSpec { Type = t, As = a, Scope = Scope, Cols = new List<string>(ColsOf(t, a)), Look = Look.Copy() };
        }

        /// <summary>What the selection would make: a placed table's own spec, else the current choices.</summary>
        public TableSpec CtxSpec()
        {
            TablesCtx c = Ctx();
            if (c.Placed == null)
                return new TableSpec { Type = c.Type, As = c.As == TableAs.Legend && HasLegend(c.Type) ? TableAs.Legend : TableAs.Table,
                                       Scope = c.Scope, Cols = new List<string>(c.Cols), Look = c.Look.Copy() };
            // A placed table supplies its own spec rather than the dialog's current choices.
            return c.Placed.Spec();
        }

        /// <summary>The placed tables no longer agreeing with their inputs.</summary>
        public List<PlacedTable> StaleTables() { return Placed.Where(p => p.Stale).ToList(); }

        /// <summary>Clears the status band.</summary>
        private void Said() { StatusDot = null; StatusBold = null; StatusText = null; }

        public void TickToggle(ScheduleType t)
        {
            if (Picking) return;
            if (!TableRules.CanGo(t, As)) return;
            Said();
            // Flips the tick. A type missing from Tick counts as false, so its first toggle ticks
            // it.
            Tick[t] = !Ticked(t);
            // Saves the ticked types in standard order, for example "Softscape,SettingOut".
            Put("sched_tbl_ticks", string.Join(",", TableRules.Order.Where(Ticked).Select(x => x.ToString()).ToArray()));
        }

        public void SelectSchedule(ScheduleType t) { if (Picking) return; Said(); SelPlaced = false; SelType = t; Confirm = null; Job = "send"; }

        /// <summary>Sending the schedules out, or looking at the tables placed.</summary>
        public void SetJob(string job)
        {
            if (Picking) return;
            Said();
            Job = job == "placed" ? "placed" : "send";
            Open = null;
            Confirm = null;
            if (Job == "placed")
            {
                // Prefers the first stale table, so the placed view opens on one that needs
                // updating. With no tables placed, nothing is selected.
                PlacedTable one = StaleTables().FirstOrDefault() ?? Placed.FirstOrDefault();
                SelPlaced = one != null;
                SelHandle = one != null ? one.Handle : null;
            }
            else { SelPlaced = false; EnsureShown(); }
        }

        /// <summary>Shows the first going schedule when the one shown is not going.</summary>
        public void EnsureShown()
        {
            List<ScheduleType> going = Going();
            // When nothing is going, SelType is left as it is.
            if (going.Count > 0 && !going.Contains(SelType)) SelType = going[0];
        }

        /// <summary>Selects a placed table by its handle.</summary>
        public void SelectPlaced(string handle)
        {
            if (Picking) return;
            // An unknown handle is ignored and the selection stays as it was.
            if (PlacedByHandle(handle) == null) return;
            Said();
            SelPlaced = true;
            SelHandle = handle;
            Confirm = null;
        }

        /// <summary>
        /// Unticks a schedule; if it was the one shown, a going one is shown instead.
        /// </summary>
        public void Leave(ScheduleType t)
        {
            if (Picking) return;
            Said();
            Tick[t] = false;
            Open = null;
            Put("sched_tbl_ticks", string.Join(",", TableRules.Order.Where(Ticked).Select(x => x.ToString()).ToArray()));
            // Only when the schedule being left was the one shown is another going one chosen.
            if (SelType == t) EnsureShown();
        }

        /// <summary>Ticks a schedule in and shows its table; does nothing for one that cannot go out as chosen or has no data.</summary>
        public void Add(ScheduleType t)
        {
            if (Picking) return;
            // A schedule that cannot go out as chosen, or has no data, is left alone.
            if (!TableRules.CanGo(t, As) || !Info.ContainsKey(t)) return;
            Said();
            Tick[t] = true;
            SelType = t;
            SelPlaced = false;
            Job = "send";
            Open = null;
            Put("sched_tbl_ticks", string.Join(",", TableRules.Order.Where(Ticked).Select(x => x.ToString()).ToArray()));
        }

        /// <summary>The not-yet-ticked schedules that have data, to be added.</summary>
        public List<ScheduleType> Addable()
        {
            return TableRules.Order.Where(t => Info.ContainsKey(t) && !Ticked(t) && TableRules.CanGo(t, As)).ToList();
        }

        /// <summary>
        /// Ticks the schedule in if it was not, shows it and opens its sections chip.
        /// </summary>
        public bool ShowSections(ScheduleType t)
        {
            if (Picking || !Info.ContainsKey(t)) return false;
            // If Add declines because the schedule cannot go out as chosen, it is still shown with
            // its sections chip open but stays unticked.
            if (!Ticked(t)) Add(t);
            Said();
            Job = "send";
            SelPlaced = false;
            SelType = t;
            Open = "sections";
            return true;
        }

        /// <summary>Opens a chip, or closes it if it was open - one at a time.</summary>
        public void ToggleChip(string k) { if (Picking) return; Said(); Open = Open == k ? null : k; }

        public void SetAs(TableAs a)
        {
            // When the context reports Kept, the form, scope and way out are locked.
            if (Picking || Ctx().Kept) return;
            Said();
            As = a;
            Put("sched_tbl_as", a == TableAs.Legend ? "legend" : "table");
        }

        /// <summary>
        /// The scope is held for this session only: unlike As, no key is written.
        /// </summary>
        public void SetScope(TableScope s) { if (Picking || Ctx().Kept) return; Said(); Scope = s; }

        /// <summary>The look a look-chip writes into: the placed table's own copy, made on the first edit, else the shared look.</summary>
        private TableLook EditableLook()
        {
            TablesCtx c = Ctx();
            if (c.Placed != null)
            {
                // The first look edit on a placed table copies its look and marks the copy Version
                // 2. Later edits change that copy, never the placed Look.
                if (c.Placed.EditLook == null)
                {
                    c.Placed.EditLook = c.Placed.Look.Copy();
                    c.Placed.EditLook.Version = 2;
                }
                return c.Placed.EditLook;
            }
            return Look;
        }

        private void LookSaved(bool placed)
        {
            // Nothing is saved when the context is Kept. Otherwise the shared look's five values
            // are written under their keys.
            if (placed) return;
            // For example, 2.5 is written as "2.5" and 3 as "3", always in invariant format.
            Put("sched_tbl_text", Look.TextMm.ToString("0.###", CultureInfo.InvariantCulture));
            Put("sched_symbol_fit", TableRules.FitWord(Look.Fit));
            Put("sched_tbl_total", Look.Total ? "1" : "0");
            Put("sched_tbl_symbol", Look.TrueTiles ? "tiles" : "hatch");
            Put("sched_tbl_colour", TableFace.ColourWord(Look.Colour));
        }

        /// <summary>
        /// EditableLook runs before LookSaved, so a placed table has its own copy before the Kept
        /// check decides whether anything is saved.
        /// </summary>
        public void SetText(double mm) { if (Picking) return; Said(); EditableLook().TextMm = TableRules.SnapText(mm); LookSaved(Ctx().Kept); }
        public void SetFit(PictureFit f) { if (Picking) return; Said(); EditableLook().Fit = f; LookSaved(Ctx().Kept); }
        public void SetTrueTiles(bool on) { if (Picking) return; Said(); EditableLook().TrueTiles = on; LookSaved(Ctx().Kept); }
        public void SetColour(TableColour c) { if (Picking) return; Said(); EditableLook().Colour = c; LookSaved(Ctx().Kept); }
        /// <summary>
        /// Totals have no place in a legend, so the change is ignored when the context is a legend.
        /// </summary>
        public void SetTotal(bool on) { if (Picking) return; TablesCtx c = Ctx(); if (c.As == TableAs.Legend) return; Said(); EditableLook().Total = on; LookSaved(c.Kept); }

        private void EditCols(Func<List<string>, List<string>> f)
        {
            if (Picking) return;
            Said();
            TablesCtx c = Ctx();
            // A placed table's edited columns go into EditCols, built from a copy of ColsNow, and
            // are not persisted.
            if (c.Placed != null) { c.Placed.EditCols = f(new List<string>(c.Placed.ColsNow)); return; }
            TableAs a = c.As == TableAs.Legend && HasLegend(c.Type) ? TableAs.Legend : TableAs.Table;
            // For schedules being sent, the edited copy replaces the stored list and is saved.
            SetCols(c.Type, a, f(new List<string>(ColsOf(c.Type, a))));
        }

        public void ColMove(string key, int dir) { EditCols(l => TableRules.MoveColumn(l, key, dir)); }
        public void ColOff(string key) { EditCols(l => TableRules.RemoveColumn(l, key)); }
        public void ColOn(string key) { EditCols(l => TableRules.AddColumn(l, key)); }

        /// <summary>
        /// The words mirror those Load reads back. Drawing is written as "dwg", which Load turns
        /// back into Drawing because it matches none of the other words.
        /// </summary>
        public void SetOut(WayOut w) { if (Picking || Ctx().Kept) return; Said(); Out = w; Put("sched_tbl_out", w == WayOut.Copy ? "copy" : w == WayOut.Csv ? "csv" : w == WayOut.Excel ? "xlsx" : "dwg"); }
        public void SetOpenAfter(bool on) { if (Picking) return; Said(); OpenAfter = on; Put("sched_tbl_open_after", on ? "1" : "0"); }

        /// <summary>
        /// Sets the status band that Foot shows ahead of its own summary. Most setters clear it
        /// first through Said.
        /// </summary>
        public void Say(string dot, string bold, string text) { StatusDot = dot; StatusBold = bold; StatusText = text; }

        /// <summary>The line under a schedule's row.</summary>
        public string RowSub(ScheduleType t)
        {
            // A schedule that cannot go out as chosen gets a reason instead of totals.
            if (!TableRules.CanGo(t, As))
            {
                if (t == ScheduleType.SettingOut) return "Not in a legend: these are setting-out points";
                if (t == ScheduleType.SiteFigures) return "Not in a legend: these are the site's figures";
                return "Not in a legend: these have no code";
            }
            if (t == ScheduleType.SiteFigures) return "The drawing in front · its plot, targets and usages";
            if (t == ScheduleType.SettingOut) return "The drawing in front · its numbered points, in its unit";
            SchedInfo i;
            if (!Info.TryGetValue(t, out i)) return "";
            // The totals follow the current scope, and Unregistered blocks are marked as not in
            // the library.
            string totals = TableRules.TotalsLine(i.TotalsFor(Scope));
            return t == ScheduleType.Unregistered ? "Not in the library · " + totals : totals;
        }

        public string RowCount(ScheduleType t)
        {
            SchedInfo i;
            if (!Info.TryGetValue(t, out i)) return "";
            int n = i.KindsFor(Scope);
            if (t == ScheduleType.SiteFigures) return n + (n == 1 ? " row" : " rows");
            if (t == ScheduleType.SettingOut) return n + (n == 1 ? " point" : " points");
            // For example, n=1 gives "1 kind", while Unregistered with n=3 gives "3 blocks".
            return n + (t == ScheduleType.Unregistered ? (n == 1 ? " block" : " blocks") : (n == 1 ? " kind" : " kinds"));
        }

        /// <summary>How many schedules are going out; amber when none.</summary>
        public string GoingCount(out bool amber)
        {
            int n = Going().Count;
            amber = n == 0;
            return n == 0 ? "none ticked" : n + " ticked";
        }

        public static string PlacedSub(PlacedTable p)
        {
            // For example, an old table with no time gives "This Sheet (old table) · Model".
            return (p.Old ? "This Sheet (old table)" : TableRules.ScopeWord(p.Scope)) + " · " + p.Space + (string.IsNullOrEmpty(p.When) ? "" : " · " + p.When);
        }

        /// <summary>The placed row's state word.</summary>
        public static string PlacedWord(PlacedTable p) { return TableRules.PlacedState(p.Changes, p.LookChanged, p.Fresh); }

        /// <summary>A chip's (caption, value, state word).</summary>
        public string[] Chip(string k)
        {
            TablesCtx c = Ctx();
            bool p = c.Kept;
            // The change mark is shown only when the context is Kept and its placed look has
            // changed.
            bool chg = p && c.Placed.LookChanged;
            // Each chip returns its caption, its value, and a state word ("kept", "chg" or empty).
            // Keys other than as, lists and cols fall through to the look chip.
            if (k == "as") return new[] { "As" + (p ? " · Kept" : ""), c.As == TableAs.Legend ? "Legend" : "Table", p ? "kept" : "" };
            if (k == "lists") return new[] { p ? "Lists · Kept" : TableRules.ListsCaption(c.Scope, ProjectDrawings, Drawing), TableRules.ScopeWord(c.Scope), p ? "kept" : "" };
            if (k == "cols")
            {
                SchedInfo info; Info.TryGetValue(c.Type, out info);
                // With no info for the schedule, the available count falls back to the columns
                // shown, giving for example "4 of 4".
                int avail = info != null ? info.Available.Count : c.Cols.Count;
                return new[] { "Columns · " + TableRules.Name(c.Type), c.Cols.Count + " of " + avail, chg ? "chg" : "" };
            }
            TableLook l = c.Look;
            // For example, 2.5 mm, Fill and a table with totals gives "2.5 mm · Fill · Total".
            // Legends leave out the totals part.
            string vals = FmtMm(l.TextMm) + " mm · " + (l.Fit == PictureFit.Fill ? "Fill" : "Margin")
                        + (c.As != TableAs.Legend ? (l.Total ? " · Total" : " · No Total") : "");
            return new[] { "Look" + (chg ? " · Changed" : ""), vals, chg ? "chg" : "" };
        }

        /// <summary>
        /// Shows at most one decimal, so 3.0 gives "3" and 2.5 gives "2.5".
        /// </summary>
        public static string FmtMm(double mm) { return mm.ToString("0.#", CultureInfo.InvariantCulture); }

        /// <summary>The title of a schedule's table, or of its legend where it has one.</summary>
        public string TableName(ScheduleType t, TableAs a) { return TableRules.TitleOf(t, a == TableAs.Legend && HasLegend(t) ? TableAs.Legend : TableAs.Table); }

        /// <summary>
        /// The primary button's caption, whether it is enabled, and whether it cancels.
        /// </summary>
        public string Primary(out bool enabled, out bool escape)
        {
            enabled = true; escape = false;
            if (Picking) { escape = true; return "Esc — Cancel All"; }
            TablesCtx c = Ctx();
            if (c.Placed != null)
            {
                // A placed table can only be updated, and the button is disabled once it is up to
                // date.
                if (c.Placed.Stale) return "Update This Table";
                enabled = false; return "Up to Date";
            }
            int n = Going().Count;
            string many = n > 1 ? "s" : "";
            // Copy is checked before the empty case so that it gets its own disabled caption.
            if (Out == WayOut.Copy)
            {
                if (n > 0) return "Copy " + n + " " + (As == TableAs.Legend ? "Legend" : "Table") + many;
                enabled = false; return "Nothing to Copy";
            }
            if (n == 0) { enabled = false; return "Add a Schedule"; }
            // For example, two going as legends gives "Insert 2 Legends", and one going to Excel
            // gives "Export 1 Sheet to Excel".
            if (Out == WayOut.Drawing) return "Insert " + n + " " + (As == TableAs.Legend ? "Legend" : "Table") + many;
            if (Out == WayOut.Excel) return "Export " + n + " Sheet" + many + " to Excel";
            return "Save " + n + " CSV File" + many;
        }

        /// <summary>The footer's left band: (dot, bold text, text).</summary>
        public string[] Foot()
        {
            // A status set through Say wins whenever it has bold text or plain text. A dot alone
            // does not.
            if (StatusText != null || StatusBold != null) return new[] { StatusDot ?? "", StatusBold ?? "", StatusText ?? "" };
            TablesCtx c = Ctx();
            if (c.Placed != null)
            {
                PlacedTable p = c.Placed;
                string word = p.Stale
                    ? (p.Changes > 0 ? p.Changes + (p.Changes == 1 ? " change" : " changes") + (string.IsNullOrEmpty(p.When) ? "" : " since " + p.When) : "new columns or look to apply")
                    : "up to date";
                return new[] { p.Stale ? "warn" : "", p.Title, " · " + word + " · " + p.Space + ", layer " + p.Layer };
            }
            int n = Going().Count;
            // The project count shows at least 1, so a zero count reads "1 drawing".
            string where = Scope == TableScope.Project ? "Whole Project · " + Math.Max(1, ProjectDrawings) + (Math.Max(1, ProjectDrawings) == 1 ? " drawing" : " drawings") : "This Sheet · " + (string.IsNullOrEmpty(Drawing) ? "this drawing" : Drawing);
            return new[] { n == 0 ? "warn" : "", n + " going out", " · " + where + " · counted " + Counted.ToString("HH:mm", CultureInfo.InvariantCulture) };
        }

        /// <summary>The preview pane's heading.</summary>
        public string PreviewHead()
        {
            if (Ctx().Placed != null) return "What Update Will Draw";
            return Out == WayOut.Excel ? "The Workbook" : Out == WayOut.Csv ? "The Files" : Out == WayOut.Copy ? "On the Clipboard" : "As It Will Print";
        }

        /// <summary>The band over the preview, or null when there is nothing to say.</summary>
        public string PreviewBand()
        {
            TablesCtx c = Ctx();
            // Shown when the selected schedule is not going out, for example because it is
            // unticked.
            if (c.Placed == null && !Going().Contains(c.Type)) return "Nothing goes out yet: ＋ a schedule above the preview to send it out.";
            if (c.Placed != null && c.Placed.Changes > 0)
                return "The amber marks show what changed since " + (string.IsNullOrEmpty(c.Placed.When) ? "it was placed" : c.Placed.When) + ". They are not printed.";
            return null;
        }

        /// <summary>The band naming a placed table's hand-changed cells, or null.</summary>
        public string HandBand(PlacedTable p)
        {
            if (p == null || p.Hand.Count == 0) return null;
            // For example, two edited cells read "2 cells were changed by hand: …", followed by
            // the summary from HandEdits.
            return p.Hand.Count + (p.Hand.Count == 1 ? " cell was" : " cells were") + " changed by hand: " + HandEdits.Say(p.Hand) + ". Update writes over them.";
        }

        public string HandBandAll()
        {
            var parts = new List<string>();
            // Only stale tables are listed, since only they would be updated over the hand edits.
            foreach (PlacedTable p in StaleTables())
                if (p.Hand.Count > 0) parts.Add(p.Title + " has " + p.Hand.Count + (p.Hand.Count == 1 ? " cell" : " cells") + " changed by hand (" + HandEdits.Say(p.Hand) + ")");
            // Null when no stale table has hand edits. Otherwise the parts are joined with "; ".
            return parts.Count == 0 ? null : string.Join("; ", parts.ToArray()) + ". Update writes over them.";
        }

        /// <summary>The names of the files a save puts out.</summary>
        public List<string> CsvFiles()
        {
            // One file per going schedule, named from the file word, the type and the count time.
            return Going().Select(t => TableRules.CsvName(FileWord, t, Counted)).ToList();
        }
    }

    /// <summary>One column of a schedule's table.</summary>
    public sealed class SheetCol
    {
        public string Key, Header;
        public CellKind Kind;                     // CellText until a picture column
        /// <summary>
        /// Any kind other than CellKind.Text counts as a picture column.
        /// </summary>
        public bool IsPicture { get { return Kind != CellKind.Text; } }
        /// <summary>
        /// Columns are centred unless set otherwise.
        /// </summary>
        public CellAlign Align = CellAlign.Center;
        public bool IsQty, IsRtl, Botanical;
        public ColKind Holds;

        public SheetCol()
        {
        }
    }

    /// <summary>One row of a schedule's table.</summary>
    public sealed class SheetRow
    {
        public string Key = "";
        public List<string> Texts = new List<string>();
        public List<Cell> Cells = new List<Cell>();
        public bool Section, Sub;
        public string SectionName, SectionPlain;
        public RowQty Qty;
        public long Plants;
        public double AreaM2;
        public bool Approx, Omitted;
        public string Part = "";
    }
}
