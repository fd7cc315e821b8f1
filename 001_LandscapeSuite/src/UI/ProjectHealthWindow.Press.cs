using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;

namespace LandscapeSuite.UI
{
    public partial class ProjectHealthWindow : Window
    {
        static readonly Brush AmberBrush = Br("#D3A03F");
        static readonly Color LitInk = Color.FromRgb(0x3D, 0x5F, 0x86);
        static readonly Color HoverBg = Color.FromRgb(0x40, 0x40, 0x40);

        internal sealed class RowAct
        {
            public string Word, Door, Tip, Line;
            public bool Look;
            public bool Enabled = true;
        }

        /// <summary>
        /// The data and the look are what Said and DoneWords branch on; Id is matched against live
        /// rows to tell when the press has finished.
        /// </summary>
        sealed class PressInfo
        {
            public string Id, Word, Sentence, Path;
            public bool Data, Look;
        }

        // What a press says as it starts: a look says where it lit and is held;
        // a doing is remembered, so AfterPress can say once it has finished.
        void Said(PressInfo info)
        {
            if (info == null) return;
            if (info.Look)
            {
                Foot(string.IsNullOrEmpty(info.Path) ? info.Word + ": " + info.Sentence
                    : info.Word + " in " + HealthPlan.Sheet(info.Path) + ": " + info.Sentence + " — Esc clears the light", false);
                _footHeld = true;
                return;
            }
            // Only a doing is remembered; a look never reaches AfterPress, so its footer line
            // stays until something else replaces it.
            _pressed = info;
            Foot(info.Word + " — " + info.Sentence + "…", false);
            _footHeld = true;
        }

        /// <summary>Re-says a remembered line.</summary>
        internal void ShowSaid(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            try { Foot(line, false); _footHeld = true; }
            catch (Exception ex) { Fault.Note("ProjectHealthWindow.ShowSaid", ex); }
        }

        // Once the pressed row is gone, says in words what was done.
        void AfterPress()
        {
            if (_pressed == null) return;
            bool still = false;
            // The break leaves only the inner loop; the outer one keeps scanning, which costs time
            // but does not change the result.
            foreach (var g in _groups) foreach (var r in g.Rows)
                { if (r.Id == _pressed.Id) { still = true; break; } }
            // While the pressed row is still listed, the doing is taken as unfinished and the
            // starting line stays.
            if (still) return;
            // Cleared before speaking, so a second AfterPress says nothing twice.
            var p = _pressed; _pressed = null;
            Foot(DoneWords(p.Word, p.Sentence, p.Path, p.Data, IsBatchWord(p.Word)), true);
            _footHeld = true;
        }

        /// <summary>
        /// A batch press is known only by its word starting "Open, ", compared ordinally; any other
        /// wording falls through to the single-drawing lines.
        /// </summary>
        static bool IsBatchWord(string w)
            => (w ?? "").StartsWith("Open, ", StringComparison.Ordinal);

        /// <summary>What the card says once a button's own doing has finished.</summary>
        internal static string DoneWords(string word, string sentence, string path, bool data, bool batch)
        {
            string w = (word ?? "Done") + " · " + sentence;
            if (batch) return w + " — done; each drawing saved and closed";
            // Data presses, or presses with no path, report no drawing touched, even when a path
            // is given with data set.
            if (data || string.IsNullOrEmpty(path)) return w + " — done; written to the project, no drawing touched";
            return w + " — done in " + HealthPlan.Sheet(path)
                + " · one Ctrl+Z · not saved yet";
        }

        void Recheck_Click(object sender, RoutedEventArgs e)
        {
            // Shift: read every drawing again, instead of trusting what was read this session.
            bool deep = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && ReadAll != null;
            if (deep) Foot("Reading every drawing again…", false);
            // Releasing the hold first lets the repaint that follows a recheck put back the
            // default hint.
            try { _footHeld = false; if (deep) ReadAll(); else if (Recheck != null) Recheck(); }
            catch (Exception ex) { Fault.Note("ProjectHealthWindow — recheck", ex); }
        }

