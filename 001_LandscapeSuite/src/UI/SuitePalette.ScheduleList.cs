using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Data;
using Autodesk.AutoCAD.EditorInput;

namespace LandscapeSuite.UI
{
    /// <summary>The left palette — the schedule tables as one flat list, with change marks,
    /// a sticky section header and a table pane beside the list.</summary>
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        private static bool PieceCount(string qty, out int n)
        {
            n = 0;
            // A null or empty quantity is never a count, and n stays 0, so callers can read n
            // without checking the result first.
            if (string.IsNullOrEmpty(qty)) return false;
            string q = qty.Trim();
            // A trailing count word is dropped first, so "12 " + CountWord reads as 12. Only an
            // exact ordinal match with one space before it is removed.
            if (q.EndsWith(" " + TableFace.CountWord, StringComparison.Ordinal))
                q = q.Substring(0, q.Length - TableFace.CountWord.Length - 1);
            // Thousands commas are dropped before parsing, so "1,200" gives 1200.
            // NumberStyles.Integer with the invariant culture turns down decimals and unit text.
            return int.TryParse(q.Trim().Replace(",", ""),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n);   // "4.5" is not a count; "4" is
        }

        private void ToggleSection(ScheduleBuilder.ScheduleType type)
        {
            // A section with no stored setting reads as open, because only an explicit "0" shuts
            // it.
            bool open = Db.GetSetting(SchedOpenKey(type)) != "0";
            open = !open;
            // The state is saved before the re-render, so the rebuilt list reads the new value.
            Db.SetSetting(SchedOpenKey(type), open ? "1" : "0");
            RenderCompact();              // the flat list re-shuts or re-opens
            // The sticky band is recomputed because shutting a section can move a different
            // section under the top edge.
            UpdateStickyHeader();
        }
        private void SchedHead_Up(object sender, MouseButtonEventArgs e)
        {
            // UP, not down — the section toggles on the release
            if (sender is FrameworkElement fe && fe.DataContext is SchedHeaderVM hvm)
                ToggleSection(hvm.Section);
        }
        /// <summary>Open the section as a table beside the list — the click is claimed, so the
        /// header row behind it does not toggle.</summary>
        private void SchedHeadOpen_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;             // claimed, so the row behind does not shut
            if (sender is FrameworkElement fe && fe.DataContext is SchedHeaderVM hvm)
                ToggleScheduleTable(hvm.Section);
        }
        private void SchedRow_Down(object sender, MouseButtonEventArgs e)
        {
            // A sender without a row data context clears the selection rather than keeping the old
            // pick.
            var fe = sender as FrameworkElement;
            SelectRow(fe != null ? fe.DataContext as SchedRowVM : null);
            // a double-click must be RELEASED before it opens a card: opening while the button is
            // still down hands the release to the window that just opened
            if (e != null && e.ClickCount == 2)
            {
                e.Handled = true;
                PressGuard.OpenAfterRelease(fe, () => OpenPickedCard());
            }
        }
        private void SchedRow_Up(object sender, MouseButtonEventArgs e) { }
        /// <summary>Right-down names the row under the pointer BEFORE the menu opens on the
        /// up — the menu's item it fires acts on that row, and without this it acted on whatever
        /// row was picked before.</summary>
        private void SchedRow_RightDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // ContainerFromElement walks up from the clicked element to its ListBoxItem, so a
                // click on any part of the row finds the row.
                var item = SchedList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListBoxItem;
                // A right-click on a header or on empty space leaves the earlier pick unchanged.
                if (item?.DataContext is SchedRowVM vm) SelectRow(vm);
            }
            catch { }
        }
        private void SchedRow_CtxOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // this is the SECTIONS list's own menu — it names only the single row beneath the pointer.
            // Clearing the flag here means a right-click on this list can never pick up a previous
            // table-window header right-click, so the menu never acts on the wrong thing
            _schedRightOnHeader = false;
            SchedGrid_CtxOpening(sender, e);   // ← the menu acts on the row that was right-clicked
            // the menu gets the panel's dark look
            try { DarkMenu.Apply(SchedRowMenu, this); }
            catch (Exception err) { Fault.Note("schedule menu — the dark look", err); }
        }

        private string SubtitleFor(IDictionary<string, ScheduleBuilder.Cell> r, ScheduleBuilder.Schedule sch)
        {
            // The subtitle takes the attribute cells in SchedAttrKeys order. Missing, null or
            // blank cells are skipped, so no empty separators appear.
            var parts = new System.Collections.Generic.List<string>();
            foreach (string k in SchedAttrKeys)
            {
                if (!r.TryGetValue(k, out var c) || c == null) continue;
                if (string.IsNullOrWhiteSpace(c.Text)) continue;
                parts.Add(c.Text.Trim());
            }
            // For example "Oak · 3m" when two attributes have text, and an empty string when none
            // have.
            return string.Join(" · ", parts);
        }

        /// <summary>A frozen brush — used on rows in huge numbers, where a brush per row is the cost.</summary>
        private static System.Windows.Media.Brush FreezeInk(System.Windows.Media.Color c)
        {
            // A frozen brush can be shared by many rows and read from other threads, and WPF does
            // not track changes on it.
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>The numeric part of a qty string — "12 m", "4 m²" → 12, 4. Zero when there is none.</summary>
        private static double QtyNumber(string qtyText)
        {
            // Blank text counts as 0, which is the same value DeltaText compares against for a
            // missing quantity.
            if (string.IsNullOrWhiteSpace(qtyText)) return 0;
            var sb = new System.Text.StringBuilder();
            foreach (char ch in qtyText)
            {
                // Only the first run of digits, '.' and '-' is kept, and reading stops at the
                // first other character after it. "12 m" gives 12, and "4 m²" gives 4 because the
                // superscript is not a decimal digit.
                if (char.IsDigit(ch) || ch == '.' || ch == '-') sb.Append(ch);
                else if (sb.Length > 0) break;
            }
            // A run that will not parse, such as "-" on its own or "1.2.3", yields 0 instead of
            // throwing.
            return double.TryParse(sb.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        /// <summary>The change, in one short line — the quantity it had, or what else was edited
        /// on the row. Empty when there is nothing true to say.</summary>
        private string DeltaText(string key, string qtyNow, Mark mark,
            IDictionary<string, ScheduleBuilder.Cell> r, ScheduleBuilder.Schedule sch)
        {
            // An added row says "Swapped" when its key is in _swappedKeys, and "New" otherwise.
            if (mark == Mark.Added)
                return _swappedKeys.Contains(key) ? "Swapped" : "New";
            // With no quantity baseline there is no earlier value to quote, so an unmarked or
            // unbaselined row says nothing.
            if (mark != Mark.Changed || _ackQty == null) return "";
            if (!_ackQty.TryGetValue(key, out var was)) return "";
            // The numbers are compared with a tolerance, so "12 m" against "12.0 m" counts as no
            // move and falls through to the other edits.
            if (Math.Abs(QtyNumber(qtyNow) - QtyNumber(was)) >= 1e-9)
                return "was " + was;                     // the quantity moved
            var what = EditedWhat(key, r, sch, out _, out _);
            // A row marked changed whose quantity did not move and whose edit cannot be named
            // still shows "Changed", so a mark never has blank text.
            return what.Length > 0 ? what : "Changed";   // something other than the quantity
        }

        /// <summary>The key a row is told by — its block (and variant), named the way the record
        /// keeps it.</summary>
        private static string RowKey(IDictionary<string, ScheduleBuilder.Cell> r, ScheduleBuilder.ScheduleType type)
            => SinceLines.RowKey(r, type, SchedAttrKeys);

        /// <summary>What a row SAYS, for the seen-signature — the visible cells in one order, as
        /// text. The internal quantity fields are left out.</summary>
        private static string RowValue(IDictionary<string, ScheduleBuilder.Cell> r)
        {
            var parts = new List<string>();
            foreach (var kv in r)
            {
                // Image cells are left out of the signature, so only text decides whether a row
                // changed.
                if (kv.Value == null || kv.Value.IsImage) continue;
                // The internal quantity fields are left out of the signature, so recomputing them
                // never marks a row as changed.
                if (kv.Key == "__qn" || kv.Key == "__qa" || kv.Key == "__ql" || kv.Key == "__qp"
                    || kv.Key == "__plants_amber" || kv.Key == "__qam2" || kv.Key == "__qapprox") continue;
                // An empty area is skipped, so a row without the cell and a row with it blank give
                // the same signature.
                if (kv.Key == "area_m2" && string.IsNullOrEmpty(kv.Value.Text)) continue;
                if (kv.Key == "plants" && string.IsNullOrEmpty(kv.Value.Text)) continue;
                parts.Add(kv.Key + "=" + kv.Value.Text);
            }
            // Parts are sorted ordinally, so the cell order in the dictionary never changes the
            // signature. For example, b=2 and a=1 both give "a=1;b=2;".
            parts.Sort(System.StringComparer.Ordinal);
            var sb = new System.Text.StringBuilder();
            foreach (string p in parts) sb.Append(p).Append(';');
            return sb.ToString();
        }

        // ─── Changed / Added marks ────────────────────────────────────
        /// <summary>Is the marker system switched on? Off unless the setting says "1".</summary>
        internal static bool MarksOn
        {
            // If the setting cannot be read, the marks are off instead of throwing from a property
            // getter.
            get { try { return Db.GetSetting(MarksKey) == "1"; } catch { return false; } }
        }
        /// <summary>The verdict on one row this session: Mark.Added (not in the baseline),
        /// Mark.Changed (in it, a different value), or Mark.None (the same, or no baseline to
        /// judge by).</summary>
        private Mark MarkFor(string key, string value)
        {
            // A null baseline means nothing has been acknowledged yet, so nothing is marked.
            if (_ackRows == null) return Mark.None;
            if (!_ackRows.TryGetValue(key, out var ack))
            {
                // A baseline that cannot answer for this key changes nothing
                if (SinceLines.BaselineCannotTell(key, k => _ackRows.ContainsKey(k))) return Mark.None;
                // A key the baseline lacks, and the baseline can speak for, is a new row.
                return Mark.Added;
            }
            // The values are compared ordinally as whole signatures, so any visible cell edit
            // marks the row as changed.
            return ack == value ? Mark.None : Mark.Changed;
        }

        /// <summary>A baseline from disk — records split by RS, each record's key and value split
        /// by US. A record that will not split is skipped.</summary>
        private static Dictionary<string, string> ParseAck(string blob)
        {
            // An empty blob gives null rather than an empty map, and null is what MarkFor reads as
            // no baseline.
            if (string.IsNullOrEmpty(blob)) return null;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // Records are split on the ASCII record separator (RS). Empty records, such as one
            // after a trailing separator, are skipped.
            foreach (string rec in blob.Split('\x1E'))
            {
                if (rec.Length == 0) continue;
                // Only the first unit separator splits, so the value part may itself contain more
                // of them.
                int c = rec.IndexOf('\x1F');
                if (c < 0) continue;
                // Keys are translated to today's names while loading. Two old keys that translate
                // to one name collapse, and the later record wins.
                d[AckKeyNow(rec.Substring(0, c))] = rec.Substring(c + 1);
            }
            return d;
        }

        /// <summary>An acknowledged row key with its name part (between the first two '|')
        /// translated to the name it has NOW through CountEngine. A key that will not translate is
        /// kept whole.</summary>
        private static string AckKeyNow(string key)
        {
            try
            {
                if (string.IsNullOrEmpty(key)) return key;
                // A key with no '|' has no name part and is kept whole.
                int a = key.IndexOf('|');
                if (a < 0) return key;
                int b = key.IndexOf('|', a + 1);
                // For "A|name|rest" the name is "name". With no second '|', everything after the
                // first is the name.
                string sci = b < 0 ? key.Substring(a + 1) : key.Substring(a + 1, b - a - 1);
                if (sci.Length == 0) return key;
                string now = CountEngine.CurrentNameFor(sci);
                if (string.Equals(now, sci, StringComparison.Ordinal)) return key;
                // Only the name part is replaced, so "A|old|rest" becomes "A|new|rest" with the
                // prefix and tail kept.
                return key.Substring(0, a + 1) + now + (b < 0 ? "" : key.Substring(b));
            }
            catch { return key; }
        }

        private static string JoinAck(Dictionary<string, string> d)
        {
            // A null or empty map is written as "", which ParseAck reads back as null.
            if (d == null || d.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var kv in d)
            {
                if (sb.Length > 0) sb.Append('\x1E');
                // A null value is written as empty, so the record still holds its unit separator
                // and is parsed back.
                sb.Append(kv.Key).Append('\x1F').Append(kv.Value ?? "");
            }
            return sb.ToString();
        }

        /// <summary>Load the baseline for THIS project when the panel opens or the project
        /// changes. No baseline is not an error — then nothing is marked yet.
        /// Each row is told to the name it has NOW — translated through CountEngine.</summary>
        private void LoadScheduleMarks(bool force = false)
        {
            try
            {
                var p = Db.GetCurrentProject();
                string id = p != null ? p.Id : "";
                // The name stamp is compared on every load, so renames reach the baseline keys
                // even within the same project.
                int stamp = Db.NameStamp;              // the VERSION, not a change-event
                bool moved = stamp != _ackNameStamp;   // the name map moved since the last load
                // The stamp is stored before the early return, so one name change triggers only
                // one reload.
                _ackNameStamp = stamp;
                // The reload is skipped only when it is not forced, the names have not moved and
                // the project id is unchanged.
                if (!force && !moved && string.Equals(id, _ackProjectId, StringComparison.Ordinal)) return;
                _ackProjectId = id;
                _ackRows  = ParseAck(SeatOwn.Get(AckRowsKey));
                _ackQty   = ParseAck(SeatOwn.Get(AckQtyKey));
                LoadSinceFacts();
                // The seen signature belongs to the tables built under the old baseline. Clearing
                // it stops the next acknowledgement from mixing in rows from another project.
                _seenRows.Clear(); _seenQty.Clear();   // the next look starts clean
                _removedSinceLook.Clear();
            }
            catch { }
        }

        private void SaveScheduleMarks()
        {
            try
            {
                // With no current project nothing is written, so a baseline is never stored
                // without a project to belong to.
                if (Db.GetCurrentProject() == null) return;
                SeatOwn.Set(AckRowsKey, JoinAck(_ackRows));
                SeatOwn.Set(AckQtyKey,  JoinAck(_ackQty));
                SaveSinceFacts();
            }
            catch { }
        }

        /// <summary>Drop the baseline and every mark with it — nothing is marked until a new
        /// baseline is taken.</summary>
        private void RebaseScheduleMarks()
        {
            _ackRows = null; _ackQty = null;
            _seenRows.Clear(); _seenQty.Clear();
            _removedSinceLook.Clear();
            // _ackAt is cleared together with the since facts, so no leftover acknowledgement time
            // outlives the baseline.
            _sinceSeen.Clear(); _ackAt = null;
            // The dropped baseline is saved as empty strings, so a reload also finds no baseline.
            SaveScheduleMarks();
        }

        /// <summary>The seen-signature becomes the new baseline and every change mark clears.</summary>
        private void AcknowledgeMarks()
        {
            // An empty seen signature would become a baseline that makes every row read as added.
            if (_seenRows.Count == 0) return;            // no table was ever built — nothing true to baseline
            bool hadRemoved = _removedSinceLook.Count > 0;
            bool firstTime = _ackRows == null;           // nothing baselined before — nothing was marked to clear
            // The baselines are copies, so later builds that refill _seenRows do not move the
            // baseline.
            _ackRows = new Dictionary<string, string>(_seenRows, StringComparer.Ordinal);
            _ackQty  = new Dictionary<string, string>(_seenQty,  StringComparer.Ordinal);
            _removedSinceLook.Clear();
            _ackAt = DateTime.Now;
            _sinceSeen.Clear();
            // the marks fall away at once — no database event will tell the list to repaint,
            // so it repaints itself
            SaveScheduleMarks();
            // On a first acknowledgement with nothing removed, no marks were showing, so the
            // repaint is skipped.
            if (!firstTime || hadRemoved) RenderCompact();
        }

        // Who is selected. Keyed by what the row IS, so a rebuild and a reopen
        // put the same row back.
        private void SelectRow(SchedRowVM vm)
        {
            // The old row is cleared only when it is a different object, so selecting the same row
            // again keeps its flag on.
            if (_selectedRow != null && !ReferenceEquals(_selectedRow, vm))
                _selectedRow.IsSelected = false;
            _selectedRow = vm;
            // The pick is remembered by key because view models are rebuilt and object references
            // do not survive.
            _selectedKey = vm != null ? vm.Key : null;
            _compactPick = vm != null ? vm.Row : null;
            // _compactType is left unchanged on a deselect, so the last section stays the context.
            if (vm == null) { PaintPick(); return; }         // a deselect repaints too
            vm.IsSelected = true;
            _compactType = vm.Section;
            PaintPick();
        }

        /// <summary>Put the remembered pick back on a freshly built list — every place that
        /// rebuilds the item collections runs this, so a rebuild can never lose it.</summary>
        private void ApplySelection()
        {
            SchedRowVM now = null;
            foreach (var kv in _rowsOf)
                foreach (var sr in kv.Value)
                {
                    // A null key selects nothing. Every row is written, so no stale IsSelected
                    // survives the rebuild.
                    bool on = _selectedKey != null && sr.Key == _selectedKey;
                    sr.IsSelected = on;
                    if (on) now = sr;
                }
            // If the keyed row is gone, the pick becomes null, but _selectedKey is kept so a later
            // rebuild that brings the row back selects it again.
            _selectedRow = now;
            _compactPick = now != null ? now.Row : null;
            if (now != null) _compactType = now.Section;
        }

        // ─── Schedules view ───────────────────────────────────────────
        /// <summary>The flat list's own scroll viewer — found once, then kept.</summary>
        private System.Windows.Controls.ScrollViewer SchedScroll
        {
            get
            {
                // A null result is not cached, so a lookup made before the template is applied is
                // retried on the next call.
                if (_schedSV != null) return _schedSV;
                if (SchedList == null) return null;
                _schedSV = FindDescendant<System.Windows.Controls.ScrollViewer>(SchedList);
                return _schedSV;
            }
        }
        private static T FindDescendant<T>(DependencyObject root) where T : class
        {
            if (root == null) return null;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                // The search is depth-first and returns the first match, which for a ListBox is
                // its template's own scroll viewer.
                if (ch is T hit) return hit;
                hit = FindDescendant<T>(ch);
                if (hit != null) return hit;
            }
            return null;
        }

        private void SchedStickyOpen_Click(object sender, RoutedEventArgs e)
        {
            if (_stickyHasType) ToggleScheduleTable(_stickyType);
        }

        /// <summary>Show the header of the section scrolled to the top of the list, found by a
        /// hit test just inside the list's top edge — with its count, and the sub-part name when
        /// the top row belongs to one.</summary>
        private void UpdateStickyHeader()
        {
            if (SchedSticky == null || SchedStickyHost == null || SchedList == null) return;
            try
            {
                var sv = SchedScroll;
                // An offset of up to one pixel counts as the top, so rounding does not flash the
                // band.
                if (sv == null || sv.VerticalOffset <= 1)
                {
                    SchedStickyHost.Visibility = Visibility.Collapsed;   // at the very top — the header is already seen
                    return;
                }
                // The probe point (6,3) sits just inside the list's top-left corner, on whatever
                // item is scrolled under the top edge.
                var hit = SchedList.InputHitTest(new System.Windows.Point(6, 3)) as DependencyObject;
                var item = hit != null ? SchedList.ContainerFromElement(hit) as ListBoxItem : null;
                if (!(item?.DataContext is SchedItemVM vm))
                {
                    SchedStickyHost.Visibility = Visibility.Collapsed;
                    return;
                }
                if (vm is SchedHeaderVM)
                {
                    // standing ON a section's own header: the list's own header shows, so the band
                    // collapses until that header has scrolled a little above the view
                    var ip = item.TranslatePoint(new System.Windows.Point(0, 0), SchedList);
                    // The one-pixel tolerance keeps the band hidden while the header is still in
                    // view.
                    if (ip.Y >= -1)
                    {
                        SchedStickyHost.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                // A section with no header model collapses the band rather than showing stale
                // text.
                if (!_headOf.TryGetValue(vm.Section, out var head) || head == null)
                {
                    SchedStickyHost.Visibility = Visibility.Collapsed;
                    return;
                }
                // The type is stored only when the band shows, so the band's open button names the
                // section on view.
                _stickyType = vm.Section;
                _stickyHasType = true;
                SchedSticky.Text = head.Text;                        // the SAME words the header row shows
                if (SchedStickyCount != null) SchedStickyCount.Text = head.Count ?? "";
                // name the SUB-PART when the top row belongs to one, with the same count its own
                // header in the list carries
                if (SchedStickySecHost != null)
                {
                    // a sub-part header row itself, or a row with no sub-part name, collapses the band
                    string sec = vm is SchedSectionVM ? null : vm.SecName;
                    if (string.IsNullOrEmpty(sec))
                        SchedStickySecHost.Visibility = Visibility.Collapsed;
                    else
                    {
                        SchedStickySec.Text = sec;
                        SchedStickySecCount.Text = SecCountFor(vm.Section, sec);
                        SchedStickySecHost.Visibility = Visibility.Visible;
                    }
                }
                SchedStickyHost.Visibility = Visibility.Visible;
            }
            catch { SchedStickyHost.Visibility = Visibility.Collapsed; }
        }

        /// <summary>The count a block's OWN sub-part header carries, looked up by its name — so the
        /// sticky header and the in-list header share one source and cannot disagree.</summary>
        private string SecCountFor(ScheduleBuilder.ScheduleType type, string shownName)
        {
            foreach (var kv in _secOf)
            {
                var sec = kv.Value;
                if (sec != null && sec.Section == type &&
                    string.Equals(sec.Text, shownName, StringComparison.Ordinal))
                    return sec.Count ?? "";
            }
            return "";
        }
        private void SchedScroll_Changed(object sender, ScrollChangedEventArgs e) => UpdateStickyHeader();

        /// <summary>Write a finished schedule's TOTAL and status line into the table's OWN
        /// footer. This only writes the two lines, it draws nothing.</summary>
        private void PaintTableChrome(System.Windows.Controls.DataGrid grid, ScheduleBuilder.Schedule sch)
        {
            try
            {
                if (_gridTotal.TryGetValue(grid, out var tb) && tb != null)
                    tb.Text = sch.TotalText;
                if (_gridFoot.TryGetValue(grid, out var fb) && fb != null)
                {
                    int items = 0, sections = 0;
                    foreach (var r in sch.Rows)
                    {
                        // Section rows are counted apart, and header rows count as neither, so the
                        // item count holds only real lines.
                        if (r.ContainsKey("__section")) { sections++; continue; }
                        if (r.ContainsKey("__header")) continue;
                        items++;
                    }
                    string line = items + (items == 1 ? " item" : " items");
                    if (_railQ.Length > 0)
                    {
                        // a Find is up — the line says HOW MANY MATCH this table, not the count held in it
                        int m = 0;
                        var ps = PaneStateOf(sch.Type);
                        foreach (var r in sch.Rows)
                        {
                            if (r.ContainsKey("__section") || r.ContainsKey("__header")) continue;
                            if (RowPasses(r, sch, ps)) m++;
                        }
                        // For example "3 of 12 items match “oak”" while a Find is up.
                        line = m + " of " + line + " match “" + _railQ + "”";
                    }
                    if (sections > 0)
                        line += "  ·  " + sections + (sections == 1 ? " section" : " sections");
                    line += "  ·  " + (sch.HeaderCase == ScheduleBuilder.Casing.Upper ? "ALL CAPS" : "Title Case");
                    // The status reads the live toggle at paint time, so a repaint picks up a
                    // change of the switch.
                    line += "  ·  " + ((LiveTick != null && LiveTick.IsChecked == true) ? "● live" : "○ held");
                    fb.Text = line;
                }
            }
            catch { /* chrome is a courtesy — never take the build down */ }
        }

        /// <summary>The current project's code, for appending to a table window's title.
        /// Empty when there is no project or it has no code.</summary>
        private static string JobSuffix()
        {
            try
            {
                var p = Db.GetCurrentProject();
                // For example "  ·  " followed by the code, ready to append to the title as it
                // stands.
                return p != null && !string.IsNullOrEmpty(p.Code) ? "  ·  " + p.Code : "";
            }
            catch { return ""; }
        }

        /// <summary>Rebuild a still-open table in place — same grid, same chosen line, same
        /// scroll position.</summary>
        private void RefreshOpenTable(ScheduleBuilder.ScheduleType type)
        {
            if (!_openTables.TryGetValue(type, out var pair)) return;
            try
            {
                var grid = pair.Value;
                // The selection is remembered by block and variant, because the rebuilt items are
                // new objects.
                string keep = RowKeyOf(grid.SelectedItem);              // the chosen line, if a line was chosen
                double wasAt = 0;
                var sv = GridScroller(grid);
                // The offset is read before the rebuild, which would otherwise leave the view at
                // the top.
                if (sv != null) wasAt = sv.VerticalOffset;               // the rebuild re-sorts to the top — must not
                _schedCase = CaseFor(type);
                var sch = ScheduleBuilder.Build(type, SchedRows(), CountBlocks(), CountCats(),
                    LoadColumnOrder(type));
                // The grid's schedule is replaced before rendering, so handlers that fire during
                // the render see this build.
                _gridSched[grid] = sch;                                  // the interactions run from THIS build
                RenderScheduleInto(grid, sch);
                PaintTableChrome(grid, sch);
                PaintPaneBody(grid, sch);                                // the window's pane view follows too
                if (keep != null)
                    foreach (var item in grid.Items)
                        if (string.Equals(RowKeyOf(item), keep, StringComparison.Ordinal)) { grid.SelectedItem = item; break; }
                // The scroll is restored at Loaded priority, after the new rows are laid out. An
                // offset of 0 needs no restore.
                if (sv != null && wasAt > 0)
                    Dispatcher.BeginInvoke((Action)(() => { try { sv.ScrollToVerticalOffset(wasAt); } catch { } }),
                        DispatcherPriority.Loaded);
            }
            catch { /* a courtesy rebuild — never take anything down */ }
        }

        /// <summary>The identity of a row's line in a built table — its block + variant — or null
        /// for a structural row or one with no block.</summary>
        private static string RowKeyOf(object item)
        {
            var d = item as IDictionary<string, object>;
            if (d == null) return null;
            // Structural rows carry __struct and never have an identity, so they are never
            // reselected.
            if (d.TryGetValue("__struct", out var s) && s != null) return null;
            d.TryGetValue("__block", out var b);
            d.TryGetValue("__variant", out var v);
            string bs = b as string;
            // The \x01 separator keeps block and variant apart. A null variant gives the block
            // followed by \x01 alone.
            return string.IsNullOrEmpty(bs) ? null : bs + "\x01" + (v as string);
        }

        private static System.Windows.Controls.ScrollViewer GridScroller(DependencyObject d)
        {
            if (d == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n; i++)
            {
                var ch = VisualTreeHelper.GetChild(d, i);
                // This returns the first scroll viewer in depth-first order, which is the
                // DataGrid's own.
                if (ch is System.Windows.Controls.ScrollViewer sv) return sv;
                if ((sv = GridScroller(ch)) != null) return sv;
            }
            return null;
        }

        private void OpenScheduleWindow(ScheduleBuilder.ScheduleType type)
        {
            try
            {
                var order = LoadColumnOrder(type);
                _schedCase = CaseFor(type);
                var ps = PaneStateOf(type);
                // The pane's query is copied from the shared Find box, and any earlier chip filter
                // is cleared on opening.
                ps.Q = _railQ;                                          // ONE box drives every pane
                ps.Chip = "";
                var sch = ScheduleBuilder.Build(type, SchedRows(),
                    CountBlocks(), CountCats(), order);
                var grid = NewSchedGrid();
                // the whole table scrolls as one view — not a tall table in a small window
                grid.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                // An unbounded MaxHeight lets the window's layout size the grid instead of a fixed
                // cap.
                grid.MaxHeight = double.PositiveInfinity;
                _gridSched[grid] = sch;
                RenderScheduleInto(grid, sch);
                // The button's handler keeps this table's type.
                var t = type;                                           // a window's button names ITS table
                // the window's own bar — the table's name, its short total, and its tools
                var bar = new System.Windows.Controls.DockPanel
                {
                    LastChildFill = false,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0),
                };
                var barBg = new System.Windows.Controls.Border
                {
                    Height = 30,
                    Background = Hn.Br(this, "HnWindow"),
                    BorderBrush = Hn.Br(this, "HnEdge"),
                    BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                    Child = bar,
                };
                bar.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = ScheduleBuilder.TypeName(type),
                    FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
                var totChip = Hn.Number(new System.Windows.Controls.TextBlock
                {
                    Text = sch.TotalShort,
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(176, 176, 176)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 6, 0),
                });
                // The short total is set once here. Later totals reach the footer through
                // PaintTableChrome.
                bar.Children.Add(totChip);
                // the WINDOW'S own layout button — opens the columns dialog for this table
                var tableLayoutBtn = new System.Windows.Controls.Button
                {
                    Content = InsertThisTableWords,
                    Style = (System.Windows.Style)FindResource("HnToolBtn"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 8, 0),
                    ToolTip = InsertThisTableTip(ScheduleBuilder.TypeName(type)),
                };
                tableLayoutBtn.Click += (s, e) => OpenColumnsInTables(t);
                // the view switch sits on the window's own title bar, one click from the table
                var paneBtn = BuildPaneSwitch(grid, type);
                // Right-docked children stack from the right edge in the order they are added, so
                // the view switch is outermost.
                DockPanel.SetDock(paneBtn, Dock.Right);
                bar.Children.Add(paneBtn);
                // An unregistered table gets no layout button.
                if (type != ScheduleBuilder.ScheduleType.Unregistered)      // an unregistered table gets no layout tool
                {
                    System.Windows.Controls.DockPanel.SetDock(tableLayoutBtn, System.Windows.Controls.Dock.Right);
                    bar.Children.Add(tableLayoutBtn);
                }
                // the status line and the TOTAL hang off the table's OWN footer line
                var foot = new TextBlock
                {
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 10.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(130, 130, 130)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                var footTotal = Hn.Number(new TextBlock
                {
                    Text = sch.TotalText,
                    FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
                var footLabel = new TextBlock
                {
                    Text = "Total",
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 10.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(130, 130, 130)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, CellPad, 0),  // the column gutter
                };
                var footSel = new TextBlock
                {
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 10.5,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(198, 216, 236)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(14, 0, 0, 0),
                };
                // Only the latest selection line per type is kept, which matches one open table at
                // a time.
                _paneSel[type] = footSel;
                var foot2 = new DockPanel
                {
                    LastChildFill = false,
                    Margin = new System.Windows.Thickness(15, 0, 8, 0),
                };
                // The total is added first, so it sits at the far right with its label just to its
                // left. Status and selection dock left by default.
                DockPanel.SetDock(footTotal, Dock.Right);
                DockPanel.SetDock(footLabel, Dock.Right);
                foot2.Children.Add(footTotal);
                foot2.Children.Add(footLabel);
                foot2.Children.Add(foot);
                foot2.Children.Add(footSel);
                // The type is captured, so the handler paints this table's selection total.
                grid.SelectionChanged += (s, e) => PaintSelectionTotal(type);   // the selection's own total
                var footBg = new System.Windows.Controls.Border
                {
                    Height = 24,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 39, 39)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 33, 33)),
                    BorderThickness = new System.Windows.Thickness(0, 1, 0, 0),
                    Child = foot2,
                };
                // PaintTableChrome finds the total and the status line through these maps, so they
                // are filled before the first paint.
                _gridTotal[grid] = footTotal;
                _gridFoot[grid] = foot;
                var paneHost = new ContentControl();     // the pane view lives in the same window
                _paneHost[grid] = paneHost;
                var winShell = new DockPanel();
                DockPanel.SetDock(barBg, Dock.Top);
                DockPanel.SetDock(footBg, Dock.Bottom);
                winShell.Children.Add(barBg);
                winShell.Children.Add(footBg);
                winShell.Children.Add(paneHost);
                PaintTableChrome(grid, sch);
                PaintPaneBody(grid, sch);
                // The map is cleared before the new entry, so only one table is ever recorded as
                // open.
                _openTables.Clear();
                _openTables[type] = new KeyValuePair<System.Windows.Window, System.Windows.Controls.DataGrid>(_schedWin, grid);
                ShowTablePane(type, winShell);
                // The list is re-rendered because the open table may be the live source for the
                // list.
                RenderCompact();                                        // the open table may be the live source
            }
            catch (Exception ex)
            {
                Log("schedule window › " + ex.Message);
            }
        }

        /// <summary>Toggle a type's table as a DOCKED PANE beside the list: open → shut,
        /// shut → open. Only one table is open at a time.</summary>
        private void ToggleScheduleTable(ScheduleBuilder.ScheduleType type)
        {
            try
            {
                // The host window is created on first use, before the open-table test reads the
                // pane state.
                if (_schedWin == null) ShowScheduleWindow();
                // Only a second click on the same open type shuts the pane. Any other type
                // replaces the open table.
                if (TablePaneIsOpen && _openTables.ContainsKey(type))
                {
                    // clicking the open table's button shuts it
                    _openTables.Clear();
                    HideTablePane();
                    RenderCompact();
                    SchedFoot("Shut the " + ScheduleBuilder.TypeName(type) + " table");
                    return;
                }
                OpenScheduleWindow(type);
                // The footer message appears only if the pane actually opened, because
                // OpenScheduleWindow logs and swallows its failures.
                if (TablePaneIsOpen)
                    SchedFoot("Opened " + ScheduleBuilder.TypeName(type) + " as a table beside the list"
                        + (_railQ.Length > 0 ? " · Find cuts it too" : ""));
            }
            catch (Exception ex) { Log("schedule table › " + ex.Message); }
        }
    }
}
