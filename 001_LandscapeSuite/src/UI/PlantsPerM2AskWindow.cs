/*
 * Asks for a planting density when a plant's card has no usable per-m² value, and returns an
 * Answer only when the user confirms. The constructor reads spacing_mode and spacing_per_m2 from
 * the card, works out the crown reading once, and disables the Touching segment when that reading
 * is unknown. Paint switches between the typed-number and Touching views and ends by calling Read.
 * Read updates the check line and the Go button, and returns the reading that Go_Click packs into
 * Result. Ask shows the window modally through the host and returns Result only on a true dialog
 * result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    // Asked when a plant is placed but its card gives no usable Plants per m². Two ways to give
    // it: type the number per m² (or as centres), or, where the card has an installation or
    // mature spread, take the count from crowns that just touch.
    public partial class PlantsPerM2AskWindow : Window
    {
        /// <summary>
        /// Touching copies _touching at the moment Go is clicked, so it is true only when the crown
        /// reading is known; Keep is the Keep box's state.
        /// </summary>
        public class Answer
        {
            public PlantDensity.Reading Reading;   // the count
            public bool Touching;                     // the count came from the crown
            public bool Keep;                           // write it back onto the card
        }

        public Answer Result { get; private set; }

        private readonly PlantDensity.Reading _crown;         // what the crown says, looked up once
        private readonly IDictionary<string, string> _props;
        private readonly bool _wasTouching;                    // the card is already "Touching"
        /// <summary>
        /// Set only by Paint, and only ever true when _crown.Known.
        /// </summary>
        private bool _touching;

        public PlantsPerM2AskWindow(string plant, IDictionary<string, string> props, string act)
        {
            InitializeComponent();
            plant = string.IsNullOrEmpty(plant) ? "This plant" : plant;
            // A null card becomes an empty dictionary, so the lookups below and FromCrown are
            // never handed null from here.
            _props = props ?? new Dictionary<string, string>();

            string mode = null, raw = null;
            _props.TryGetValue("spacing_mode", out mode);
            _props.TryGetValue("spacing_per_m2", out raw);
            _wasTouching = PlantDensity.IsTouching(mode);
            _crown = PlantDensity.FromCrown(_props);

            Line.Text = _wasTouching
                ? plant + " is planted Touching, but its card has no installation or mature spread to work the count out from."
                : plant + " has no Plants per m² on its card, so its plants can't be counted.";
            // The note is skipped for a card already set to Touching, where the missing piece is
            // the spread, not the number, and for a value that is only spaces.
            if (!_wasTouching && !string.IsNullOrEmpty(raw) && raw.Trim().Length > 0)
            {
                CardSays.Text = "The card says \"" + raw.Trim() + "\", which is not a number per m².";
                CardSays.Visibility = Visibility.Visible;
            }

            // With no crown there is nothing for Touching to read.
            if (!_crown.Known)
            {
                SegTouching.IsEnabled = false;
                SegTouching.ToolTip = "No installation or mature spread on its card to work it out from.";
                ToolTipService.SetShowOnDisabled(SegTouching, true);
            }

            Go.Content = string.IsNullOrEmpty(act) ? "Place" : act;
            Foot.Text = "Esc: Cancel";

            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Application.MainWindow.Handle; }
            catch { }

            // Paint runs Read directly, which matters because Box_TextChanged ignores changes
            // before load; with an empty box this leaves Go disabled.
            Paint(false);
            Loaded += (s, e) => { try { Box.Focus(); } catch { } };
            NeverGrow.Hold(this, null);
        }

        private Brush B(string key) { return (Brush)FindResource(key); }

        private void Paint(bool touching)
        {
            // A Touching request with no known crown falls back to the number view, so the
            // disabled segment can never show as selected.
            _touching = touching && _crown.Known;
            foreach (var part in new[] { new { b = SegNumber, on = !_touching }, new { b = SegTouching, on = _touching } })
            {
                part.b.Background  = part.on ? B("HnSel")     : B("HnSunken");
                part.b.BorderBrush = part.on ? B("HnSelEdge") : B("HnEdge2");
                // Only enabled segments get their ink changed, so a disabled Touching segment
                // keeps its disabled look.
                if (part.b.IsEnabled) part.b.Foreground = part.on ? B("HnSelInk") : B("HnInk2");
                Panel.SetZIndex(part.b, part.on ? 1 : 0);
            }

            Box.Visibility   = Unit.Visibility     = _touching ? Visibility.Collapsed : Visibility.Visible;
            TouchFig.Visibility = _touching ? Visibility.Visible : Visibility.Collapsed;
            TouchFig.Text = _crown.Known ? PlantDensity.Approx(_crown.PerM2) + " /m² from its crown" : "";
            KeepNote.Text = _touching
                ? "The card is set to Touching; the count comes from its crown."
                : (_wasTouching ? "The card goes back to By Number: the count is yours, not the crown's." : "");
            // Hidden, not Collapsed, keeps the note's space in the layout, so switching views does
            // not shift the window's contents.
            KeepNote.Visibility = KeepNote.Text.Length == 0 ? Visibility.Hidden : Visibility.Visible;
            Read();
        }

        // The spread the touching count is worked out from, as read off the card.
        private string TouchLine()
        {
            string unit;
            double r = PlantDensity.CrownSpread(_props, out unit);
            return "The crowns just meet at its " + unit + " spread, " + PlantDensity.Fmt(r) + " m.";
        }

        /// <summary>
        /// Returns the reading Go would use, or null when there is none, and sets Check and
        /// Go.IsEnabled as it goes. In the Touching view it returns _crown, which the clamp in
        /// Paint guarantees is known.
        /// </summary>
        private PlantDensity.Reading Read()
        {
            if (_touching)
            {
                Check.Text = TouchLine();
                Go.IsEnabled = true;
                return _crown;
            }

            string raw = Box.Text ?? "";
            if (raw.Trim().Length == 0)
            {
                Check.Text = "Or type centres, e.g. 250 mm c/c";
                Go.IsEnabled = false;
                return null;
            }
            PlantDensity.Reading r = PlantDensity.ParseTyped(raw);
            // An unreadable entry shows the parser's own reason, or a general line when the parser
            // gives none.
            Check.Text = r.Known ? "Reads as " + PlantDensity.Fmt(r.PerM2) + " /m²." : (r.Why ?? "Not a number per m².");
            Go.IsEnabled = r.Known;
            return r.Known ? r : null;
        }

        private void SegNumber_Click(object sender, RoutedEventArgs e)
        {
            Paint(false);
            try { Box.Focus(); } catch { }
        }

        private void SegTouching_Click(object sender, RoutedEventArgs e) { Paint(true); }
        /// <summary>
        /// Text set before the window has loaded is ignored here; the Read at the end of Paint
        /// covers the starting state.
        /// </summary>
        private void Box_TextChanged(object sender, TextChangedEventArgs e) { if (IsLoaded) Read(); }

        private void Go_Click(object sender, RoutedEventArgs e)
        {
            // Reads again rather than trusting Go.IsEnabled, so a null reading never closes the
            // window with a Result.
            PlantDensity.Reading r = Read();
            if (r == null) return;
            Result = new Answer { Reading = r, Touching = _touching, Keep = Keep.IsChecked == true };
            Hn.EndDialog(this, true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { Hn.EndDialog(this, false); }

        public static Answer Ask(string plant, IDictionary<string, string> props, string act)
        {
            var w = new PlantsPerM2AskWindow(plant, props, act);
            // Any dialog result other than true, from Cancel, Esc or closing the window, yields
            // null, and the caller treats that as no answer.
            return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(w) == true ? w.Result : null;
        }
    }
}
