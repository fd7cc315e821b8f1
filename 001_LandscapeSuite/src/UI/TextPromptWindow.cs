using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>A question with a text box and one act button, on the same frame.
    /// Fluent builders add a confirmation word, a live check, detail rows or a
    /// keep-everything choice.
    /// </summary>
    public partial class TextPromptWindow : Window
    {
        public string Value { get; private set; }

        /// <summary>The confirmation gate. Off until the word here matches what is typed;
        /// <see cref="AllowEmpty"/> does not open it.</summary>
        string _match;
        /// <summary>Tied to the box, alongside the gate.</summary>
        Func<string, string> _check;
        bool _allowEmpty;

        /// <summary>Tells the caller that "Keep Everything" was the answer.</summary>
        public bool Kept { get; private set; }

        public TextPromptWindow(string title, string prompt, string prefill = null,
                                string note = null)
        {
            InitializeComponent();
            // With no title the window bears the product name, and the button reads "Save".
            Title        = title ?? Brand.Product;
            Prompt.Text  = prompt ?? "";
            Box.Text     = prefill ?? "";
            if (!string.IsNullOrEmpty(note))
            {
                Note.Text       = note;
                Note.Visibility = Visibility.Visible;
            }
            // The act is named from the question: Save, Create, and so on.
            Go.Content = ActFrom(title);

            // "Type X to confirm" makes the word the gate.
            var m = System.Text.RegularExpressions.Regex.Match(
                prompt ?? "", @"^Type ([A-Z0-9][A-Z0-9\-]*) to confirm");
            // Only an upper-case word opening the prompt is picked up, for example "Type DELETE to
            // confirm" gives DELETE. A later Gate call replaces it.
            if (m.Success) _match = m.Groups[1].Value;

            try
            {
                // Outside a running AutoCAD host this lookup can throw. The window then opens with
                // no owner, and CenterOwner has nothing to centre on.
                new WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            // Focus the box with its text selected, then evaluate the gate once.
            Loaded += (s, e) => { Box.Focus(); Box.SelectAll(); Refresh(); };

            // The check line holds two lines, so a long message does not grow the window.
            NeverGrow.Hold(this, () => NeverGrow.Text(Check, 2, "x"));
        }

        // ---- Fluent builders: each shows a piece and returns this. --------

        /// <summary>Name the word that must be typed to turn the act on.
        /// Shows the Ask line so the task is plain.</summary>
        public TextPromptWindow Gate(string word, string ask, string act)
        {
            // This replaces any word taken from the prompt text.
            _match = word;
            if (!string.IsNullOrEmpty(ask)) { Ask.Text = ask; Ask.Visibility = Visibility.Visible; }
            if (!string.IsNullOrEmpty(act)) Go.Content = act;
            return this;
        }

        /// <summary>A check run each keystroke after the gate. Returns a message to block
        /// and to show why, or null when the value will be accepted.</summary>
        public TextPromptWindow Checking(Func<string, string> check)
        {
            _check = check;
            return this;
        }

        /// <summary>Shows the Ask line, naming the value being asked for.</summary>
        public TextPromptWindow Asking(string ask)
        {
            if (!string.IsNullOrEmpty(ask)) { Ask.Text = ask; Ask.Visibility = Visibility.Visible; }
            return this;
        }

        /// <summary>Name the act on the button.</summary>
        public TextPromptWindow Act(string act)
        {
            if (!string.IsNullOrEmpty(act)) Go.Content = act;
            return this;
        }

        /// <summary>An empty answer is accepted: Go stays lit, and the caller reads the
        /// empty box as no change rather than as a gate left unmet.</summary>
        public TextPromptWindow AllowEmpty() { _allowEmpty = true; return this; }

        /// <summary>Detail rows to show above the box, in a titled group.</summary>
        public TextPromptWindow Listing(string title, IList<KeyValuePair<string, string>> rows)
        {
            // A null or empty list adds nothing and leaves the List panel collapsed.
            if (rows == null || rows.Count == 0) return this;
            var g = Hn.Table(this, 120);
            foreach (var r in rows) Hn.Row(this, g, r.Key, r.Value);
            List.Children.Add(Hn.Group(this, title ?? "Gone With It", null, null, g));
            List.Visibility = Visibility.Visible;
            return this;
        }

        /// <summary>A button for the answer that says to change nothing at all:
        /// <see cref="Kept"/> is set instead of the value.</summary>
        public TextPromptWindow Keeping(string line, string act)
        {
            var g = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var t = Hn.Hint(this, line ?? "");
            t.VerticalAlignment = VerticalAlignment.Center;
            t.TextWrapping      = TextWrapping.Wrap;
            g.Children.Add(t);
            var b = Hn.BtnSmall(this, act ?? "Keep Everything", () =>
            {
                Kept  = true;
                // A null Value tells a kept answer apart from an allowed empty one, which arrives
                // as "".
                Value = null;
                Hn.EndDialog(this, true);
            });
            b.Padding = new Thickness(8, 0, 8, 0);
            Grid.SetColumn(b, 1);
            g.Children.Add(b);
            List.Children.Add(g);
            List.Visibility = Visibility.Visible;
            return this;
        }

        /// <summary>
        /// Each keystroke re-runs both the gate and the check.
        /// </summary>
        void Box_TextChanged(object sender, TextChangedEventArgs e) { Refresh(); }

        /// <summary>Re-evaluates the gate and the check, and lights or dims the act.</summary>
        void Refresh()
        {
            if (Go == null || Check == null) return;
            // TextChanged can fire while the window is still being built, before Go and Check are
            // set, so Refresh leaves until both exist.
            string typed = (Box.Text ?? "").Trim(), msg = null;
            bool ready = true;
            if (_match != null)
            {
                // The gate compares the trimmed text without regard to case, so "  delete " opens
                // a gate on DELETE. AllowEmpty plays no part once a word is set.
                ready = string.Equals(typed, _match, StringComparison.OrdinalIgnoreCase);
                msg = ready ? "✓ The word matches"
                    : typed.Length == 0 ? "Type " + _match + " to turn the act on"
                    : "Not yet — type " + _match + " exactly";
                // When the shown ask names a code, the match is reported as a code.
                if (ready && Ask.Visibility == Visibility.Visible
                    && (Ask.Text ?? "").IndexOf("code", StringComparison.OrdinalIgnoreCase) >= 0)
                    msg = "✓ The code matches";
            }
            else if (typed.Length == 0 && !_allowEmpty) ready = false;

            if (ready && _check != null)
            {
                string bad = null;
                try { bad = _check(typed); } catch { }
                if (bad != null) { ready = false; msg = bad; }
                else if (_match == null) msg = null;
            }

            Go.IsEnabled  = ready;
            Check.Text    = msg ?? "";
            // Green means ready with a message. Amber is kept for a check's own refusal when there
            // is no gate. Everything else, gate hints included, is shown in the neutral ink.
            Check.Foreground = ready && msg != null ? Hn.Br(this, "HnOk")
                             : !ready && _check != null && msg != null && _match == null
                                ? Hn.Br(this, "HnAmber")
                             : Hn.Br(this, "HnInk3");
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Enter reaches here through IsDefault even while Go is dimmed, so the enabled state
            // is tested again.
            if (!Go.IsEnabled) return;
            string typed = (Box.Text ?? "").Trim();
            // An empty answer just backs out as before — unless ALLOW EMPTY was asked for,
            // in which case it is a deliberate clear.
            if (typed.Length == 0 && !_allowEmpty) return;
            // Closes only on a confirmed answer.
            Value = typed;
            Hn.EndDialog(this, true);
        }

        /// <summary>The act's name, from its question. A missing title or one longer than
        /// 28 characters reads "Save"; otherwise every word gets its capital, bar small
        /// words after the first, which are lower-cased.</summary>
        static string ActFrom(string title)
        {
            // Long titles fall back to "Save" so the button keeps its size. For example, "save as
            // a copy" becomes "Save as a Copy".
            if (string.IsNullOrWhiteSpace(title) || title.Length > 28) return "Save";
            var small = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "a", "an", "the", "of", "to", "in", "on", "and", "or", "for", "as", "at", "by" };
            // Splitting on single spaces keeps empty pieces, so runs of spaces survive the Join
            // unchanged.
            var w = title.Trim().Split(' ');
            // The first word always keeps a capital, even when it is a small word.
            for (int i = 0; i < w.Length; i++)
                if (w[i].Length > 0 && i > 0 && small.Contains(w[i]))
                    w[i] = w[i].ToLowerInvariant();
                else if (w[i].Length > 0)
                    w[i] = char.ToUpperInvariant(w[i][0]) + w[i].Substring(1);
            return string.Join(" ", w);
        }
    }
}
