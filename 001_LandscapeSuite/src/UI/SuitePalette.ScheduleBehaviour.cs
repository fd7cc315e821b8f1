/*
 * Handles three jobs for the schedule pane: writing a value picked in a schedule cell back to the
 * drawing, keeping the "Since You Looked" list of changed rows, and choosing how the pane draws a
 * schedule. A cell pick goes through HardscapeRetag.Retag, then the schedules are recounted and
 * refreshed, or the cell is put back when nothing changed; _schedRetagBusy turns away the
 * selection events this causes. For the Since list, NoteChange and NoteGone collect lines into
 * _changes with their raw facts in _raw, PairSwaps merges them, and PaintSince stamps, sorts and
 * shows them. PaintSince clears _raw, so it must run after those steps. The pane view (Grid, Sheet
 * or Reader) lives in a setting and falls back to the grid when its view cannot be drawn.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.IO;
using System.Xml.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf = System.Windows;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfPanel = System.Windows.Controls.Panel;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    // Schedule behaviour: cell edits written back to the drawing, Since You Looked, and the pane views.
    public partial class SuitePalette
    {
        // A value was picked in a schedule cell. It is written to every instance of the row's block; when
        // nothing in the drawing changed, the cell is put back to what it was.
        private void SchedCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // The flag is raised below while the schedules are refreshed or the cell is reset. The
            // selection changes those steps cause come back here and are turned away, so one edit
            // is not retagged twice and a reset is not taken for a new pick.
            if(_schedRetagBusy) return;
            var combo = sender as WpfComboBox;
            if(combo == null) return;
            // Only a pick made by the user counts: from the keyboard inside the cell, or from the open list.
            if(!combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen) return;
            var row = combo.DataContext as IDictionary<string, object>;
            if(row == null) return;
            object stv;
            // A row whose "__struct" entry is the string "1" is never written back.
            if(row.TryGetValue("__struct", out stv) && "1".Equals(stv)) return;
            var key = combo.Tag as string;
            if(key == null) return;
            string nv = combo.SelectedValue as string ?? "";
            // The cell's value when the schedule was built is kept under "__orig_" plus the column
            // key. A missing entry reads as empty, so picking an empty value in an empty cell does
            // nothing.
            object ov0; row.TryGetValue("__orig_" + key, out ov0);
            string ov = ov0 as string ?? "";
            // The comparison is ordinal, so a pick that differs only in letter case still counts
            // as a change.
            if(string.Equals(nv, ov, StringComparison.Ordinal)) return;
            string block = ""; object blo;
            if(row.TryGetValue("__block", out blo)) block = blo as string ?? "";
            if(string.IsNullOrEmpty(block)) return;
            // Retag gets the original value of every attribute in SchedAttrKeys, not only the
            // edited column's. An attribute missing from the row is passed as empty.
            var orig = new Dictionary<string, string>();
            foreach(var k in SchedAttrKeys) {
                object o; row.TryGetValue("__orig_" + k, out o);
                orig[k] = o as string ?? "";
            }
            int n = 0;
            // The returned instance count is the only sign of success. When Retag throws, the
            // failure is logged and the handler returns, so the cell keeps the picked value and is
            // not reset.
            try { n = HardscapeRetag.Retag(block, orig, key, nv); }
            catch(System.Exception ex) { Log("schedule edit › failed: " + ex.Message); return; }
            // Whatever text FailedWords gives is appended as-is to the log line below. Its length
            // also chooses between the two messages when nothing changed.
            string fail = HardscapeRetag.FailedWords();
            if(n > 0) {
                // Example: key "laying_pattern", an empty pick and 3 instances log "… laying
                // pattern → "(cleared)" on 3 instance(s)" followed by any failure words.
                Log("schedule edit › " + block + " " + ColLabel(key) + " → \"" + (string.IsNullOrEmpty(nv) ? "(cleared)" : nv) + "\" on " + n + " instance(s)" + fail + ".");
                // Recount and refresh the schedules so they show what the edit wrote.
                _schedRetagBusy = true;
                // The recount runs before the refresh. The flag covers both steps, and finally
                // clears it even when one of them throws; the exception still leaves the handler.
                try { RunCount(false); RefreshSchedulesNow(); }
                finally { _schedRetagBusy = false; }
            } else {
                Log(fail.Length > 0 ? "schedule edit › nothing was changed" + fail + "." : "schedule edit › no matching instances in the drawing to update.");
                // Nothing ran, so put the cell back.
                _schedRetagBusy = true;
                // The row's "__var_" entry and the combo are both set back to the old value, which
                // keeps them in step. Setting SelectedValue raises SelectionChanged again, and the
                // flag turns that away.
                try { row["__var_" + key] = ov; combo.SelectedValue = ov; }
                finally { _schedRetagBusy = false; }
            }
        }

        /// <summary>
        /// Only "laying_pattern" gets a different label. Every other key, known or not, comes back
        /// as itself.
        /// </summary>
        private static string ColLabel(string key) {
            switch(key) {
                case "dimensions": return "dimensions";
                case "application": return "application";
                case "laying_pattern": return "laying pattern";
                case "finish": return "finish";
                default: return key;
            }
        }
        // ----- Since You Looked -------------------------------------------------------

        // The seat's own record: when it last looked, and when each changed row was first seen.
        private void LoadSinceFacts() {
            // Everything is reset before the read. A failed or empty read therefore leaves no
            // last-look time, an empty seen map and _sinceFresh set to true.
            _ackAt = null; _sinceSeen.Clear(); _sinceFresh = true;
            try {
                DateTime at;
                string v = SeatOwn.Get(AckAtKey);
                // Only the exact invariant format with seconds is accepted, which is the format
                // SaveSinceFacts writes. Anything else leaves _ackAt null, and the head then shows
                // "not kept before this build".
                if(!string.IsNullOrEmpty(v) && DateTime.TryParseExact(v, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out at)) _ackAt = at;
                // ParseAck may return null; its entries are copied into the map that was cleared
                // above.
                var seen = ParseAck(SeatOwn.Get(AckSeenKey));
                if(seen != null) foreach(var kv in seen) _sinceSeen[kv.Key] = kv.Value;
            } catch(System.Exception ex) { Fault.Note("Schedules — the time of the last look was not read", ex); }
        }

        private void SaveSinceFacts() {
            try {
                // Nothing is kept while no project is open.
                if(Db.GetCurrentProject() == null) return;
                // A null _ackAt is stored as an empty string, which LoadSinceFacts reads back as
                // null.
                SeatOwn.Set(AckAtKey, _ackAt.HasValue ? _ackAt.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "");
                SeatOwn.Set(AckSeenKey, JoinAck(_sinceSeen));
                // The dirty flag is cleared only after both writes succeed. After an exception it
                // stays set, and the next PaintSince tries the save again.
                _sinceSeenDirty = false;
            } catch(System.Exception ex) { Fault.Note("Schedules — the time of the last look was not kept", ex); }
        }

        // When a changed row was first seen, and where. A row seen before reads back its remembered time
        // and place; a row seen for the first time is stamped now and remembered.
        private void StampSeen(string key, out DateTime when, out string where) {
            string v;
            if(_sinceSeen.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) {
                // A stored entry is a minute-precision time, a separator, then the place. Without
                // a separator the whole string is taken as the time and the place is empty.
                int sep = v.IndexOf('\u001D');
                string t = sep < 0 ? v : v.Substring(0, sep);
                where = sep < 0 ? "" : v.Substring(sep + 1);
                // The time has minute precision, unlike the seconds kept for _ackAt. An
                // unparseable time falls through, and the row is stamped anew, which overwrites
                // its remembered place too.
                if(DateTime.TryParseExact(t, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) return;
            }
            when = DateTime.Now;
            where = _sinceFresh ? FoundOnOpening : _sinceNoDrawing ? FoundOnSwitch : FrontDrawingName();
            _sinceSeen[key] = when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "\u001D" + where;
            _sinceSeenDirty = true;
        }

        private static string FrontDrawingName() {
            try {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                // Only the file name is kept, without its folder. No active document, an empty
                // name or any failure gives the fixed phrase.
                return doc != null && !string.IsNullOrEmpty(doc.Name) ? Path.GetFileName(doc.Name) : "the drawing in front";
            } catch { return "the drawing in front"; }
        }

        // Everything before the first | of a row key — the quantity-free identity of a row.
        private static string HeadOf(string key) { return SinceLines.HeadOf(key); }

        // One change noted while a diff is walked: a new row, or a changed one with its quantity or field change.
        private void NoteChange(LandscapeSuite.Core.ScheduleBuilder.ScheduleType type, string key, IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell> r, LandscapeSuite.Core.ScheduleBuilder.Schedule sch, string qty, Mark mk, SchedRowVM row) {
            try {
                // A missing or null cell, or a null text, reads as empty.
                string code = r.TryGetValue("code", out var co) && co != null ? (co.Text ?? "") : "";
                string name = r.TryGetValue("name", out var nm) && nm != null ? (nm.Text ?? "") : "";
                string what;
                if(mk == Mark.Added) what = "New · " + qty;
                else {
                    // _ackQty holds each row's quantity text as it was at acknowledgement. An
                    // absent entry leaves oldQ null, so qtyDiff is false.
                    string oldQ = null; if(_ackQty != null) _ackQty.TryGetValue(key, out oldQ);
                    // Quantities are compared through QtyNumber with a 1e-9 tolerance, so texts
                    // that QtyNumber reads as the same number do not count as a quantity change.
                    bool qtyDiff = oldQ != null && Math.Abs(QtyNumber(qty) - QtyNumber(oldQ)) >= 1e-9;
                    string from = "", to = "", edited = "";
                    // Field edits are looked for only when the quantity did not change; a quantity
                    // change takes precedence over them.
                    if(!qtyDiff) edited = EditedWhat(key, r, sch, out from, out to);
                    what = SinceLines.ChangedWhat(oldQ, qty, qtyDiff, edited, from, to);
                }
                // The Kind strings "Came" and "Changed" are matched as literals in PairSwaps and
                // PaintSince.
                var vm = new SchedChangeVM { Key = key, Type = type, Kind = mk == Mark.Added ? "Came" : "Changed", Code = code, Name = name, What = what };
                _changes.Add(vm);
                // _raw is keyed by the view-model instance and keeps what PairSwaps needs later:
                // the key's head, the full row value, the quantity and whether the row came new.
                _raw[vm] = new SinceRaw { Head = HeadOf(key), Value = RowValue(r), Qty = qty, Came = mk == Mark.Added, Row = row };
            } catch(System.Exception ex) { Fault.Note("Schedules — a change line was not made", ex); }
        }

        // A row that was acknowledged and is now on no drawing.
        private void NoteGone(LandscapeSuite.Core.ScheduleBuilder.ScheduleType type, string key, string oldValue, string name) {
            try {
                string oldQ = null;
                if(_ackQty != null) _ackQty.TryGetValue(key, out oldQ);
                // A Went line has no live row, so its code is read from the stored row value. Its
                // text is "gone" when no quantity was acknowledged, otherwise "was " plus that
                // quantity.
                var vm = new SchedChangeVM { Key = key, Type = type, Kind = "Went", Code = ScheduleBuilder.CellOfRowValue(oldValue, "code"), Name = name, What = string.IsNullOrEmpty(oldQ) ? "gone" : "was " + oldQ };
                _changes.Add(vm);
                // A missing acknowledged quantity is kept as empty, and Row stays null because the
                // row is on no drawing.
                _raw[vm] = new SinceRaw { Head = HeadOf(key), Value = oldValue, Qty = oldQ ?? "", Came = false };
            } catch(System.Exception ex) { Fault.Note("Schedules — a Went line was not made", ex); }
        }

        // Within one schedule type, a Went line and a Came line whose heads pair up are one swap: the Came
        // line becomes "Swapped" and the Went line is dropped.
        private void PairSwaps(LandscapeSuite.Core.ScheduleBuilder.ScheduleType type, LandscapeSuite.Core.ScheduleBuilder.Schedule sch) {
            try {
                // Only Went and Came lines of this schedule type are gathered; Changed lines and
                // other types are left alone.
                var wType = new List<SchedChangeVM>(); var cType = new List<SchedChangeVM>();
                foreach(var c in _changes) {
                    if(c.Type != type) continue;
                    if(c.Kind == "Went") wType.Add(c); else if(c.Kind == "Came") cType.Add(c);
                }
                foreach(var w in wType) {
                    var rw = _raw[w];
                    SchedChangeVM hit = null;
                    // The first Came line, in _changes order, whose head pairs with the Went
                    // line's head is taken.
                    foreach(var c in cType) if(SinceLines.Pairable(rw.Head, _raw[c].Head)) { hit = c; break; }
                    if(hit == null) continue;
                    // Removing the match means each Came line pairs with at most one Went line. A
                    // Went line with no partner stays in the list.
                    cType.Remove(hit);
                    var rc = _raw[hit];
                    // The swap text compares the departed row's value with the arriving row's
                    // value.
                    string from, to, diffed = DiffValues(rw.Value, rc.Value, sch, out from, out to);
                    hit.Kind = "Swapped";
                    hit.What = SinceLines.SwapWhat(diffed, from, to, rw.Qty, rc.Qty);
                    // The loop walks the separate wType list, so removing the Went line from
                    // _changes does not disturb it.
                    _changes.Remove(w);
                    // The keys of swapped lines gather here; PaintSince copies them into
                    // _swappedKeys.
                    _swappedNext.Add(hit.Key);
                    if(rc.Row != null) rc.Row.Delta = "Swapped";
                }
            } catch(System.Exception ex) { Fault.Note("Schedules — the swaps were not paired", ex); }
        }

        private static string HeaderOf(LandscapeSuite.Core.ScheduleBuilder.Schedule sch, string key) {
            try {
                if(sch != null && sch.Columns != null) foreach(var c in sch.Columns)
                    if(c != null && c.Key == key) return ScheduleBuilder.Head(c.Header, ScheduleBuilder.Casing.Title);
            } catch {}
            return key;
        }

        // The difference between two row values, told with the columns' headers.
        private static string DiffValues(string oldV, string nowV, LandscapeSuite.Core.ScheduleBuilder.Schedule sch, out string from, out string to) {
            // Column keys in the difference are turned into header text through HeaderOf.
            return SinceLines.DiffValues(oldV, nowV, k => HeaderOf(sch, k), out from, out to);
        }

        // What was edited in a row since it was acknowledged; empty when there is nothing to compare with.
        private string EditedWhat(string key, IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell> r, LandscapeSuite.Core.ScheduleBuilder.Schedule sch, out string from, out string to) {
            from = ""; to = "";
            string before;
            // When nothing is acknowledged, the row is null or the row was not in the acknowledged
            // set, the result is empty with empty from and to.
            if(_ackRows == null || r == null || !_ackRows.TryGetValue(key, out before)) return "";
            return DiffValues(before, RowValue(r), sch, out from, out to);
        }

        private static string WhenWords(DateTime t) {
            var inv = CultureInfo.InvariantCulture;
            var today = DateTime.Now.Date;
            // Gives "today 14:05" for the same day and "yesterday 09:30" for the day before.
            // Anything older shows the weekday, day and month with invariant (English) names.
            if(t.Date == today) return "today " + t.ToString("HH:mm", inv);
            if(t.Date == today.AddDays(-1)) return "yesterday " + t.ToString("HH:mm", inv);
            return t.ToString("ddd d MMM HH:mm", inv);
        }

        private static string Ago(DateTime t) {
            var span = DateTime.Now - t;
            // A time in the future gives a negative span, which also lands here as "just now".
            if(span.TotalMinutes < 1) return "just now";
            // Minutes are truncated: 59.9 minutes shows "59 min ago".
            if(span.TotalMinutes < 60) return (int)span.TotalMinutes + " min ago";
            // Hours are counted only while the time is still today. For 23:00 yesterday seen at
            // 00:30, the span is 90 minutes but the date differs, so the day count below gives
            // "yesterday".
            if(span.TotalHours < 24 && t.Date == DateTime.Now.Date) return (int)span.TotalHours + " h ago";
            int days = (DateTime.Now.Date - t.Date).Days;
            if(days > 1) return days + " days ago";
            return "yesterday";
        }

#region since you looked — Build, the reading, painting
        private void PaintSince() {
            try {
                // Collects the keys of the current lines so that seen entries for vanished rows
                // can be pruned below.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach(var c in _changes) {
                    DateTime first; string where;
                    // Stamping gives each line its first-seen time and place. A first sighting
                    // marks the seen map dirty.
                    StampSeen(c.Key, out first, out where);
                    c.When = first;
                    c.Where = (string.IsNullOrEmpty(where) ? "" : where + "  ·  ") + WhenWords(first);
                    c.Tip = c.Kind + "  " + (string.IsNullOrEmpty(c.Code) ? "" : c.Code + " ") + c.Name
                        + (string.IsNullOrEmpty(c.What) ? "" : " — " + c.What)
                        + "\n" + c.Where + (c.Kind == "Went"
                            ? "\nIt is on no drawing of the project now."
                            : "\nClick to pick its row.");
                    c.Picked = c.Key == _pickedChange;
                    keys.Add(c.Key);
                }
                // The keys are copied because removing entries while enumerating a dictionary
                // throws. Dropping a vanished row means that if it returns later, it is stamped
                // anew.
                foreach(var k in new List<string>(_sinceSeen.Keys))
                    if(!keys.Contains(k)) { _sinceSeen.Remove(k); _sinceSeenDirty = true; }
                // Lines are sorted newest first by their first-seen time.
                _changes.Sort((a, b) => b.When.CompareTo(a.When));
                // _raw is emptied here, so the next reading's NoteChange, NoteGone and PairSwaps
                // calls must come before the next paint. _swappedNext itself is not cleared here.
                _raw.Clear();
                _swappedKeys.Clear(); _swappedKeys.UnionWith(_swappedNext);
                // The collection is long-lived; its content is replaced only when the lines actually differ.
                var sb = new StringBuilder();
                // The signature covers kind, key, what and where of each line in sorted order.
                // When it matches the last one, _sinceItems keeps its current items and is not
                // cleared.
                foreach(var c in _changes) sb.Append(c.Kind).Append('|').Append(c.Key).Append('|').Append(c.What).Append('|').Append(c.Where).Append('\n');
                if(sb.ToString() != _sinceSig) {
                    _sinceSig = sb.ToString(); _sinceItems.Clear();
                    foreach(var c in _changes) _sinceItems.Add(c);
                }
                // ItemsSource is assigned only when it is not already this collection.
                if(SinceList != null && !ReferenceEquals(SinceList.ItemsSource, _sinceItems)) SinceList.ItemsSource = _sinceItems;
                // Once rows have been seen, later changes are no longer found on opening.
                if(_seenRows.Count > 0) _sinceFresh = false;
                // A save happens only when the seen map changed, a project is open and an
                // acknowledgement exists.
                if(_sinceSeenDirty && Db.GetCurrentProject() != null && _ackRows != null) SaveSinceFacts();
                PaintSinceHead();
            } catch(System.Exception ex) { Fault.Note("Schedules — Since You Looked was not painted", ex); }
        }

        bool SinceOpen() {
            // A missing setting or any value other than "0" reads as open, and so does a failed
            // read.
            try { return Db.GetSetting(SinceOpenKey) != "0"; } catch { return true; }
        }

        void PaintSinceHead() {
            if(SinceBox == null) return;
            // The section stays hidden while no project is open or nothing has been acknowledged
            // yet.
            bool show = Db.GetCurrentProject() != null && _ackRows != null;
            SinceBox.Visibility = show ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            if(!show) return;
            int n = _sinceItems.Count; bool open = SinceOpen();
            var inv = CultureInfo.InvariantCulture;
            // Shows the time of day when the last look was today, and the day and month otherwise.
            SinceWhen.Text = " · " + (_ackAt.HasValue
                ? (_ackAt.Value.Date == DateTime.Now.Date ? _ackAt.Value.ToString("HH:mm", inv) : _ackAt.Value.ToString("d MMM", inv))
                : "not kept before this build");
            try { if(SinceHeadText != null) SinceHeadText.ToolTip = _ackAt.HasValue
                ? "Since you looked: " + _ackAt.Value.ToString("ddd d MMM yyyy, HH:mm", inv) + " · " + Ago(_ackAt.Value)
                : "The time you last looked was not kept before this build"; } catch {}
            // With no lines, the count reads "Nothing new", Take is disabled and the list stays
            // collapsed even when the section is open.
            SinceCount.Text = n == 0 ? "Nothing new" : n.ToString(CultureInfo.InvariantCulture);
            SinceTakeBtn.IsEnabled = n > 0;
            SinceFold.Text = open ? "▼" : "▶";
            SinceScroll.Visibility = (open && n > 0) ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
        }

        // The first reading with rows out and a project open, and nothing acknowledged yet, takes
        // everything as seen: opening the palette is not looking at the tables.
        void FirstLookIsTheBaseline() {
            try {
                // Proceeds only when nothing is acknowledged yet, some rows have been seen, a
                // schedule is out and a project is open.
                if(_ackRows != null || _seenRows.Count == 0 || !ScheduleIsOut || Db.GetCurrentProject() == null) return;
                AcknowledgeMarks();
                PaintSinceHead();
            } catch(System.Exception ex) { Fault.Note("Schedules — the first look was not kept", ex); }
        }
#endregion
        void SinceHead_Up(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Toggles by writing the opposite of the current state. A failed write leaves the
            // setting unchanged, and the repaint shows it as it was.
            try { Db.SetSetting(SinceOpenKey, SinceOpen() ? "0" : "1"); } catch {}
            PaintSinceHead();
        }

        // Take the changes as read — the one button that deliberately ends the list.
        void SinceTake_Click(object sender, Wpf.RoutedEventArgs e) {
            // Marks the click handled so it is not routed further up the element tree.
            if(e != null) e.Handled = true;
            // The count is taken before acknowledging, because the footer reports how many lines
            // were taken.
            int n = _sinceItems.Count;
            _pickedChange = null;
            AcknowledgeMarks();
            RenderCompact();
            // Walks a copy of the keys, so a change to _openTables while a table refreshes does
            // not break the loop.
            foreach(var t in new List<LandscapeSuite.Core.ScheduleBuilder.ScheduleType>(_openTables.Keys)) RefreshOpenTable(t);
            SchedFoot("Took " + n + (n == 1 ? " change" : " changes") + " as read · the next are counted from " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
        }

        void SinceLine_Up(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                var fe = sender as System.Windows.FrameworkElement;
                var vm = fe != null ? fe.DataContext as SchedChangeVM : null;
                if(vm == null) return;
                _pickedChange = vm.Key;
                // Marks are set by reference. _pickedChange keeps the key, so PaintSince can
                // restore the mark after a repaint.
                foreach(var c in _sinceItems) c.Picked = ReferenceEquals(c, vm);
                string who = (string.IsNullOrEmpty(vm.Code) ? "" : vm.Code + " ") + vm.Name;
                // A Went line has no row to pick, so only the footer answers.
                if(vm.Kind == "Went") { SchedFoot(who + " went — it is on no drawing of the project now (" + vm.What + ")"); return; }
                SchedRowVM row = null;
                List<SchedRowVM> rs;
                // The row is looked up by key among the rows of the line's own schedule type.
                if(_rowsOf.TryGetValue(vm.Type, out rs)) foreach(var r in rs) if(r.Key == vm.Key) { row = r; break; }
                if(row == null) { SchedFoot(who + " is not in the list now — its schedule may be hidden by Showing ▾"); return; }
                SelectRow(row);
                // The list scrolls only when the row is among the shown items.
                if(_schedItems.Contains(row)) SchedList.ScrollIntoView(row);
                KeyValuePair<Wpf.Window, WpfDataGrid> op;
                // When a table window of the same type is open, its first item whose "__rkey"
                // equals the key is selected and scrolled into view.
                if(_openTables.TryGetValue(vm.Type, out op) && op.Value != null)
                    foreach(var it in op.Value.Items) {
                        var d = it as IDictionary<string, object>; object s;
                        if(d != null && d.TryGetValue("__rkey", out s) && (s as string) == vm.Key) { op.Value.SelectedItem = it; op.Value.ScrollIntoView(it); break; }
                    }
                // The select button is named in the footer only while it is enabled.
                SchedFoot("Picked " + who + " — " + vm.Kind.ToLowerInvariant() + ", " + vm.What + (SchedSelectBtn != null && SchedSelectBtn.IsEnabled ? " · " + SchedSelectBtn.Content + " grips it" : ""));
            } catch(System.Exception ex) { Fault.Note("Schedules — a Since You Looked line", ex); }
        }
#region pane views — Grid, Sheet, Reader
        private static PaneView CurrentPaneView() {
            try {
                // The stored values are "sheet" and "reader". Anything else, a missing setting or
                // a failed read gives Grid.
                string v = Db.GetSetting(PaneViewKey);
                if(v == "sheet") return PaneView.Sheet;
                if(v == "reader") return PaneView.Reader;
            } catch {}
            return PaneView.Grid;
        }

        private static void SetPaneView(PaneView v) {
            // The reverse of CurrentPaneView's mapping; a failed write is ignored.
            try { Db.SetSetting(PaneViewKey, v == PaneView.Reader ? "reader" : v == PaneView.Sheet ? "sheet" : "grid"); } catch {}
        }

        // One schedule's own standing in the pane — folded bands, the find words and the chip.
        internal PaneState PaneStateOf(LandscapeSuite.Core.ScheduleBuilder.ScheduleType t) {
            PaneState st;
            // A state is made on first request and kept, so folds, find words and the chip survive
            // repaints.
            if(!_paneState.TryGetValue(t, out st)) { st = new PaneState(); _paneState[t] = st; }
            return st;
        }

        // The rows the pane shows: each band with its item and piece tally, then the rows that pass the
        // filter with their sub-rows. A band with no passing rows is left out; a folded band hides its rows.
        private List<object> PaneRows(LandscapeSuite.Core.ScheduleBuilder.Schedule sch, bool applyFold, out int shown, out int total) {
            // shown counts the data rows that pass the filter, and total counts all data rows.
            // Rows inside a folded band still count as shown.
            shown = 0; total = 0;
            var outp = new List<object>();
            var st = PaneStateOf(sch.Type);
            var pending = new List<IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell>>();
            string secName = null;
            // Rows met before any section are emitted without a band. A section with no passing
            // rows emits nothing.
            Action flush = () => {
                if(secName != null && pending.Count == 0) return;
                if(secName != null) {
                    int items = pending.Count, pieces = 0;
                    foreach(var r in pending) {
                        // Pieces are summed from each row's qty text through PieceCount; a
                        // quantity that does not parse adds nothing.
                        string q = r.TryGetValue("qty", out var qc) && qc != null ? (qc.Text ?? "") : "";
                        int p;
                        if(PieceCount(q, out p)) pieces += p;
                    }
                    bool folded = applyFold && st.Folded.Contains(secName);
                    // Example: rows with 12, 8 and an unparseable quantity give "3 items  ·  20
                    // no.". With no pieces only "3 items" shows, and N0 writes 1250 as "1,250".
                    outp.Add(new PaneBand {
                        Name = secName,
                        Tally = items + (items == 1 ? " item" : " items") + (pieces > 0 ? "  ·  " + pieces.ToString("N0", CultureInfo.InvariantCulture) + " no." : ""),
                        Folded = folded
                    });
                    // A folded band keeps its heading but drops its rows.
                    if(folded) { pending.Clear(); return; }
                }
                foreach(var r in pending) {
                    outp.Add(r);
                    // Each row is followed at once by its sub-rows.
                    foreach(var sub in ScheduleBuilder.SubRows(r, sch.Columns)) outp.Add(sub);
                }
                pending.Clear();
            };
            foreach(var d in sch.Rows) {
                LandscapeSuite.Core.ScheduleBuilder.Cell sec;
                // A section row closes the previous band and names the next one in the schedule's
                // header case. Rows marked "__header" are neither counted nor shown.
                if(d.TryGetValue("__section", out sec)) {
                    flush();
                    secName = ScheduleBuilder.Head(sec != null ? sec.Text : "", sch.HeaderCase);
                } else if(!d.ContainsKey("__header")) {
                    total++;
                    if(RowPasses(d, sch, st)) { shown++; pending.Add(d); }
                }
            }
            // This last flush emits the final band.
            flush();
            return outp;
        }

        // The chip keeps only changed or only new rows; the find words are looked for in the name, the
        // botanical and common names and the code.
        private bool RowPasses(IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell> row, LandscapeSuite.Core.ScheduleBuilder.Schedule sch, PaneState st) {
            try {
                // An empty chip filters nothing. "chg" keeps only Changed rows, "new" keeps only
                // Added rows, and any other chip lets every row through.
                if(st.Chip.Length > 0) {
                    var mk = MarkFor(RowKey(row, sch.Type), RowValue(row));
                    if(st.Chip == "chg" && mk != Mark.Changed) return false;
                    if(st.Chip == "new" && mk != Mark.Added) return false;
                }
                if(st.Q.Length == 0) return true;
                string Text(string k) { LandscapeSuite.Core.ScheduleBuilder.Cell c; return row.TryGetValue(k, out c) && c != null ? c.Text : ""; }
                // The four cells are joined with spaces, so a query containing a space can match
                // across two of them.
                string hay = Text("name") + " " + Text("botanical_name") + " " + Text("common_name") + " " + Text("code");
                // The match is a case-insensitive substring: "acer" finds a botanical name
                // beginning "Acer". Any exception above lets the row through.
                return hay.IndexOf(st.Q, StringComparison.OrdinalIgnoreCase) >= 0;
            } catch { return true; }
        }

        // Puts the chosen view in the pane's host; when it cannot be drawn, the grid stands in and the
        // footer says so once per failing view.
        private void PaintPaneBody(WpfDataGrid grid, LandscapeSuite.Core.ScheduleBuilder.Schedule sch) {
            ContentControl host;
            // A grid with no registered host is left as it is.
            if(!_paneHost.TryGetValue(grid, out host) || host == null) return;
            try {
                var view = CurrentPaneView();
                if(view == PaneView.Grid) { grid.FrozenColumnCount = 0; host.Content = grid; }
                else if(view == PaneView.Sheet) host.Content = BuildSheet(sch);
                else host.Content = BuildReader(sch);
                PaintPaneButtons(grid, view);
            } catch(System.Exception ex) {
                // The stored view is read again here, so the fault handling knows which view
                // failed.
                var failed = CurrentPaneView();
                Fault.Note("SuitePalette - the pane view could not be drawn; the grid stands in", ex);
                try { grid.FrozenColumnCount = 0; host.Content = grid; } catch {}
                try {
                    // The stored choice is reset to Grid, so later paints start from the grid.
                    if(failed != PaneView.Grid) SetPaneView(PaneView.Grid);
                    PaintPaneButtons(grid, PaneView.Grid);
                    string words = PaneViewFailedWords(failed);
                    // _paneViewFailSaid holds the view whose failure was last told, so the same
                    // view failing again stays quiet. A successful paint resets it to null below,
                    // so a later failure is told again.
                    if(words != null && _paneViewFailSaid != failed) {
                        _paneViewFailSaid = failed;
                        SchedFoot(words);
                    }
                } catch {}
                return;
            }
            _paneViewFailSaid = null;
        }

        internal static string PaneViewFailedWords(PaneView failed) {
            // A failing Grid gives null, so no footer words are shown.
            if(failed == PaneView.Grid) return null;
            return "The " + (failed == PaneView.Sheet ? "Sheet" : "Reader") + " view could not be drawn, so the Grid is shown. The fault log has why.";
        }

        // The view buttons: the current one is lit, the others are plain.
        private void PaintPaneButtons(WpfDataGrid grid, PaneView view) {
            Border frame;
            if(!_paneBtns.TryGetValue(grid, out frame) || frame == null) return;
            var stack = frame.Child as StackPanel;
            if(stack == null) return;
            // Only buttons tagged with a PaneView are painted. The current view's button gets a
            // filled background, border and white text; the others get transparent ones.
            foreach(var ch in stack.Children) {
                var btn = ch as WpfButton;
                if(btn == null || !(btn.Tag is PaneView)) continue;
                bool on = (PaneView)btn.Tag == view;
                btn.Background = on ? new SolidColorBrush(Color.FromRgb(47, 92, 143)) : Brushes.Transparent;
                btn.BorderBrush = on ? new SolidColorBrush(Color.FromRgb(72, 128, 188)) : Brushes.Transparent;
                btn.Foreground = on ? Brushes.White : new SolidColorBrush(Color.FromRgb(230, 230, 230));
            }
        }

        // The shown and total counts for the find strip, kept per schedule type.
        private void PaintFindStrip(LandscapeSuite.Core.ScheduleBuilder.Schedule sch, int shown, int total) {
            try {
                // Both counts are stored per schedule type; a null schedule throws into the catch.
                _paneShown[sch.Type] = shown;
                _paneTotal[sch.Type] = total;
            } catch(System.Exception ex) { Fault.Note("SuitePalette - the find count was not kept", ex); }
        }
#endregion
    }
}
