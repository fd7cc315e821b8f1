using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The card's reference body put together, and its small word and picture helpers.
    public partial class CardSheetWindow
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A variant is being made or changed on the card.</summary>
        private bool Making { get { return _draft != null; } }

        /// <summary>Build the card's body afresh: the making form while a variant is being made,
        /// the card's own body on a card, the variant's ledger on a hardscape variant, else the
        /// preview with the variant (or the card's properties) and where it is drawn.</summary>
        internal void BuildRefBody()
        {
            RefBody.Children.Clear();
            LeftHost.Children.Clear();
            try
            {
                if (Making) { MakingBody(); return; }
                if (IsCardMode) { BuildCardBody(); return; }
                if (HardVariantFrame) { HardVariantBody(); return; }
                RefPreview();
                if (IsRaw) RefProperties(); else RefTheVariant();
                RefInThisDrawing();
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow.BuildRefBody", ex);
                RefBody.Children.Add(Hn.Hint(this, "The card could not be built: " + ex.Message));
            }
        }

        // The making form: what it is, its code, the rules that stand and the foot that says them.
        private void MakingBody()
        {
            RefPreview();
            var host = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            MkAppPick(host);
            host.Children.Add(MkCodeLine());
            var rules = MkRules();
            host.Children.Add(MkRulesBox(rules));
            RefBody.Children.Add(Hn.Group(this, _draft.IsNew ? "A New Variant" : "Change This Variant", null, null, host));
            MkFoot(rules);
        }

        /// <summary>The rules the draft stands under, against the catalogue as last read.</summary>
        private List<VariantRule> MkRules()
        {
            return _draft == null ? new List<VariantRule>()
                : _draft.Rules(_choices, _declared, k => CodeOfVariant(k), MkCode());
        }

        /// <summary>The code the draft would print.</summary>
        private string MkCode()
        {
            if (_draft == null || _def == null) return "";
            try { return VariantCode.Of(_def, _draft.Key()) ?? ""; }
            catch { return ""; }
        }

        /// <summary>A variant's code as the schedules print it; the key itself when it has none.</summary>
        private string CodeOfVariant(string key)
        {
            string code = null;
            try { code = _def == null ? null : VariantCode.Of(_def, key); } catch { code = null; }
            return string.IsNullOrEmpty(code) ? (key ?? "") : code;
        }

        private void Say(string line) { CardSay(line, false); }

        /// <summary>The form's question line.</summary>
        private TextBlock Q(string text)
        {
            return new TextBlock { Text = text ?? "", FontSize = 12, Foreground = B("HnInk"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        }

        /// <summary>A quiet note under a choice.</summary>
        private TextBlock Note(string text)
        {
            return new TextBlock { Text = text ?? "", FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
        }

        /// <summary>Two words the same, ignoring case and the spaces round them.</summary>
        private static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Two sizes the same: "600 x 300" is "600×300".</summary>
        private static bool SameSize(string a, string b)
        {
            Func<string, string> n = s => new string((s ?? "").ToLowerInvariant().Replace('×', 'x').Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return n(a) == n(b);
        }

        private static Brush Hex(string hex)
        {
            try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
            catch { return Brushes.Gray; }
        }

        private static string Num(double v) { return v.ToString("0.###", Inv); }

        /// <summary>A hatch slot in the words the card uses for it.</summary>
        private static string SlotWord(int slot)
        {
            if (slot == 0) return "Background Hatch";
            if (slot == 1) return "Overlay Hatch";
            if (slot == 2) return "section fill";
            return "hatch slot " + (slot + 1).ToString(Inv);
        }

        /// <summary>An empty picture cell in the brush given.</summary>
        private static UIElement BlankPic(Brush b)
        {
            return new Border { Background = b, MinWidth = 40, MinHeight = 28 };
        }
    }
}
