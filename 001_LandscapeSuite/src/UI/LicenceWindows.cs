/*
 * Shows at most one licence window at a time and feeds it the licence's state and the answers from
 * the licence server. Account and ForState both go through Show, which either creates the window,
 * owned by AutoCAD's main window, or updates the one recorded in _open until it closes. Each
 * Refresh rebuilds the window's body from Licence.State and Licence.Payload. Each action button
 * goes through Ask, which runs the licence call on a worker task and posts the result back through
 * the window's dispatcher before refreshing again. Words and Said turn states and server answers
 * into the text used both for a refusal's reason and inside the window.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Licence;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The licence's windows: Account and Licence (LSACCOUNT), and the same window opened by the
    /// gate after it refused a command, saying why. It shows the licence as it stands and does
    /// only what the licence itself offers: log in, move the licence to this PC, check in now,
    /// ask for a subscription, log out.
    /// </summary>
    public static class LicenceWindows
    {
        /// <summary>
        /// The window now on screen, or null; the Closed handler in Show resets it to null.
        /// </summary>
        private static LicenceWindow _open;

        /// <summary>LSACCOUNT: the account and the licence on this PC.</summary>
        public static void Account(ResourceDictionary kit)
        {
            Show(kit, null);
        }

        /// <summary>After a refusal: the window, with the state that stopped the command (the
        /// state now when none is given).</summary>
        public static void ForState(LicenceState? state)
        {
            ResourceDictionary kit = null;
            // If the plugin's view is missing or throws, kit stays null and the window keeps its
            // own resources, because the constructor only assigns a non-null kit.
            try { kit = PluginEntry.View != null ? PluginEntry.View.Resources : null; } catch { }
            // A null state means the licence is read now.
            LicenceState s = state ?? Licence.State();
            Show(kit, "The suite's commands wait for the licence: " + Words(s));
        }

        private static void Show(ResourceDictionary kit, string why)
        {
            // A second call reuses the open window; Account passes a null reason, which hides a
            // refusal reason shown earlier.
            if (_open != null)
            {
                _open.Why(why);
                _open.Refresh();
                _open.Activate();
                return;
            }
            var w = new LicenceWindow(kit, why);
            // If the owner handle can't be set, the failure is swallowed and the window opens
            // without an owner.
            try { new WindowInteropHelper(w).Owner = AcadApp.MainWindow.Handle; } catch { }
            _open = w;
            // The reference check means a closing window clears _open only while it is still the
            // one recorded there.
            w.Closed += delegate { if (ReferenceEquals(_open, w)) _open = null; };
            w.Show();
        }

        /// <summary>A licence state in words.</summary>
        public static string Words(LicenceState s)
        {
            // The phrases start in lower case so they read on after a colon in ForState; Refresh
            // capitalises the first letter when it shows one alone. An unlisted value falls back
            // to the enum's name.
            switch (s)
            {
                case LicenceState.Ok: return "licensed on this PC.";
                case LicenceState.NoLicence: return "there is no licence on this PC. Log in with your account.";
                case LicenceState.Ended: return "the subscription has ended.";
                case LicenceState.OfflineTooLong: return "the licence has been offline too long. Connect to the internet and Check Now.";
                case LicenceState.ClockWrong: return "this PC's clock is behind the time last seen. Set the clock right.";
                case LicenceState.Unlinked: return "the licence was moved to another PC.";
                case LicenceState.Disabled: return "the account has been disabled.";
                case LicenceState.UpdateNeeded: return "this version must be updated first.";
            }
            return s.ToString();
        }

        /// <summary>What a licence server's answer said, in words.</summary>
        internal static string Said(ApiAnswer a)
        {
            // Checks run in order: null, then unreached, then accepted, then refused. For example,
            // a refused answer with an empty Message and Code "X" reads "refused [X]".
            if (a == null) return "no answer.";
            if (a.Unreached) return "the licence server was not reached" + (string.IsNullOrEmpty(a.Message) ? "." : " (" + a.Message + ").");
            if (a.Ok) return string.IsNullOrEmpty(a.Message) ? "done." : a.Message;
            return (string.IsNullOrEmpty(a.Message) ? "refused" : a.Message) + (string.IsNullOrEmpty(a.Code) ? "" : " [" + a.Code + "]");
        }

        /// <summary>The window itself.</summary>
        private sealed class LicenceWindow : Window
        {
            /// <summary>
            /// These controls are built once and put back into the layout by every Refresh, so
            /// their text and typed input carry over.
            /// </summary>
            private readonly TextBlock _state = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            private readonly TextBlock _why = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            private readonly Grid _facts;
            private readonly TextBox _email = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
            private readonly PasswordBox _password = new PasswordBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
            private readonly StackPanel _acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            private readonly TextBlock _foot = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            private readonly StackPanel _body = new StackPanel { Margin = new Thickness(20, 14, 20, 10) };
            /// <summary>
            /// True while a server call runs: Ask won't start another call, and Refresh disables
            /// every action button.
            /// </summary>
            private bool _busy;
            private bool _offerMove;    // a log-in refused: the licence may be held by another PC

            public LicenceWindow(ResourceDictionary kit, string why)
            {
                // Assigned only when a kit is given; otherwise the window keeps its own resources.
                if (kit != null) Resources = kit;
                Title = "Account and Licence · " + Brand.Product;
                // The width is fixed and the height follows the content, so the window grows or
                // shrinks as Refresh adds or removes rows.
                Width = 520; SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.NoResize;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ShowInTaskbar = false;
                FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
                Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");

                _why.Foreground = Hn.Br(this, "HnAmber");
                _facts = Hn.Table(this, 110);
                foreach (Control c in new Control[] { _email, _password })
                {
                    c.Background = Hn.Br(this, "HnSunken"); c.Foreground = Hn.Br(this, "HnInk");
                    c.BorderBrush = Hn.Br(this, "HnEdge");
                }
                _email.CaretBrush = Hn.Br(this, "HnInk"); _password.CaretBrush = Hn.Br(this, "HnInk");
                _foot.Foreground = Hn.Br(this, "HnInk2");

                // The band must be added before _body: with LastChildFill, the last child takes
                // the remaining space, so _body fills everything above the docked band.
                var root = new DockPanel { LastChildFill = true };
                var band = new Border { Background = Hn.Br(this, "HnStatus"), BorderBrush = Hn.Br(this, "HnEdge"),
                                        BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 7, 12, 7) };
                var foot = new DockPanel { LastChildFill = true };
                var close = Hn.Btn(this, "Close", () => Close());
                // Escape closes the window.
                close.IsCancel = true;
                DockPanel.SetDock(close, Dock.Right);
                foot.Children.Add(close);
                foot.Children.Add(_foot);
                band.Child = foot;
                DockPanel.SetDock(band, Dock.Bottom);
                root.Children.Add(band);
                root.Children.Add(_body);
                Content = root;

                Why(why);
                Refresh();
            }

            public void Why(string why)
            {
                _why.Text = why ?? "";
                // A null or empty reason removes the line from the layout, not just its text.
                _why.Visibility = string.IsNullOrEmpty(why) ? Visibility.Collapsed : Visibility.Visible;
            }

            /// <summary>Reads the licence afresh and lays the window out for it.</summary>
            public void Refresh()
            {
                LicenceState s = Licence.State();
                LicencePayload p = Licence.Payload;
                bool held = p != null;

                // The body is cleared and rebuilt in the same order each time: state, state in
                // words, reason, facts, any log-in form, then actions.
                _body.Children.Clear();
                _state.Text = s == LicenceState.Ok ? "Licensed" : "Not licensed";
                _state.Foreground = Hn.Br(this, s == LicenceState.Ok ? "HnOk" : "HnAmber");
                _body.Children.Add(_state);
                // Words never returns an empty string here, so taking its first character is safe
                // to read.
                _body.Children.Add(new TextBlock { Text = char.ToUpper(Words(s)[0]) + Words(s).Substring(1), TextWrapping = TextWrapping.Wrap,
                                                   Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 2, 0, 0) });
                _body.Children.Add(_why);

                // Rows and row definitions are both cleared so they don't pile up across
                // refreshes.
                _facts.Children.Clear(); _facts.RowDefinitions.Clear();
                _facts.Margin = new Thickness(0, 12, 0, 0);
                if (held)
                {
                    // Shows the email, else the account, else nothing.
                    Hn.Row(this, _facts, "Account", string.IsNullOrEmpty(p.Email) ? p.Account ?? "" : p.Email);
                    // A trial wins over any kind; with no kind it reads "a subscription".
                    Hn.Row(this, _facts, "Licence", p.IsTrial ? "a trial" : string.IsNullOrEmpty(p.Kind) ? "a subscription" : p.Kind);
                    Hn.Row(this, _facts, "Runs Until", When(p.EndsAt));
                    Hn.Row(this, _facts, "Offline Until", When(p.OfflineUntil));
                }
                DateTime last = Licence.LastCheckIn;
                // A time within a day of DateTime.MinValue counts as no check-in, so an unset
                // value reads "never" rather than as a date.
                Hn.Row(this, _facts, "Last Check-In", last > DateTime.MinValue.AddDays(1) ? When(last) : "never");
                string pc = "";
                // If the machine name can't be read, the row stays blank.
                try { pc = PcParts.This.MachineName ?? ""; } catch { }
                Hn.Row(this, _facts, "This PC", pc);
                _body.Children.Add(_facts);

                _acts.Children.Clear();
                // With no licence payload, the window offers log-in; "Use It on This PC" appears
                // only after a log-in the server reached and refused.
                if (!held)
                {
                    // Log in: the account's email and password, sent to the licence server.
                    var login = Hn.Table(this, 110);
                    login.Margin = new Thickness(0, 12, 0, 0);
                    // A WPF element can have only one parent, so each box is taken out of the
                    // previous refresh's log-in grid before it goes into the new one.
                    Hn.RowCell(this, login, "Email", Detach(_email));
                    Hn.RowCell(this, login, "Password", Detach(_password));
                    _body.Children.Add(login);
                    // Only the log-in call passes true, so only its answer changes _offerMove.
                    var go = Hn.Primary(this, "Log In", () => Ask("Logging in…", () => Licence.LogIn(_email.Text, _password.Password), true));
                    // Enter presses Log In.
                    go.IsDefault = true;
                    _acts.Children.Add(go);
                    if (_offerMove)
                    {
                        var move = Hn.Btn(this, "Use It on This PC", () => Ask("Moving the licence to this PC…", () => Licence.MoveHere(_email.Text, _password.Password), false));
                        move.ToolTip = "The licence leaves the PC that holds it and comes to this one.";
                        move.Margin = new Thickness(8, 0, 0, 0);
                        _acts.Children.Add(move);
                    }
                    var sub = Hn.Btn(this, "Ask for a Subscription", () => Ask("Asking…", () => Licence.AskSubscription(_email.Text, _password.Password), false));
                    sub.Margin = new Thickness(8, 0, 0, 0);
                    _acts.Children.Add(sub);
                }
                else
                {
                    // With a payload, Check Now is always offered; the subscription button appears
                    // only for an ended licence or a trial and passes no email or password.
                    _acts.Children.Add(Hn.Primary(this, "Check Now", () => Ask("Checking in…", Licence.CheckIn, false)));
                    if (s == LicenceState.Ended || p.IsTrial)
                    {
                        var sub = Hn.Btn(this, "Ask for a Subscription", () => Ask("Asking…", () => Licence.AskSubscription(null, null), false));
                        sub.Margin = new Thickness(8, 0, 0, 0);
                        _acts.Children.Add(sub);
                    }
                    var logout = Hn.Btn(this, "Log Out", LogOut);
                    logout.Margin = new Thickness(8, 0, 0, 0);
                    logout.ToolTip = "Takes the licence off this PC; log in again to use the suite here.";
                    _acts.Children.Add(logout);
                }
                // Buttons are rebuilt on every refresh, so this line is what keeps them disabled
                // for the whole call.
                foreach (UIElement b in _acts.Children) b.IsEnabled = !_busy;
                _body.Children.Add(_acts);
            }

            // The boxes keep what was typed across a refresh: each is taken out of the row that
            // held it before it goes into the new one.
            private static UIElement Detach(FrameworkElement e)
            {
                // Only Decorator and Panel parents are handled; a box under any other parent is
                // returned unchanged.
                if (e.Parent is Decorator d) d.Child = null;
                else if (e.Parent is Panel p) p.Children.Remove(e);
                return e;
            }

            private static string When(DateTime utc)
            {
                // The stored time is treated as UTC and shown as local time, with month names from
                // the current culture.
                return utc.ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture);
            }

            /// <summary>Asks the licence server off the window's thread, then says the answer and
            /// reads the licence again.</summary>
            private void Ask(string saying, Func<ApiAnswer> call, bool login)
            {
                // _busy is set before Refresh so the rebuilt buttons come back disabled while the
                // call runs.
                if (_busy) return;
                _busy = true;
                _foot.Text = saying;
                Refresh();
                // The continuation may run off the UI thread, so every control change is posted
                // through Dispatcher.BeginInvoke.
                Task.Run(call).ContinueWith(t =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _busy = false;
                        // A thrown call is logged and its innermost message shown; _offerMove and
                        // the password are left as they were.
                        if (t.IsFaulted)
                        {
                            Fault.Note("LicenceWindows — " + saying, t.Exception);
                            _foot.Text = "Not done: " + t.Exception.GetBaseException().Message;
                        }
                        else
                        {
                            ApiAnswer a = t.Result;
                            // Refused and reached sets the flag; accepted or unreached clears it,
                            // so a network failure never offers the move.
                            if (login) _offerMove = !a.Ok && !a.Unreached;
                            // The password is kept after a failure so the user can retry or move
                            // the licence without retyping it.
                            if (a.Ok) _password.Clear();
                            _foot.Text = (a.Ok ? "Done: " : "Not done: ") + Said(a);
                        }
                        // Once licensed, the refusal reason from ForState no longer applies and is
                        // hidden.
                        if (Licence.State() == LicenceState.Ok) Why(null);
                        Refresh();
                    }));
                });
            }

            private void LogOut()
            {
                // Log-out runs directly on the window's thread, not through Ask; anything but Yes
                // leaves the licence as it is.
                var ask = MessageBox.Show(this, "Log out? The suite's commands stop on this PC until you log in again.",
                                          Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ask != MessageBoxResult.Yes) return;
                Licence.LogOut();
                // The move offer is cleared so the log-in form that follows starts without it.
                _offerMove = false;
                _foot.Text = "Logged out.";
                Refresh();
            }
        }
    }
}
