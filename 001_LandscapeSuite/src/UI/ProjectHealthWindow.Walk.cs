using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The single surface where a Landscape project's problems gather and each is given its own action.
    /// This part holds the action buttons, the lighting of a problem's rows and the one-at-a-time walk.
    /// </summary>
    public partial class ProjectHealthWindow : Window
    {
        /// <summary>
        /// One of the small buttons of a remaining problem. On release over the button it opens the
        /// <paramref name="door"/>, remembering the <paramref name="keys"/> it acted on, and stays disabled
        /// until the door has run. Letting go with the pointer off the button does nothing.
        /// </summary>
        private Button Act(string text, string door, List<string> keys, bool primary, bool enabled,
                           string tip)
        {
            Button b = new Button { Content = text,
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Style = (TryFindResource(primary ? "HnPrimarySmall" : "HnBtnSmall")
                      ?? TryFindResource("HnBtn")) as Style };
            b.Height = RowH; b.FontSize = 11.5; b.Padding = new Thickness(10, 0, 10, 0);
            if (!enabled)
            {
                b.IsEnabled = false;
                b.ToolTip   = string.IsNullOrEmpty(tip) ? "Not available right now." : tip;
                ToolTipService.SetShowOnDisabled(b, true);   // WPF hides it on a disabled control - show it anyway
            }
            else if (!string.IsNullOrEmpty(tip)) b.ToolTip = tip;
            // A click acts.
            b.Click += (s, e) => { e.Handled = true; Press(b, door, keys); };
            // On PRESS, mark that the press started on the button, so the release counts.
            bool downOnMe = false;
            // Registered with handledEventsToo, because the button itself marks the
            // left-button-down as handled; without it the flag would never be set.
            b.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                         new MouseButtonEventHandler((_, __) => downOnMe = true), true);
            b.PreviewMouseLeftButtonUp += (s, e) =>
            {
                // Handling the release stops the button's own Click from also firing, so a release
                // over the button acts once, through Press below.
                e.Handled = true;
                // The flag is read and cleared in one step, so a press that began elsewhere and
                // was released here never acts, and each press counts at most once.
                bool pressed = downOnMe; downOnMe = false;
                if (!pressed || !ReleasedOn(b, e))
                {
                    // Let go off the button: nothing acts, but the capture is let go.
                    try { b.ReleaseMouseCapture(); } catch { }
                    return;
                }
                Press(b, door, keys);
            };
            return b;
        }

        private static bool ReleasedOn(Button b, MouseButtonEventArgs e)
        {
            System.Windows.Point p = e.GetPosition(b);
            return p.X >= 0 && p.Y >= 0 && p.X <= b.ActualWidth && p.Y <= b.ActualHeight;
        }

        private void Press(Button b, string door, List<string> keys)
        {
            if (string.IsNullOrEmpty(door)) return;
            // The same door pressed twice in quick succession: acted once.
            DateTime at = DateTime.Now;
            // A second press of the same door within the window ShowLaw allows is dropped here,
            // before the button is disabled or anything is said.
            if (ShowLaw.IsDoublePress(_lastDoor, _lastPress, door, at)) return;
            _lastPress = at; _lastDoor = door;

            // A "dopenthen:" door counts as a look only when the step after the bar is a "dshow:";
            // any other "dopenthen:" is treated as an action.
            bool look = door.StartsWith("dshow:", StringComparison.Ordinal)
                     || (door.StartsWith("dopenthen:", StringComparison.Ordinal) && door.Contains("|dshow:"));   // looks never write, they only show

            b.IsEnabled = false;                          // can't act an action's button twice
            // _acted is the signal shared with the door: a door that takes the action clears it,
            // and a non-null value left after the door ran means nothing took it. Looks set it to
            // null so they are never treated as taken.
            _acted = look ? null : (keys ?? new List<string>());
            try { Said(b.Tag as PressInfo); } catch (Exception e) { Fault.Note("ProjectHealthWindow — the foot line", e); }
            try { if (Mouse.Captured != null) Mouse.Capture(null); } catch { }   // let go of anything still held
            try { b.ReleaseMouseCapture(); } catch { }

            // The door runs a beat later at Input priority, so the disabled state and the foot
            // line are drawn and the mouse capture is let go before the door's work begins.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                try { if (OpenDoor != null) OpenDoor(door); }
                catch (Exception e) { Fault.Note("ProjectHealthWindow — the door " + door, e); }
                if (look) { try { b.IsEnabled = true; } catch { } return; }      // a look isn't "acted"
                // Still set after the door ran means the door did not take the action, so the
                // button is given back rather than left disabled.
                if (_acted != null)
                { _acted = null; try { b.IsEnabled = true; } catch { } }   // the door didn't take it: the button comes back
            }));
        }

        private static DeltaLeg LegOn(Problem p, string path)
        {
            if (p == null || p.Drawings == null) return null;
            foreach (DeltaLeg d in p.Drawings) if (d != null && Same(d.Path, path)) return d;
            return null;
        }

        // A drawing's state, read from the first row that has an entry for it.
        private static bool AnyOpen(string path, List<Problem> rows)
        {
            foreach (Problem p in rows) { DeltaLeg d = LegOn(p, path); if (d != null) return d.IsOpen; }
            return false;
        }

        private static DateTime AsOfOn(string path, List<Problem> rows)
        {
            foreach (Problem p in rows) { DeltaLeg d = LegOn(p, path); if (d != null && d.AsOf != default(DateTime)) return d.AsOf; }
            foreach (Problem p in rows) if (p != null && OnPath(p, path) && p.AsOf != default(DateTime)) return p.AsOf;
            return default(DateTime);
        }

        // "read from the save, not asked of Acad" when the snapshot produced the row.
        private string ReadFromSaveWord(string path)
        {
            return ReadFromSave(path) ? " · read from its last save" : "";
        }

        private bool ReadFromSave(string path)
        {
            if (_facts == null || _facts.ReadFromSave == null) return false;
            foreach (string s in _facts.ReadFromSave) if (Same(s, path)) return true;
            return false;
        }

        private static List<string> KeysOf(List<Problem> rows)
        {
            List<string> keys = new List<string>();
            foreach (Problem p in rows) if (p != null && !string.IsNullOrEmpty(p.Key)) keys.Add(p.Key);
            return keys;
        }

        private static string AsOfWord(DateTime d)
        {
            if (d == default(DateTime)) return "";
            return d.Date == DateTime.Today ? d.ToString("HH:mm") : d.ToString("dd MMM HH:mm");
        }

        // ── Finding a problem, and lighting it ───────────────────────────────────────────────────
        // Each row drawn for a problem is registered under the problem's key, so lighting one is
        // finding it in that table.

        private void Register(string key, Border row)
        {
            if (string.IsNullOrEmpty(key) || row == null) return;
            List<Border> list;
            if (!_byKey.TryGetValue(key, out list)) { list = new List<Border>(); _byKey[key] = list; }
            list.Add(row);
        }

        /// <summary>Lights a row while the pointer is over it, and puts it back when the pointer leaves.</summary>
        private void Hover(Border row, Color back)
        {
            row.MouseEnter += (_, __) =>
            {
                if (!_lit.ContainsKey(row)) row.Background = new SolidColorBrush(HoverBg);
            };
            row.MouseLeave += (_, __) =>
            {
                if (!_lit.ContainsKey(row)) row.Background = new SolidColorBrush(back);
            };
        }

        /// <summary>
        /// One beat out: lands on what is waiting to be lit. It waited while the card wasn't shown, and is
        /// fetched here once the card is shown again; one that waited too long is let go.
        /// </summary>
        internal void LightPending()
        {
            if (_pendingLight == null && _pendingLand == null) return;
            // The wait is measured against LineH seconds; a request older than that is dropped
            // rather than landing on a card the user has since moved away from.
            if ((DateTime.Now - _pendingAt).TotalSeconds > LineH) { _pendingLight = null; _pendingLand = null; return; }
            // The pending request is kept, not cleared, while the card isn't loaded, so a later
            // call can still land it.
            if (!_loaded) return;
            if (_pendingLand != null) { HealthLanding at = _pendingLand; _pendingLand = null;
                Dispatcher.BeginInvoke(new Action(() => Land(at)), System.Windows.Threading.DispatcherPriority.Background); return; }
            string key = _pendingLight;
            // Only a key that now matches a row, or a part of one, is lit; otherwise it keeps
            // waiting until the next call or until it expires.
            foreach (Problem p in _rows)
                if (p != null && (p.Key == key || HasPart(p, key)))
                    { Dispatcher.BeginInvoke(new Action(() => Light(key)), System.Windows.Threading.DispatcherPriority.Background); return; }
        }

        private static bool HasPart(Problem p, string key)
        {
            if (p == null || p.Parts == null) return false;
            foreach (Problem part in p.Parts) if (part != null && part.Key == key) return true;
            return false;
        }

        /// <summary>
        /// The problem named (or the problem holding the part named) is landed on. When it isn't among
        /// the rows yet, it waits to be lit once it is.
        /// </summary>
        internal void Light(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            Problem hit = null;
            foreach (Problem p in _rows) if (p != null && (p.Key == key || HasPart(p, key))) { hit = p; break; }
            // Remembered with its time, so LightPending can land it once the rows arrive, within
            // the same expiry as a pending landing.
            if (hit == null) { _pendingLight = key; _pendingAt = DateTime.Now; return; }   // not there yet — find it once it is
            _pendingLight = null;
            Land(HealthLanding.Row(hit.Key));
        }

        // THE LANDING, WHATEVER IT IS: a row, a group or a drawing — opened, scrolled to and lit.
        internal void Land(HealthLanding at)
        {
            if (at == null || at.IsEmpty) return;
            try
            {
                // Stored whole, so the landing is replayed exactly once the card is drawn.
                if (!_loaded) { _pendingLand = at; _pendingAt = DateTime.Now; return; }   // the card isn't drawn — once it is, land
                if (_walking) { _walking = false; RestoreFull(); }    // the walk ends and the card goes back to full size
                // LeaveBoard can refuse; then nothing is changed, not even the view or the find
                // box.
                if (_board && !LeaveBoard()) return;                   // leaving the board can be refused — then stay on it
                // Silenced rows are hidden again and the find text cleared so neither filter can
                // keep the landed row out of the repaint.
                _showMuted = false;
                _find = "";                       // a find box can't hide a problem
                List<HealthRow> hits = HealthPlan.LitBy(_groups, at);
                // A landing counts as on a drawing only when it names a path and nothing narrower;
                // then the drawing's own section is opened instead of the groups.
                bool onDrawing = !string.IsNullOrEmpty(at.Path) && string.IsNullOrEmpty(at.Key)
                    && string.IsNullOrEmpty(at.ItemId) && string.IsNullOrEmpty(at.Group);
                string first = null;
                if (onDrawing) { _view = "drawing"; first = "dwg:" + Full(at.Path); _shut[first] = false; }
                else
                {
                    _view = "act";
                    foreach (HealthGroup g in _groups)
                    {
                        bool has = !string.IsNullOrEmpty(at.Group) && g.Key == at.Group;   // the group named
                        // A group is opened when it holds a lit row in any of its three lists, not
                        // only its live rows.
                        foreach (HealthRow x in hits) if (g.Rows.Contains(x) || g.Kept.Contains(x) || g.Notes.Contains(x)) { has = true; break; }
                        if (has) { _shut[g.Key] = false; if (first == null) first = g.Key; }
                    }
                    if (!string.IsNullOrEmpty(at.Key) && hits.Count > 0) _open = hits[0].Id;   // the row itself is opened
                }
                // The primary is recomputed after _walking may have been turned off above, so it
                // matches the full view being painted.
                _primary = HealthPlan.PrimaryOf(_groups, _verdict, _walking);
                PaintAll();
                List<Border> rows = new List<Border>();
                foreach (HealthRow x in hits) if (x.P != null)
                { List<Border> found; if (_byKey.TryGetValue(x.P.Key ?? "", out found)) foreach (Border b in found) if (!rows.Contains(b)) rows.Add(b); }
                if (rows.Count > 0)
                {
                    try { rows[0].BringIntoView(); }                    // far down the list, it is brought up
                    catch (Exception e) { Fault.Note("ProjectHealthWindow — scroll to the row", e); }
                }
                else if (first != null)
                {
                    Border head; if (_heads.TryGetValue(first, out head)) { try { head.BringIntoView(); } catch { } }
                }
                // With no row found, the opened drawing or group's head is lit instead, so every
                // landing lights something.
                if (rows.Count == 0 && first != null)
                { Border head; if (_heads.TryGetValue(first, out head)) rows.Add(head); }   // a drawing / a group lights its own head
                if (rows.Count > 0) Light(rows, LitInk, 5);
            }
            catch (Exception e) { Fault.Note("ProjectHealthWindow.Land", e); }
        }

        private void Light(List<Border> rows, Color ink, double seconds)
        {
            // Any earlier light is ended first, so its borders get their own shade back before the
            // new set records theirs.
            EndLight();
            _litInk = ink; _litSecs = seconds; _litT0 = DateTime.Now;
            foreach (Border r in rows)
                // Each border remembers the shade it was found in; one already lit keeps its first shade.
                if (r != null && !_lit.ContainsKey(r))
                { Color baseC = r.Background is SolidColorBrush
                        ? ((SolidColorBrush)r.Background).Color : System.Windows.Media.Colors.Transparent;
                    // The shade is taken before painting, so the fade and EndLight return each
                    // border to what it was, and Hover leaves lit borders alone.
                    _lit[r] = baseC; }
            PaintLit(1.0);
            _litTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _litTimer.Tick += (_, __) =>
            {
                // Fades from the ink back to each border's own shade over the given seconds.
                double k = 1.0 - (DateTime.Now - _litT0).TotalSeconds / _litSecs;
                if (k <= 0) { EndLight(); return; }
                PaintLit(k);
            };
            _litTimer.Start();
        }

        private void PaintLit(double k)
        {
            foreach (var pair in _lit)
                pair.Key.Background = new SolidColorBrush(Blend(pair.Value, _litInk, k));
        }

        /// <summary>
        /// The light lets go — each lit border goes back to the shade it was first found in.
        /// </summary>
        private void EndLight()
        {
            if (_litTimer != null) { _litTimer.Stop(); _litTimer = null; }
            foreach (var pair in _lit) pair.Key.Background = new SolidColorBrush(pair.Value);
            _lit.Clear();
        }

        private static Color Blend(Color baseC, Color ink, double k)
        {
            // Linear mix per channel: a = 56, b = 200, k = 0.25 gives 56 + 144 × 0.25 = 92.
            byte L(byte a, byte b) { return (byte)Math.Round(a + (b - a) * k); }
            // A transparent shade has no colour to fade towards, so a fixed dark grey stands in
            // for it while blending.
            if (baseC.A == 0) baseC = System.Windows.Media.Color.FromRgb(56, 56, 56);
            return System.Windows.Media.Color.FromRgb(L(baseC.R, ink.R), L(baseC.G, ink.G), L(baseC.B, ink.B));
        }

        /// <summary>
        /// A standard group's buttons: show what is off the standard, leave all of it as it is, or bring it
        /// to the standard. Null for any other group.
        /// </summary>
        private StackPanel StandardHeadActs(HealthGroup g)
        {
            if (g == null || g.Key == null || !g.Key.StartsWith("standard:", StringComparison.Ordinal)) return null;
            // The standard's name is the text after the prefix; an empty name or a group with no
            // rows gets no buttons.
            string set = g.Key.Substring("standard:".Length);
            if (set.Length == 0 || g.Rows.Count == 0) return null;
            List<string> keys = KeysOfRows(g.Rows);
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Button show = Act("Show", "layers:show:" + set, keys, false, true,
                "Lights the things on the layers not as the standard, on the drawing itself.");
            show.Margin = new Thickness(0, 0, 6, 0);
            p.Children.Add(show);
            // Leave the WHOLE group as it is — every row on it is silenced until 'Hear It Again'.
            Button leave = new Button { Content = "Leave It", Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Leaves the whole drawing as it is: every row goes to the Silenced list and stops being counted; Hear It Again brings them back.",
                Style = (TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn")) as Style };
            leave.Height = RowH; leave.FontSize = 11.5; leave.Padding = new Thickness(8, 0, 8, 0);
            // The rows are copied now, so the button silences the rows it was drawn with, even if
            // the group's list changes later.
            List<HealthRow> rows = new List<HealthRow>(g.Rows);
            leave.Click += (s, e) => { e.Handled = true;
                Safe("leave it", () =>
                {
                    foreach (HealthRow w in rows)
                    {
                        string say = HealthPlan.Sentence(w.P, w.Path);
                        // Rows that can't be silenced, or are marked NoLeave, are skipped but
                        // still counted in the foot line below.
                        if (MuteCheck != null && w.P != null && w.P.Muteable && !w.P.NoLeave)
                            MuteCheck(w.P.Key, say + (string.IsNullOrEmpty(w.Path) ? "" : " (" + HealthPlan.Sheet(w.Path) + ")"));
                    }
                    Foot("Left as it is: " + g.Act + " — " + rows.Count + (rows.Count == 1 ? " row" : " rows") + " in the Silenced list; Hear It Again brings them back", true);
                    // The foot line is held so the next repaint doesn't replace this message.
                    _footHeld = true;
                });
            };
            p.Children.Add(leave);
            Button fix = Act("Bring Them to Standard", "layers:std:" + set, keys, false, true,
                "Its layers (asked first), its things off layer 0 and its words and marks, in one command: one Ctrl+Z.");
            fix.Margin = new Thickness(0);
            // Kept in _groupActs alongside the other group-wide actions.
            _groupActs.Add(fix);
            p.Children.Add(fix);
            return p;
        }

        // ════════════════════════════════════════════════════════════════════════════════════
        // ONE PROBLEM AT A TIME — the same problems, walked instead of piled up.
        //
        // The walk goes over the rows of every group except the healed one. The window shrinks
        // to a narrow card at the side of the screen while walking, and goes back to its full
        // size when the walk ends.
        // ════════════════════════════════════════════════════════════════════════════════════

        private List<HealthRow> WalkRows()
        {
            List<HealthRow> rows = new List<HealthRow>();
            foreach (HealthGroup g in _groups)
                if (g.Key != "healed") foreach (HealthRow r in g.Rows) rows.Add(r);
            return rows;
        }

        private void EnterWalk()
        {
            _walkList = WalkRows();
            if (_walkList.Count == 0) { Foot("Nothing to go through.", false); return; }
            _walkAt = 0;
            // The walk starts on the row open on the board when there is one, otherwise on the
            // first row.
            if (!string.IsNullOrEmpty(_open))
                for (int i = 0; i < _walkList.Count; i++) if (_walkList[i].Id == _open) { _walkAt = i; break; }
            _walkId = _walkList[_walkAt].Id;
            _walking = true;
            _footHeld = false;
            // The card shrinks to hold the walk, and goes back to full size when the walk ends.
            try
            {
                // The full-size bounds are saved before shrinking so RestoreFull can put the
                // window back where it was.
                _fullBounds = new Rect(Left, Top, Width, Height);
                Rect wa = SystemParameters.WorkArea;
                Width = WalkW; Height = Math.Min(720, wa.Height);
                Left = wa.Right - WalkW - 12;
                // The card is centred vertically in the work area, but never above its top.
                Top = Math.Max(wa.Top, wa.Top + (wa.Height - Height) / 2);
            }
            catch (Exception e) { Fault.Note("ProjectHealthWindow — the walk's size", e); }
            _primary = HealthPlan.PrimaryOf(_groups, _verdict, true);
            PaintAll();
            BodyScroll.ScrollToTop();
        }

        private void FullSize()
        {
            if (!_walking) return;
            // The row reached in the walk becomes the open row, so the board shows where the walk
            // stopped.
            if (_walkAt >= 0 && _walkAt < _walkList.Count) _open = _walkList[_walkAt].Id;   // the board opens there
            _walking = false;
            RestoreFull();
            _footHeld = false;
            _primary = HealthPlan.PrimaryOf(_groups, _verdict, false);
            PaintAll();
        }

        private void RestoreFull()
        {
            try
            {
                // With no bounds saved, a default full size is used; FitScreen then keeps the
                // window on screen either way.
                if (_fullBounds != Rect.Empty)
                { Width = _fullBounds.Width; Height = _fullBounds.Height; Left = _fullBounds.Left; Top = _fullBounds.Top; }
                else { Width = FullW; Height = 720; }
            }
            catch (Exception e) { Fault.Note("ProjectHealthWindow — back to full size", e); }
            Hn.FitScreen(this);
        }

        private string WalkWhere()
        {
            SyncWalk();
            if (_walkList.Count == 0) return "Nothing left to go through";
            HealthRow r = _walkList[_walkAt];
            return (_walkAt + 1) + " of " + _walkList.Count +
                   (string.IsNullOrEmpty(r.Path) ? " · the project's own data"
                    : " · " + HealthPlan.Sheet(r.Path) + (IsOpen(r.Path) ? ", open" : ", closed"));
        }

        // Where the walk is still the one it was, anchored on the row rather than the place in the
        // list, since the list is rebuilt every time the checks and the actions send it round.
        private void SyncWalk()
        {
            List<HealthRow> walk = WalkRows();
            int at = -1;
            // Matched by Id because the list is rebuilt; a row that is gone keeps the old index,
            // clamped to the new end, so the walk moves on to the row that took its place.
            for (int i = 0; i < walk.Count; i++) if (walk[i].Id == _walkId) { at = i; break; }
            _walkList = walk;
            if (at >= 0) _walkAt = at;
            if (_walkAt >= _walkList.Count) _walkAt = Math.Max(0, _walkList.Count - 1);
            // _walkId is re-anchored on whatever row now sits at _walkAt, or null when the walk is
            // empty.
            _walkId = _walkList.Count == 0 ? null : _walkList[_walkAt].Id;
        }

        /// <summary>
        /// Steps to the walk's row at the given place (clamped to the list).
        /// </summary>
        private void WalkTo(int at)
        {
            SyncWalk();
            if (_walkList.Count == 0) return;
            // Clamped, so Back on the first row and Skip on the last stay put.
            _walkAt = Math.Max(0, Math.Min(_walkList.Count - 1, at));
            _walkId = _walkList[_walkAt].Id;
            PaintAll();
            BodyScroll.ScrollToTop();
        }

        private void PaintWalkTools()
        {
            SyncWalk();
            Button back = Small("‹ Back", "The row before.", () => WalkTo(_walkAt - 1));
            back.IsEnabled = _walkAt > 0;
            DockPanel.SetDock(back, Dock.Left);
            ToolsHost.Children.Add(back);

            Button skip = Small(SkipWord, "The next row — this one stays as it is, still counted; nothing changes.",
                                () => WalkTo(_walkAt + 1));
            skip.IsEnabled = _walkAt < _walkList.Count - 1;
            DockPanel.SetDock(skip, Dock.Right);
            ToolsHost.Children.Add(skip);

            string location = "";
            if (_walkList.Count > 0)
            {
                HealthRow c = _walkList[_walkAt];
                HealthGroup g = GroupOfRow(c);
                int n = 0, outOf = 0;
                if (g != null) { outOf = g.Rows.Count; n = g.Rows.IndexOf(c) + 1; }
                // The in-group count is shown only when the group has more than one row.
                location = outOf > 1 ? n + " of " + outOf + " in this group" : "";
            }
            ToolsHost.Children.Add(new TextBlock
            {
                Text = location,
                FontSize = 11.5, Foreground = Br(Ink2Hex), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0), TextWrapping = TextWrapping.Wrap
            });
        }

        /// <summary>The walk's card: its context line, the problem said out loud, and its buttons — big.</summary>
        private FrameworkElement PaintWalkCard()
        {
            SyncWalk();
            StackPanel stack = new StackPanel { Margin = new Thickness(2) };
            if (_walkList.Count == 0) { stack.Children.Add(ReadyPanel()); return stack; }   // nothing left

            HealthRow row = _walkList[_walkAt];
            Problem p = row.P;
            HealthGroup g = GroupOfRow(row);

            StackPanel body = new StackPanel { Margin = new Thickness(12, 12, 12, 12) };

            // Context: which group this is, in the group's own words and colour.
            if (g != null)
                body.Children.Add(new TextBlock { Text = g.Act, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                                                  Foreground = Br(string.IsNullOrEmpty(g.Hue) ? InkHex : g.Hue),
                                                  TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

            // What was found, close up — the project's and the sheet's pictures side by side for a style
            // difference, else the row's own picture; then the problem said out loud.
            WrapPanel pics = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            DeltaTile walkTheirs = TheirsTile(row);
            // Two pictures are shown only for a style problem that has both a decided project
            // style and a sheet's own tile.
            if (p.Family == "style" && p.Decided != null && walkTheirs != null)
            {
                pics.Children.Add(BigTile(p.Decided.Picture, "Project: " + (p.Decided.Label ?? p.Decided.Style)));
                pics.Children.Add(BigTile(walkTheirs.Picture, HealthPlan.Sheet(row.Path) + ": " + (walkTheirs.Label ?? walkTheirs.Style)));
            }
            else
            {
                FrameworkElement pic = Picture(row, 80); pic.Margin = new Thickness(0, 0, 12, 0);
                pics.Children.Add(pic);
            }
            body.Children.Add(pics);

            body.Children.Add(new TextBlock { Text = HealthRowFold.Plain( HealthPlan.Sentence(p, row.Path)), ToolTip = (string.IsNullOrEmpty(p.Tip) ? (string)null : HealthRowFold.Plain(p.Tip)),
                FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Br(InkHex), TextWrapping = TextWrapping.Wrap });
            string sub = HealthRowFold.Plain( SubLine(row));
            if (!string.IsNullOrEmpty(sub))
                body.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = Br(Ink2Hex),
                                                  TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

            // Its buttons — the main action styled as the default, the looks kept apart in their own
            // row — all BIG so the walk is easy and hard to mis-press.
            List<RowAct> acts = RowActs(row);
            int primary = FoldOf(acts, p).Main;
            StackPanel buttons = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            WrapPanel looks = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            for (int i = 0; i < acts.Count; i++)
            {
                RowAct a = acts[i];
                // Only the main action, and only when it is enabled and not a look, takes the
                // default style.
                bool def = (i == primary && !a.Look && a.Enabled);
                // Each button acts on this one problem's key only.
                Button b = Act(a.Word, a.Door, new List<string> { p.Key }, false, a.Enabled, a.Tip);
                b.Height = 28; b.FontSize = 12; b.Padding = new Thickness(14, 0, 14, 0);
                b.Margin = new Thickness(0, 0, 8, 6);
                b.HorizontalAlignment = HorizontalAlignment.Left;
                if (def) b.Style = (Style)(TryFindResource("HnPrimary") ?? TryFindResource("HnBtn"));
                b.Tag = new PressInfo { Id = row.Id, Word = a.Word, Sentence = HealthPlan.Sentence(p, row.Path),
                    Path = row.Path, Data = string.IsNullOrEmpty(row.Path) || p.DataOnly, Look = a.Look };
                if (a.Look) looks.Children.Add(b); else buttons.Children.Add(b);
                if (!a.Look && !string.IsNullOrEmpty(a.Tip))
                    buttons.Children.Add(new TextBlock { Text = HealthRowFold.Plain(a.Tip), FontSize = 11, Foreground = Br(Ink3Hex),
                                                         TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -2, 0, 8) });
            }
            body.Children.Add(buttons);
            body.Children.Add(looks);
            if (p.Muteable && !p.NoLeave)
            {
                Button leave = LeaveIt(row);
                leave.HorizontalAlignment = HorizontalAlignment.Left;
                leave.Margin = new Thickness(0, 8, 0, 0);
                body.Children.Add(leave);
            }
            if (acts.Count == 0)
                body.Children.Add(new TextBlock { Text = "Nothing here acts on it — it says what it says.",
                    FontSize = 11.5, Foreground = Br(Ink3Hex), Margin = new Thickness(0, 10, 0, 0) });

            stack.Children.Add(new Border { Background = Br("#383838"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(1), Child = body });

            // The next two rows of the walk, small and grey.
            for (int step = 1; step <= 2; step++)
            {
                // At most two rows ahead are previewed; near the end fewer are shown.
                int next = _walkAt + step;
                if (next >= _walkList.Count) break;
                HealthRow nx = _walkList[next];
                stack.Children.Add(new TextBlock
                {
                    Text = (step == 1 ? "Next: " : "Then: ") + HealthPlan.Sentence(nx.P, nx.Path) +
                           (string.IsNullOrEmpty(nx.Path) ? "" : " (" + HealthPlan.Sheet(nx.Path) + ")"),
                    FontSize = 11, Foreground = Br(Ink3Hex), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, step == 1 ? 10 : 4, 4, 0)
                });
            }
            return stack;
        }
    }
}
