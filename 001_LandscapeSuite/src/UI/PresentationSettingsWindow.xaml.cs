/*
 * Shows one surface for a drawing's presentation choices and rebuilds all of it from the current
 * project and drawing state when the window loads and after each change. Build clears Host and
 * adds three groups: the switch for drawing light cones, one row per beam layer with a show/hide
 * tick, and the Usage Plan group. Project choices go through Db.SetSetting and are then read back,
 * and a mismatch is reported as not kept. Drawing changes go through UsagePlan or BeamLayers.
 * Their results are reported on the foot line, and the window is rebuilt on the dispatcher. When
 * RunAct is set, it wraps each beam-layer change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.UI
{
    public partial class PresentationSettingsWindow : Window
    {
        /// <summary>The project store's key for whether placing a light draws
        /// its cone.</summary>
        public const string KeyBeamOn = "pj_beam_on";

        public PresentationSettingsWindow()
        {
            InitializeComponent();
            Hn.FitScreen(this);
            try
            {
                // Makes AutoCAD's main window the owner of this window; if that fails for any
                // reason, the failure is ignored and the window opens without an owner.
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            // The surface is first built on Loaded; a fault is noted and leaves in place whatever
            // had been added to Host before it.
            Loaded += (s, e) =>
            {
                try { Build(); Say("Each row acts when it changes", false); }
                catch (Exception ex) { Fault.Note("PresentationSettingsWindow load", ex); }
            };
        }

        /// <summary>
        /// When set, SetShown hands it the command name "LSPRESLOOK" and the work so the change
        /// runs through it; when null, the work runs directly.
        /// </summary>
        public Action<string, Action> RunAct;

        /// <summary>The Usage Plan group: its switches read the drawing's
        /// current state when the surface is built.</summary>
        private UIElement UsagePlanGroup()
        {
            // The state is read once per build, so the switches show the drawing as it was then;
            // Said rebuilds after each act, which keeps them current.
            PlanState st = UsagePlan.Now();
            StackPanel sp = new StackPanel { Margin = new Thickness(8, 8, 8, 8) };

            CheckBox colour = new CheckBox
            {
                IsChecked = st.Fills > 0,
                Content = "Colour the Areas by Their Usage",
                Foreground = Hn.Br(this, "HnInk"),
                FontSize = 11.5,
            };
            colour.Click += (s, e) =>
            {
                // IsChecked is a nullable bool; comparing with true treats the undetermined state
                // as off.
                bool on = colour.IsChecked == true;
                Say(on ? "Colouring the areas…" : "Taking the colours off…", false);
                // Said is the callback, so when the act reports back the message is shown and the
                // whole window is rebuilt from the new state.
                UsagePlan.ColourAct(on, Said);
            };
            sp.Children.Add(colour);
            SiteNow figs = null;
            // If the figures can't be read, figs stays null; area text then uses raw values and
            // the unit falls back to m².
            try { figs = SiteNow.Get(3d); } catch (Exception ex) { Fault.Note("PresentationSettingsWindow — the site figures", ex); }
            string drName;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document d =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // drName is empty when there is no active document or the lookup throws; the texts
                // below test its length rather than null.
                drName = d != null ? System.IO.Path.GetFileNameWithoutExtension(d.Name ?? "") ?? "" : "";
            }
            catch { drName = ""; }
            SiteResult f = figs != null ? figs.Figures : null;
            // Converts through figs.Area when figures exist, then formats to one decimal with the
            // invariant culture, so 12.345 gives "12.3" on any locale.
            Func<double, string> areaText = raw => (figs != null ? figs.Area(raw) : raw).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            string unit = figs != null ? figs.AreaUnit : "m²";
            // With no figures or NoPlot set, the boundary message is shown. Otherwise the
            // empty-string usage key holds the unassigned area: for example, 4.27 gives " 4.3 m²
            // with no usage set shows grey." Any value at or below 1e-9 counts as none.
            sp.Children.Add(Sub("On " + (drName.Length > 0 ? drName : "this drawing") + ", over the hatches; nothing drawn changes."
                + (f == null || f.NoPlot
                    ? " No Site Boundary is picked yet: the legend's numbers wait for LSSITEBOUNDARY."
                    : (f.ByUsage.TryGetValue("", out double none) && none > 1e-9
                        ? " " + areaText(none) + " " + unit + " with no usage set shows grey."
                        : " Every area has a usage set."))));

            CheckBox zones = new CheckBox
            {
                IsChecked = st.Zones > 0,
                Content = "Draw the Zones, Dashed",
                Foreground = Hn.Br(this, "HnInk"),
                FontSize = 11.5,
                Margin = new Thickness(0, 8, 0, 0),
            };
            zones.Click += (s, e) =>
            {
                bool on = zones.IsChecked == true;
                Say(on ? "Drawing the zones…" : "Taking the zones off…", false);
                UsagePlan.ZonesAct(on, Said);
            };
            sp.Children.Add(zones);
            // Each zone becomes its usage name and whole area, joined with " · "; with no figures
            // or no zones, the LSZONE hint is shown instead.
            string znote = f != null && f.Zones.Count > 0
                ? string.Join(" · ", f.Zones.Select(z =>
                    {
                        // A zone with an empty usage id, or an id Db can't find, is named as
                        // having no usage.
                        Usage u = string.IsNullOrEmpty(z.UsageId) ? null : Db.FindUsage(z.UsageId);
                        return (u != null ? u.Name : "A zone with no usage") + " " + areaText(z.Whole) + " " + unit;
                    })) + ", read from L-USAGE (which never prints)."
                : "No usage zone in this drawing yet — LSZONE draws one on L-USAGE (which never prints).";
            sp.Children.Add(Sub(znote));

            DockPanel legend = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            TextBlock ll = new TextBlock { Text = "Legend", Width = 60, FontSize = 11.5,
                Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(ll, Dock.Left);
            legend.Children.Add(ll);
            int lm = LegendMode();
            Grid seg = Hn.Seg(this, UsagePlanLegend.Modes, lm, i =>
            {
                try
                {
                    // After writing, the value is read back through LegendMode. A different result
                    // means the setting was not kept, and the message tells the user that no
                    // project is open.
                    Db.SetSetting("pj_usageplan_legend", i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (LegendMode() != i)
                        Say("Not kept — the legend is the project's choice, and no project is open", true);
                    else
                        Say("The legend: " + UsagePlanLegend.Modes[i] + " — the next Usage Plan sheet takes it", false);
                }
                catch (Exception ex) { Fault.Note("PresentationSettingsWindow — the legend's choice", ex); Say("Not kept — " + ex.Message, true); }
            });
            // Hn.Seg's margin and width are overridden so the control sits left-aligned beside the
            // Legend label.
            seg.Margin = new Thickness(0);
            seg.Width = 330;
            seg.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            legend.Children.Add(seg);
            sp.Children.Add(legend);

            StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            Button sheet = Hn.BtnSmall(this, "Make the Usage Plan Sheet…", () =>
            {
                Say("Making the sheet…", false);
                // The legend mode is read when the button is pressed, not when the window was
                // built, so a choice made since the last build still applies.
                UsagePlan.SheetAct(LegendMode(), Said);
            });
            // While a Usage Plan layout exists, the button is disabled, and ShowOnDisabled lets
            // its tooltip still explain why.
            if (st.HasSheet)
            {
                sheet.IsEnabled = false;
                sheet.ToolTip = "A layout named Usage Plan is already in this drawing";
                ToolTipService.SetShowOnDisabled(sheet, true);
            }
            row.Children.Add(sheet);
            row.Children.Add(new TextBlock
            {
                Text = st.HasSheet
                    ? "the layout Usage Plan is in this drawing; the working sheets are not touched"
                    : "its own layout, 1:200 on A3; the working sheets are not touched",
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(row);

            // "Shown on <name>" appears only when fills exist and a drawing name is known. The
            // legend summary is added only when the figures plot, and the " · " separator only
            // when both parts are present.
            string status = (st.Fills > 0 && drName.Length > 0 ? "Shown on " + drName : "")
                + (f != null && !f.NoPlot ? (st.Fills > 0 && drName.Length > 0 ? " · " : "") + UsagePlanLegend.Summary(f) : "");
            return Hn.Group(this, "Usage Plan", status, null, sp);
        }

        private TextBlock Sub(string text)
        {
            return new TextBlock { Text = text, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 4, 0, 0) };
        }

        /// <summary>
        /// Returns the stored legend mode from 0 to 2. A missing, unparsable or out-of-range value,
        /// such as "5", or any exception, gives 0.
        /// </summary>
        private static int LegendMode()
        {
            try
            {
                string s = Db.GetSetting("pj_usageplan_legend");
                if (int.TryParse(s ?? "", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v)
                    && v >= 0 && v <= 2) return v;
                return 0;
            }
            catch { return 0; }
        }

        private void Said(string line, bool bad)
        {
            // The callback may arrive off the UI thread, so the work is posted to the dispatcher.
            // SiteNow.Forget runs before Build so the rebuild's SiteNow.Get comes after it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { SiteNow.Forget(); Say(line, bad); Build(); }
                catch (Exception ex)
                {
                    Fault.Note("PresentationSettingsWindow — the Usage Plan", ex);
                }
            }));
        }

        public void Say(string text, bool amber)
        {
            FootLine.Text = text;
            // Amber selects the HnAmber brush for a problem; otherwise the HnOk brush is used.
            FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
        }

        public void Build()
        {
            // Every rebuild discards all previous controls and their handlers; nothing from the
            // last surface is reused.
            Host.Children.Clear();
            // DrawOn is read once and drives both the tick and the group's "Drawn"/"Not Drawn"
            // status.
            bool on = BeamLayers.DrawOn;

            StackPanel sp = new StackPanel { Margin = new Thickness(8, 8, 8, 8) };
            CheckBox cb = new CheckBox
            {
                IsChecked = on,
                Content = "Draw the Cone When a Light Is Placed",
                Foreground = Hn.Br(this, "HnInk"),
                FontSize = 11.5,
            };
            cb.Click += (s, e) => SetDrawOn(cb.IsChecked == true);
            sp.Children.Add(cb);
            sp.Children.Add(new TextBlock
            {
                Text = "For this project. Each light's own cone (its angle and reach) is set on its Code card.",
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(20, 4, 0, 0),
            });
            Host.Children.Add(Hn.Group(this, "Light Cones", on ? "Drawn" : "Not Drawn", null, sp));

            List<BeamLayer> layers;
            // If reading the layers fails, the list is empty and the "no beam layers" note is
            // shown instead of rows.
            try { layers = BeamLayers.InDrawing(); }
            catch (Exception ex) { Fault.Note("PresentationSettingsWindow beam layers", ex); layers = new List<BeamLayer>(); }

            StackPanel fp = new StackPanel();
            int hidden = 0;
            if (layers.Count == 0)
            {
                fp.Children.Add(new TextBlock
                {
                    Text = "No beam layers in this drawing yet — one appears for each lighting category when a light with a cone is placed.",
                    FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 7, 8, 7),
                });
            }
            foreach (BeamLayer layer in layers)
            {
                BeamLayer captured = layer;
                // Counts hidden layers for the group's header status.
                if (layer.Hidden) hidden++;

                DockPanel dp = new DockPanel { Height = 26 };
                TextBlock meta = new TextBlock
                {
                    Text = layer.Fittings.ToString() + " light" + (layer.Fittings == 1 ? "" : "s"),
                    FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center, Width = 70,
                    TextAlignment = TextAlignment.Right,
                };
                // The count is docked right and the tick left before the name is added; as the
                // last child, the name fills the space between them.
                DockPanel.SetDock(meta, Dock.Right);
                dp.Children.Add(meta);

                CheckBox show = new CheckBox
                {
                    IsChecked = !layer.Hidden,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = "Shown on the drawing; untick to hide its cones (frozen)",
                };
                // The handler reads the tick's state at click time, so it sends the state the
                // click produced.
                show.Click += (s, e) => SetShown(captured.Name, show.IsChecked == true);
                DockPanel.SetDock(show, Dock.Left);
                dp.Children.Add(show);

                TextBlock name = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // A legacy layer is labelled "Every Category" in place of its category; the layer
                // name follows in a monospaced font.
                name.Inlines.Add(new System.Windows.Documents.Run(layer.IsLegacy ? "Every Category" : layer.Category)
                {
                    FontSize = 11.5, Foreground = Hn.Br(this, layer.Hidden ? "HnInk3" : "HnInk"),
                });
                name.Inlines.Add(new System.Windows.Documents.Run("   " + layer.Name)
                {
                    FontSize = 10.5, FontFamily = new FontFamily("Consolas"), Foreground = Hn.Br(this, "HnInk3"),
                });
                dp.Children.Add(name);

                fp.Children.Add(new Border
                {
                    Child = dp,
                    BorderBrush = Hn.Br(this, "HnRowLine"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(8, 0, 8, 0),
                });
            }
            // The header status is empty with no layers; for four layers with one hidden, it reads
            // "4 · 1 hidden".
            Host.Children.Add(Hn.Group(this, "Beam Layers in This Drawing",
                layers.Count == 0 ? "" : layers.Count.ToString() + (hidden > 0 ? " · " + hidden.ToString() + " hidden" : ""),
                null, fp));

            // If the Usage Plan group fails, the fault is noted and the two cone groups already
            // added stay.
            try { Host.Children.Add(UsagePlanGroup()); }
            catch (Exception ex) { Fault.Note("PresentationSettingsWindow — the Usage Plan group", ex); }
        }

        private void SetDrawOn(bool on)
        {
            try
            {
                // The choice is stored as "1" or "0"; DrawOn is then compared with it to learn
                // whether it was kept.
                Db.SetSetting(KeyBeamOn, on ? "1" : "0");
                // Read it back: with no project open the setting is not kept.
                if (BeamLayers.DrawOn != on)
                {
                    Say("Not kept — the cones are the project's choice, and no project is open", true);
                    // Rebuilding after a refusal resets the tick to the state actually in force.
                    Build();
                    return;
                }
                Say(on ? "Placing a light now draws its cone"
                       : "Placing a light no longer draws its cone; cones already drawn stay", false);
                Build();
            }
            catch (Exception ex) { Fault.Note("PresentationSettingsWindow — Draw Cones not kept", ex); Say("Not kept — " + ex.Message, true); }
        }

        private void SetShown(string layer, bool shown)
        {
            Action act = () =>
            {
                string skipped;
                // Hides or shows just this one layer; the return value counts the layers changed,
                // and skipped carries any message for what was left out.
                int moved = BeamLayers.SetHidden(new[] { layer }, !shown, out skipped);
                // The reply is posted to the dispatcher because the act may run inside RunAct, off
                // the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Nothing changed gives "already shown/hidden"; a change with no skipped
                        // text gives "shown · one undo"; otherwise the skipped text is shown, and
                        // only that case is amber.
                        Say(moved == 0
                            ? layer + " was already " + (shown ? "shown" : "hidden")
                            : string.IsNullOrEmpty(skipped)
                                ? layer + (shown ? " shown" : " hidden") + " · one undo"
                                : skipped,
                            !string.IsNullOrEmpty(skipped));
                        Build();
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("PresentationSettingsWindow beam layer", ex);
                    }
                }));
            };
            // RunAct is copied once, so the null test and the call use the same delegate.
            Action<string, Action> run = RunAct;
            try
            {
                if (run != null) run("LSPRESLOOK", act);
                else act();
            }
            catch (Exception ex)
            {
                // A synchronous failure is noted and shown; the tick stays as clicked until the
                // next rebuild.
                Fault.Note("PresentationSettingsWindow — " + layer + " not changed", ex);
                Say("Not changed — " + ex.Message, true);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
