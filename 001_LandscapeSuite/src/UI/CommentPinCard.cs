/*
 * Shows a small borderless card beside the mouse for one numbered comment of the current project,
 * read from that project's comment store. A static field tracks the single open card: Show closes
 * any earlier card before building a new one, and each card clears the field when it closes. From
 * the card the reader can mark the comment Fixed through a dialog. That appends a "fixed" line to
 * the store, reports the result on the palette, and refreshes the pins and the Comments window.
 * The reader can also close the card and jump to the full Comments window.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>The small card that opens when someone clicks a comment pin on the drawing —
    /// what was asked, what state it is in, who writes it. It is not a window people must find;
    /// it is a thing that appears where they clicked. Esc closes it.</summary>
    public class CommentPinCard : Window
    {
        /// <summary>
        /// The card currently on screen, or null; set in Show and cleared by the card's Closed
        /// handler.
        /// </summary>
        private static CommentPinCard _open;

        public static void Show(ResourceDictionary kit, int number)
        {
            // Errors from closing the previous card are swallowed so the new card can still open.
            try { if (_open != null) _open.Close(); } catch { }
            string home = Db.ProjectFileOf(Db.CurrentProjectId());
            // Nothing opens when there is no project file, or when the comment is missing or no
            // longer exists.
            if (string.IsNullOrEmpty(home)) return;
            Comment c = CommentStore.Read(home, number);
            if (c == null || !c.Exists) return;
            CommentPinCard w = new CommentPinCard(kit, home, c);
            // Owning the card by the AutoCAD main window ties it to the host; if this fails the
            // card simply has no owner.
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            System.Drawing.Point m = System.Windows.Forms.Cursor.Position;
            // EnsureHandle creates the window handle before Show, so its composition target can
            // turn the cursor's device pixels into device-independent units. For example, at 150%
            // scaling a cursor at 300,150 maps to 200,100, which puts the card at 214,110.
            Matrix toDip = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(w).EnsureHandle()).CompositionTarget.TransformFromDevice;
            System.Windows.Point at = toDip.Transform(new System.Windows.Point(m.X, m.Y));
            w.Left = at.X + 14; w.Top = at.Y + 10;
            _open = w;
            w.Show();
            // The comment is marked as seen only after the card is showing; any failure there is
            // ignored.
            try { SeatLook.Seen(Db.CurrentProjectId(), c); } catch { }
        }

        private CommentPinCard(ResourceDictionary kit, string home, Comment c)
        {
            if (kit != null) Resources = kit;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            Topmost = false; Width = 280; MaxHeight = 260; SizeToContent = SizeToContent.Height;
            Background = new SolidColorBrush(Color.FromRgb(0x24, 0x24, 0x24));
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xA3, 0x71, 0xF7)); BorderThickness = new Thickness(1);
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
            SolidColorBrush ink = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
            SolidColorBrush soft = new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0));
            SolidColorBrush ac = new SolidColorBrush(Color.FromRgb(0xA3, 0x71, 0xF7));

            StackPanel body = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
            // The header shows the number and state, and for open comments the assignee's short
            // name, or "Anyone" when For is empty.
            body.Children.Add(new TextBlock { Text = c.No + " · " + c.StateWords + (c.Open ? " · for " + (string.IsNullOrEmpty(c.For) ? "Anyone" : First(c.ForName)) : ""), Foreground = ac, FontWeight = FontWeights.SemiBold, FontSize = 12.5 });
            body.Children.Add(new TextBlock { Text = c.Text + (string.IsNullOrEmpty(c.WriterName) ? "" : " (" + First(c.WriterName) + ")"), Foreground = ink, TextWrapping = TextWrapping.Wrap, MaxHeight = 64, Margin = new Thickness(0, 4, 0, 0) });
            // Only the first spot feeds the details line and the "Pointing at" line.
            CommentSpot first = c.Spots.Count > 0 ? c.Spots[0] : null;
            body.Children.Add(new TextBlock { Text = c.WriterName + " · " + c.Created.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) + (first == null || string.IsNullOrEmpty(first.FoundBy) ? "" : " · " + first.FoundBy), Foreground = soft, FontSize = 10.5, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            if (first != null && !string.IsNullOrEmpty(first.Things))
            {
                // Things holds '~'-separated parts, and only the last part is shown.
                body.Children.Add(new TextBlock { Text = "Pointing at: " + first.Things.Split('~').Last(), Foreground = soft, FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis });
            }
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            string who = Seat.Id;
            Button fixedButton = Hn.BtnSmall(this, "Fixed…", delegate { Fixed(home, c); });
            // Refuse returns null when this seat may mark the comment fixed; otherwise its reason
            // becomes the tooltip of the dimmed, disabled button.
            string stopFixed = c.Refuse("fixed", who);
            if (stopFixed != null) { fixedButton.IsEnabled = false; fixedButton.Opacity = 0.45; fixedButton.ToolTip = stopFixed; }
            fixedButton.Margin = new Thickness(0, 0, 6, 0);
            row.Children.Add(fixedButton);
            int n = c.Number;
            row.Children.Add(Hn.BtnSmall(this, "Open in Comments", delegate { Close(); CommentsWindow.Open(n, null); }));
            body.Children.Add(row);
            body.Children.Add(new TextBlock { Text = "Esc closes · the pin stays", Foreground = soft, FontSize = 10, Margin = new Thickness(0, 6, 0, 0) });
            Content = body;
            KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
            // Clears the field only if it still points at this card, so closing an older card
            // never forgets a newer one.
            Closed += delegate { if (ReferenceEquals(_open, this)) _open = null; };
            NeverGrow.Hold(this, null);
        }

        private void Fixed(string home, Comment c)
        {
            string writer = First(c.WriterName);
            AskWindow ask = new AskWindow(this, "Fixed", "goes to " + writer + " to check · Done stays a person's", "Fixed · " + c.No);
            ask.Para(c.No + " fixed? Say what you did (it goes to " + writer + ").");
            TextBox box = new TextBox { Margin = new Thickness(0, 8, 0, 0), Height = 44, TextWrapping = TextWrapping.Wrap };
            ask.Body.Children.Add(box);
            box.Loaded += delegate { box.Focus(); };
            // Cancelling the dialog returns without writing anything.
            if (!ask.ShowDialog().GetValueOrDefault()) return;
            CommentLine l = CommentStore.NewLine("fixed");
            l.Words = box.Text.Trim();
            // Add returns null on success, or a refusal message that the palette line repeats.
            string refused = CommentStore.Add(home, c.Number, l, null, null);
            try { Close(); } catch { }
            SuitePalette p = PluginEntry.View; if (p != null) p.SayLine(refused == null ? c.No + " · Fixed · goes to " + writer + " to check." : c.No + " was not marked Fixed — " + refused);
            try { CommentPins.Refresh(); CommentsWindow.Refresh(); } catch { }
        }

        private static string First(string name)
        {
            string s = People.Short(name);
            // Falls back to "someone" when the shortened name is empty.
            return s.Length > 0 ? s : "someone";
        }
    }
}
