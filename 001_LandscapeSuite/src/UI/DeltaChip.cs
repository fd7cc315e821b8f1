using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>The reusable Project Health chip — the mark an item carries when something about it went wrong.
    /// One mark repeated in a colour per problem family: dark glyph on that family's solid chip, except GAP and
    /// UNTAGGED, which use a dark ground with a family-colour ring and letters. Colours come from
    /// HealthPlan.Hue.</summary>
    internal static class DeltaChip
    {
        /// <summary>The chip ground for GAP and UNTAGGED.</summary>
        private static readonly Color Ground = Color.FromRgb(0x2F, 0x2F, 0x2F);
        private static readonly Color DarkInk = Color.FromRgb(0x2B, 0x2B, 0x2B);
        /// <summary>A family's colour as a WPF Color; #8B939C when the kit gave nothing.</summary>
        internal static Color Ink(string fam)
        {
            // Any bad or missing hue string falls back to the neutral grey instead of throwing
            // into the UI.
            try { return (Color)ColorConverter.ConvertFromString(HealthPlan.Hue(fam)); }
            catch { return Color.FromRgb(0x8B, 0x93, 0x9C); }
        }

        /// <summary>The chip's solid fill brush.</summary>
        internal static Brush Brush(string fam) => new SolidColorBrush(Ink(fam));

        /// <summary>The chip's tooltip: the problem's own sentence, then a line saying where a click leads.</summary>
        internal static string Tip(Problem p)
        {
            string t = p?.Text ?? "";
            // An empty problem text leaves just the click line, with no leading blank line.
            return t + (t.Length > 0 ? "\n" : "") + "— click: Project Health shows it";
        }

        /// <summary>The problem a mark opens: the most urgent family rank among the findings, then the list's own
        /// order when ranks are equal.</summary>
        internal static Problem Worst(System.Collections.Generic.IEnumerable<Problem> findings)
        {
            // Entries without a family are skipped rather than ranked.
            Problem worst = null;
            if (findings == null) return null;
            foreach (var p in findings)
                if (p != null && p.Family != null && (worst == null || DeltaFamily.Rank(p.Family) < DeltaFamily.Rank(worst.Family))) worst = p;
            return worst;
        }

        /// <summary>One problem as ONE chip. A click hands the problem's key to <paramref name="open"/>.</summary>
        internal static FrameworkElement Make(Problem p, Action<string> open)
        {
            // No family means no glyph or colour, so no chip; callers must accept null.
            if (p == null || string.IsNullOrEmpty(p.Family)) return null;
            // "lightGround" marks the dark-ground ring style used by gap and untagged.
            bool lightGround = p.Family == "gap" || p.Family == "untagged";
            Color ink = Ink(p.Family);
            // The chip: a 15px circle.
            var el = new Border
            {
                Width = 15, Height = 15,
                CornerRadius = new CornerRadius(7.5),
                Background = new SolidColorBrush(lightGround ? Ground : ink),
                BorderBrush = new SolidColorBrush(lightGround ? ink : Color.FromRgb(0x11, 0x11, 0x11)),
                BorderThickness = new Thickness(lightGround ? 1.5 : 1),
                Cursor = Cursors.Hand,
                ToolTip = Tip(p)
            };
            el.Child = new TextBlock
            {
                // The family's glyph: dark ink on the family colour, or family-colour ink on the dark ground.
                Text = DeltaFamily.Glyph(p.Family),
                FontSize = lightGround ? 8 : 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(lightGround ? ink : DarkInk),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, lightGround ? 0 : -1, 0, 0)
            };
            // Handled on the chip itself so the surrounding element's own click handling does not also fire.
            string key = p.Key;
            // Preview runs tunnelling, before the parent's own handlers, and Handled stops the
            // bubbling click.
            el.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; open?.Invoke(key); };
            return el;
        }
    }
}
