using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The send-report window: the developer's address in its own box, the file names
    /// being sent in another, the customer's one line in a third.
    ///
    /// What goes is ONLY: crash files and the log — names, counts and states, no
    /// drawing contents.
    /// </summary>
    public partial class SendReportWindow : Window
    {
        private System.Collections.Generic.List<CrashSend.Item> _items;
        private System.Collections.Generic.List<string> _skipped;
        private TextBox _to, _note;
        private TextBlock _toText;
        private Border _result;
        private bool _outlook;
        private string _zip;

        public SendReportWindow()
        {
            InitializeComponent();
            Hn.FitScreen(this);     // lands inside the screen, with the taskbar's room
            // When there is no AutoCAD main window to own it, the window still opens, just
            // unowned.
            try { new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }

            Loaded += (s, e) =>
            {
                // Build runs on Loaded rather than in the constructor, so a failure while
                // gathering files shows in the footer instead of stopping the window from opening.
                try { Build(); }
                catch (Exception ex) { Fault.Note("SendReportWindow load", ex); Foot("Could not gather the files — " + ex.Message, true); }
            };
        }

        // ------------------------------------------------------------- building

        private void Build()
        {
            // Clearing first means a second Build replaces the cards instead of stacking a copy
            // under them.
            Host.Children.Clear();

            // ---- the paragraph: what it is, what goes, where it goes, in order --
            int ns = 0;
            // If the count cannot be read it stays 0, and the paragraph reads as a session with no
            // problems.
            try { ns = Fault.Distinct; } catch { }
            Host.Children.Add(new TextBlock
            {
                Text = "Say in one line what you were doing, then send. "
                     + (ns > 0
                        ? "The suite noted " + ns + (ns == 1 ? " problem" : " problems") + " this session; they go with the report."
                        : "Nothing went wrong this session that the suite noted; the report still says what this seat is running."),
                FontSize = 12, Foreground = Hn.Br(this, "HnInk"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            });

            // ---- your words (the box fills to the window — REQ19114-117) -------
            _note = Hn.Box(this, "", null);
            _note.AcceptsReturn = true; _note.TextWrapping = TextWrapping.Wrap; _note.MinHeight = 64;
            // These boxes lived in a fixed 110-pixel window that could not grow,
            // so a long line ran INTO the address box next to it and the two
            // read as one word (REQ20114-116). The window now fits the screen
            // (Hn.FitScreen) and scrolls, so there is room again: padding, a
            // breath from the edge.
            _note.Margin = new Thickness(8, 8, 8, 8);
            _note.VerticalContentAlignment = VerticalAlignment.Top;
            Hn.Placeholder(this, _note, "What were you doing when it went wrong? One line helps more than the whole log.");
            Host.Children.Add(Hn.Group(this, "What You Were Doing", "your words", null, _note));

            // ---- where it goes: the address in a box of its own (REQ19114-115) --
            string to = CrashSend.AddressNow();
            var toCard = new StackPanel();

            var toRow = new DockPanel { Margin = new Thickness(8, 6, 8, 6), LastChildFill = true };
            var change = Hn.BtnSmall(this, "Change…", new Action(ChangeAddress));
            DockPanel.SetDock(change, Dock.Right);
            toRow.Children.Add(change);
            _toText = new TextBlock { Text = to, FontSize = 12, Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center };
            // The address gets a BOX — the same white input the rest of the suite
            // uses — that the Change button turns into.
            _to = Hn.Box(this, to, null);
            // The box starts hidden; ChangeAddress swaps it with the label.
            _to.Visibility = Visibility.Collapsed;
            _to.Margin = new Thickness(0, 0, 8, 0);
            // The label and the box share one Grid cell, and only one is visible at a time, so
            // switching between them does not shift the Change… button.
            var toHost = new Grid();
            toHost.Children.Add(_toText);                    // the current address
            toHost.Children.Add(_to);                        // shown while you are changing it
            toRow.Children.Add(toHost);
            toCard.Children.Add(toRow);
            toCard.Children.Add(Hn.Hint(this, string.Equals(to, "support@landscapesuite.example", StringComparison.OrdinalIgnoreCase)
                ? "the address the suite comes with · Change… for your own seat"
                : "your own address, remembered · the suite comes with support@landscapesuite.example"));
            Host.Children.Add(Hn.Group(this, "Where It Goes", null, null, toCard));

            // ---- what goes each time: one file per line with its size -----
            string skipped;
            // Files over 5 MB come back in _skipped by name only; skipped is the reason given when
            // nothing was gathered.
            _items = CrashSend.Gather(out _skipped, out skipped);
            long total = 0;
            foreach (var i in _items) total += i.Bytes;

            var files = new StackPanel();
            if (_items.Count == 0)
                files.Children.Add(Row(files, "Nothing to send", skipped ?? "no file was written", null));
            else
            {
                const int show = 8;
                int o = 0;
                foreach (var i in _items)
                {
                    // The check counts before adding, so with 12 items rows 1 to 8 are drawn, the
                    // ninth pass adds "… and 4 more" and the loop stops. With 8 or fewer items the
                    // summary row never appears.
                    if (o++ >= show) { files.Children.Add(Row(files, "… and " + (_items.Count - show) + " more", "older crash files and logs", null)); break; }
                    files.Children.Add(Row(files, Path.GetFileName(i.Path), i.Label,
                                           Hn.Number(new TextBlock { Text = CrashSend.Size(i.Bytes), FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center })));
                }
            }
            if (_skipped != null && _skipped.Count > 0)
                files.Children.Add(Row(files, "Left out — over 5 MB", string.Join(", ", _skipped.ToArray()), null));
            files.Children.Add(Hn.Hint(this, "file names, counts and states — never a drawing, never a drawing's text"));

            var saveBtn = Hn.BtnSmall(this, "Save the Zip Only", new Action(ZipOnly));
            // With nothing gathered, neither Save nor Send is enabled, so Zip is never called with
            // an empty list from this window.
            saveBtn.IsEnabled = _items.Count > 0;
            saveBtn.ToolTip = "Write the zip to your Desktop and show it — nothing is sent";
            Host.Children.Add(Hn.Group(this, "What Goes",
                                       _items.Count + (_items.Count == 1 ? " file" : " files") + " · " + CrashSend.Size(total),
                                       null, files, false, false, null, saveBtn));

            // ---- the result box (filled after sending) --------------------
            _result = new Border
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(10, 8, 10, 8),
                BorderThickness = new Thickness(1),
                Background = Hn.Br(this, "HnSunken"),
            };
            Host.Children.Add(_result);

            // ---- buttons --------------------------------------------------
            _outlook = CrashSend.OutlookCanOpen();
            // Outlook is probed once, at load. If it fails later, that is handled when Send is
            // clicked.
            SendBtn.Content   = _outlook ? "Open the Mail in Outlook" : "Save the Zip and Copy the Mail";
            SendBtn.ToolTip   = _outlook
                ? "The mail opens with the zip attached — read it, then press Send in Outlook"
                : "No Outlook here: the zip goes to your Desktop and the address and message to the clipboard";
            SendBtn.IsEnabled = _items.Count > 0;

            Foot(_items.Count > 0
                    ? (_outlook ? "Nothing leaves until you press Send in Outlook." : "Nothing leaves this seat until you send the mail yourself.")
                    : "Nothing to send.", _items.Count == 0);
        }

        // ------------------------------------------------------------ addresses

        private void ChangeAddress()
        {
            if (_to.Visibility == Visibility.Visible)
            {
                RememberAddress(Hn.RealText(_to).Trim());   // what was typed, good or not: it is what gets used
                // The label is read back through CrashSend.AddressNow rather than from the typed
                // text, so it shows the address the mail will actually use.
                _toText.Text = CrashSend.AddressNow();
                _to.Visibility = Visibility.Collapsed;
                _toText.Visibility = Visibility.Visible;
                Foot("Address kept: " + _toText.Text, false);
            }
            else
            {
                // The box opens holding the current address, selected, so typing replaces it.
                _to.Text = _toText.Text;
                _toText.Visibility = Visibility.Collapsed;
                _to.Visibility = Visibility.Visible;
                _to.Focus(); _to.SelectAll();
                Foot("Type the address, then press Change… again to keep it.", false);
            }
        }

        /// <summary>The address as it stands this second — open box or closed.</summary>
        private string AddressTyped()
        {
            // A box left open counts as kept. Send and Save use the typed address without the user
            // pressing Change… a second time.
            if (_to != null && _to.Visibility == Visibility.Visible)
            {
                RememberAddress(Hn.RealText(_to).Trim());
                if (_toText != null) _toText.Text = CrashSend.AddressNow();
                _to.Visibility = Visibility.Collapsed;
                if (_toText != null) _toText.Visibility = Visibility.Visible;
            }
            return CrashSend.AddressNow();
        }

        // ----------------------------------------------------- send / zip only

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            // Once a zip exists, Send only reveals that zip. This stops a second click from
            // writing a second zip or opening a second mail.
            if (_zip != null)
            {
                try { FaultReport.Reveal(_zip); }
                catch (Exception ex) { Fault.Note("SendReportWindow.Show", ex); }
                return;
            }
            try
            {
                string to = AddressTyped();
                // The note is read through Hn.RealText, presumably so placeholder text is not
                // taken as the user's words.
                string note = _note == null ? "" : Hn.RealText(_note);

                string problem;
                string zip = CrashSend.Zip(_items, note, out problem);
                // A null zip stops here before any mail text is built, and _zip stays null so the
                // next click tries again.
                if (zip == null) { Foot("The zip was not written — " + (problem ?? "unknown"), true); return; }

                string subject = CrashSend.Subject();
                string body = CrashSend.Body(note, _items);

                // Outlook is OPENED — the mail ready to read, with the zip
                // already attached — and NOTHING is sent: the seat's own person
                // reads it and presses Send (REQ18229-243).
                string outlookErr = null;
                // The && short-circuits, so Outlook is tried only when it was found at load. If
                // Outlook is found but the call fails, execution falls through to the clipboard
                // path below, and the result box turns amber.
                if (_outlook && CrashSend.Outlook(zip, to, subject, body, out outlookErr))
                {
                    Done(zip, "Outlook opened with the mail to " + to + " and the zip " + Path.GetFileName(zip)
                             + " attached. Read it, then press Send in Outlook — nothing has left this seat yet.", false);
                    Fault.Act("crash › sent via Outlook: " + Path.GetFileName(zip));
                    return;
                }

                // No Outlook (or it refused): the zip to the Desktop, the mail text
                // to the clipboard, the seat's own Explorer does the rest.
                try { System.Windows.Clipboard.SetText(CrashSend.MailText(to, subject, body)); } catch { }
                // The clipboard copy just above ignores its own failure, so the zip is still
                // revealed and reported even when the clipboard is busy.
                FaultReport.Reveal(zip);
                Done(zip, (_outlook ? "Outlook did not open (" + (outlookErr ?? "it refused") + "). " : "")
                         + "The zip " + Path.GetFileName(zip) + " is on your Desktop and shown in Explorer; the address ("
                         + to + "), the subject and the message are on the clipboard. Paste them into any mail and attach the zip.", _outlook);
                Fault.Act("crash › zip + clipboard: " + Path.GetFileName(zip));
            }
            catch (Exception ex) { Fault.Note("SendReportWindow.Send", ex); Foot("Could not send — " + ex.Message, true); }
        }

        private void ZipOnly()
        {
            // This mirrors Send_Click: after any zip is written, this button only shows it again.
            if (_zip != null) { try { FaultReport.Reveal(_zip); } catch { } return; }
            try
            {
                AddressTyped();
                string problem;
                string zip = CrashSend.Zip(_items, _note == null ? "" : Hn.RealText(_note), out problem);
                if (zip == null) { Foot("The zip was not written — " + (problem ?? "unknown"), true); return; }
                FaultReport.Reveal(zip);
                Done(zip, "The zip " + Path.GetFileName(zip) + " is on your Desktop and shown in Explorer. Nothing was sent.", false);
                Fault.Act("crash › zip saved: " + Path.GetFileName(zip));
            }
            catch (Exception ex) { Fault.Note("SendReportWindow.Zip", ex); Foot("Could not write the zip — " + ex.Message, true); }
        }

        private void Done(string zip, string sentence, bool amber)
        {
            // _zip is set first; both click handlers rely on it to switch into reveal-only mode.
            _zip = zip;
            _result.Child = new TextBlock
            {
                Text = sentence, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Foreground = Hn.Br(this, "HnInk"),
            };
            _result.BorderBrush = Hn.Br(this, amber ? "HnAmber" : "HnOk");
            _result.Visibility = Visibility.Visible;
            _result.BringIntoView();

            // From here on, Send means "show", matching the early return in Send_Click.
            SendBtn.Content = "Show the Zip";
            SendBtn.ToolTip = "Show the zip in Explorer";
            CancelBtn.Content = "Close";
            Foot(amber ? "Done — see above." : "Done.", amber);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // ------------------------------------------------------------ helpers

        /// <summary>Keep what was typed as the seat's address — it is what the mail uses.</summary>
        private static void RememberAddress(string to)
        {
            try
            {
                // The suite's own address is not a customer's and is never stored.
                string keep = string.Equals(to ?? "", "support@landscapesuite.example", StringComparison.OrdinalIgnoreCase) ? "" : (to ?? "");
                // The setting is written only when it changes. The suite's default address is
                // stored as an empty string.
                if (!string.Equals(Db.GetSetting("support_email") ?? "", keep, StringComparison.Ordinal))
                    Db.SetSetting("support_email", keep);
            }
            catch (Exception ex) { Fault.Note("SendReportWindow address", ex); }
        }

        /// <summary>
        /// The dot colour mirrors the flag: amber for trouble, green otherwise.
        /// </summary>
        private void Foot(string text, bool amber)
        {
            // The footer is trimmed with an ellipsis, so the tooltip carries the full sentence.
            FootLine.Text = text ?? "";
            FootLine.ToolTip = FootLine.Text;
            FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
        }

        /// <summary>A card row: the name, the value at the right.</summary>
        private Border Row(StackPanel card, string label, string sub, UIElement value)
        {
            var grid = new Grid { MinHeight = 26, Margin = new Thickness(8, 0, 8, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var l = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                                   Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis };
            l.Inlines.Add(new System.Windows.Documents.Run(label ?? ""));
            if (!string.IsNullOrEmpty(sub))
                l.Inlines.Add(new System.Windows.Documents.Run("    " + sub) { FontSize = 11, Foreground = Hn.Br(this, "HnInk3") });
            grid.Children.Add(l);

            if (value != null)
            {
                // The value column is Auto width, so a short size never steals room from the star
                // column holding the name.
                var vh = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 3, 0, 3) };
                vh.Children.Add(value);
                Grid.SetColumn(vh, 1); grid.Children.Add(vh);
            }

            // The first row in a card has no top line, because the card is still empty when that
            // row is built; every later row gets a 1-pixel divider above it.
            return new Border { BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, card.Children.Count == 0 ? 0 : 1, 0, 0), Child = grid };
        }
    }
}