        void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The success line is shown even when no WritePreIssue handler is set; an
                // exception skips it and is only noted.
                if (WritePreIssue != null) WritePreIssue();
                Foot("Issue Record written to the project's Exports folder — it opens beside the set", true);
                _footHeld = true;
            }
            catch (Exception ex) { Fault.Note("ProjectHealthWindow — write the issue record", ex); }
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            // Full Size there; Close only once it is already full size.
            if (_walking) { Safe("full size", FullSize); return; }
            // Any failure to close is swallowed without being noted.
            try { Close(); } catch { }
        }

        void Safe(string what, Action act)
        {
            try { act(); }
            catch (Exception ex) { Fault.Note("ProjectHealthWindow — " + what, ex); }
        }

        /// <summary>One reason, in one line — its words, then the door that answers it, to the right.</summary>
        Border NoteLine(HealthNote n, string path, string words)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var txt = new TextBlock
            {
                Text = words ?? n.Text, FontSize = 11.0, Foreground = Br("#8B939C"),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(54, 0, 14, 0)
            };
            Grid.SetColumn(txt, 0);
            g.Children.Add(txt);
            if (!string.IsNullOrEmpty(n.Door))
            {
                // Drawing open: the door as it is. Not open: the press opens the drawing
                // first, then shows the reason.
                bool looked = IsOpen(path);
                string door = string.IsNullOrEmpty(n.Word) ? "Show" : n.Word;
                var b = Act(looked ? door : HealthPlan.OpenWord(door),
                    looked ? n.Door : ("dopenthen:" + path + "|" + n.Door),
                    new List<string>(), false, true,
                    looked ? n.Tip : "Opens the drawing in front of you, then shows them.");
                Grid.SetColumn(b, 1);
                g.Children.Add(b);
            }
            return new Border
            {
                Padding = new Thickness(0, 6, 12, 6), Background = Brushes.Transparent,
                BorderBrush = Br("#2E2E2E"), BorderThickness = new Thickness(0, 1, 0, 0), Child = g
            };
        }

        static Brush Br(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        void PaintFoot()
        {
            // Rebuilt from empty on each paint, so the record button never appears twice.
            FootActs.Children.Clear();
            if (_walking) { CloseBtn.Content = "Full Size"; CloseBtn.ToolTip = "Back to the whole list at 900 × 720."; }
            else
            {
                CloseBtn.Content = "Close"; CloseBtn.ToolTip = null;
                // The record button shows only when the record is the primary step and the switch
                // board is not up.
                if (_primary == "record" && !_board)
                {
                    var rec = new Button
                    {
                        Content = "Write the Issue Record", VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "A dated record of what was checked, what was left and why — Title Case, your words — in the project's Exports folder."
                    };
                    // Falls back to the plain button style when the primary style is not found.
                    rec.Style = (Style)(TryFindResource("HnPrimary") ?? TryFindResource("HnBtn"));
                    rec.Click += Export_Click;
                    FootActs.Children.Add(rec);
                }
            }
            // A held line, one that reports a press, is never overwritten by the idle hint.
            if (!_footHeld)
                Foot(_walking ? "One row at a time. Full Size brings the list back."
                    : _board ? "Flip a switch, then Save the Switches. Nothing is written until you do."
                    : "Pick a row, or Go Through Them One by One. Nothing changes until you press.", false);
        }

        /// <summary>The sheet's quiet note — what a button did, or a short hint. <paramref name="done"/>
        /// sets the dot green — the finished state; grey the rest of the time.</summary>
        void Foot(string text, bool done)
        {
            Foot(text, done, null);
        }

        /// <summary>The same, with a longer version behind the hover.</summary>
        void Foot(string text, bool done, string hover)
        {
            FootText.Text = text ?? "";
            // With no hover text the tooltip repeats the line, so a clipped line can still be read
            // in full.
            FootText.ToolTip = !string.IsNullOrEmpty(hover) ? hover : (string.IsNullOrEmpty(text) ? null : text);
            // A new brush on every call; only two colours are ever used.
            FootDot.Fill = Br(done ? OkHex : Ink3Hex);
        }
    }
}
