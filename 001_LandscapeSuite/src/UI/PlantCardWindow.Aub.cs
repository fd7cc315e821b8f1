/*
 * Compares a plant card's values with the values brought in from AUB, lists where they disagree,
 * and shows that list with AUB's extra fields in a collapsed expander on the card window.
 * Differences builds the list. MoreFromAub builds the panel and wires its buttons to UseAub and
 * Settle, which write on the job item through Db.SetJobItemProps and then call Reload so the panel
 * is rebuilt from what was stored. Writes happen only when the window's tier is Job; every other
 * tier shows the differences read-only. The "aub_settled" list ties these together: Settle adds or
 * removes a key, UseAub removes one, and MoreFromAub reads it to choose each row's buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// One plant's card window. This part compares the card with AUB's data, lets a project settle
    /// the differences, and opens the card's links.
    /// </summary>
    public partial class PlantCardWindow : Window
    {
        /// <summary>
        /// Only Job lets UseAub and Settle write and gives the difference rows their buttons in
        /// MoreFromAub.
        /// </summary>
        public enum Tier { Library, Job, Placed, Card, Unknown }

        /// <summary>
        /// Keys are compared without regard to case.
        /// </summary>
        static readonly Dictionary<string, bool> TileHatch = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // ---- the fact rows (master tier) -----------------------------------------------------
        internal static readonly string[][] FactRows = new[] {
            new[] { "Plant Form", "TypeOfPlants" }, new[] { "Canopy Shape", "PlantShapes" },
            new[] { "Leaf Habit", "LeafPersistance" }, new[] { "Age at Maturity", "TimeToFullGrowth" },
            new[] { "Life Span", "LifeSpan" } };
        internal static readonly string[] DoorKinds = new[] {
            "size:", "range:", "growth_rate", "density", "type:", "pick:",
            "text:", "symbol", "spacing", "tag", "usage", "comments" };

        sealed class StripItem { public string Label; public List<Image> Icons; public UIElement Value; }
        /// <summary>
        /// Key is the field whose entry in "aub_settled" decides whether the row is kept or still
        /// asking. Aub holds every field value that UseAub writes when AUB's answer is taken.
        /// </summary>
        class Diff { public string Label, Text, Key; public Dictionary<string, string> Aub; }

        // Where the card and AUB do not say the same thing.
        List<Diff> Differences()
        {
            var outp = new List<Diff>();
            var fills = A("fills");
            // A case-insensitive substring search over the whole "fills" text, not a lookup in a
            // split list. A field found there is never reported as a difference.
            Func<string, bool> aubFilled = key => fills.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
            // Compares the card's min and max with AUB's range word. A missing end falls back to
            // the other end, then to 0, and a capped range has no upper limit. Example: card 4 and
            // 6, AUB lo 8 and hi 10 gives mx 6 < aMn 8, so a row is added. A card max of 6 alone
            // against AUB 5 to 8 overlaps, so nothing is added.
            Action<string, string, string, string, string> matureRange = (label, minKey, maxKey, textKey, aubField) =>
            {
                // The height or spread is skipped as soon as any one of its three fields came from
                // AUB.
                if (aubFilled(maxKey) || aubFilled(minKey) || aubFilled(textKey)) { return; }
                var cardMin = PlantFields.NumText(P(minKey));
                var cardMax = PlantFields.NumText(P(maxKey));
                if (cardMin.Length == 0 && cardMax.Length == 0) { return; }
                string lo, hi; bool capped;
                var aubWord = A(aubField);
                // An AUB word that AubImport.Range cannot read gives no row rather than a false
                // difference.
                if (!AubImport.Range(aubWord, out lo, out hi, out capped)) { return; }
                var mn = PlantFields.NumOr(cardMin, PlantFields.NumOr(cardMax, 0));
                var mx = PlantFields.NumOr(cardMax, PlantFields.NumOr(cardMin, 0));
                var aMn = PlantFields.NumOr(lo, PlantFields.NumOr(hi, 0));
                var aMx = capped ? double.MaxValue : PlantFields.NumOr(hi, PlantFields.NumOr(lo, 0));
                if (mx >= aMn - 1e-9 && mn <= aMx + 1e-9) { return; } // they overlap — a range differing only in how it is said is not a disagreement
                // The card side shows "min – max" only when both are present and differ; otherwise
                // it shows whichever one is present. When AUB's range is capped, its max field is
                // written empty and the whole AUB word goes into the text field instead.
                outp.Add(new Diff { Label = label, Key = maxKey, Text = "card " + ((cardMin.Length > 0 && cardMax.Length > 0 && cardMin != cardMax ? cardMin + " – " + cardMax : cardMax.Length > 0 ? cardMax : cardMin)) + " m  ·  AUB " + aubWord,
                    Aub = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { minKey, lo ?? "" }, { maxKey, capped ? "" : hi ?? "" }, { textKey, capped ? aubWord : "" } } });
            };
            matureRange("Mature height", "mature_height_min_m", "mature_height_m", "height_text", "PlantHeightRanges");
            matureRange("Mature spread", "mature_spread_min_m", "mature_spread_m", "spread_text", "PlantSpreadRanges");
            // The other AUB fills compare word against word, by glyph where a group names one.
            Action<string, string, string, string> factFill = (label, key, aubField, group) =>
            {
                if (aubFilled(key)) { return; }
                var card = P(key);
                // Sun's answer is first read down to its light word.
                var aubFact = group == "sun" ? AubImport.Light(A(aubField)) : A(aubField);
                if (card.Length == 0 || aubFact.Length == 0) { return; }
                var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var theirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var v in PlantFields.Split(card)) { var g = group == null ? v.ToLowerInvariant() : PlantIcons.NameFor(group, v); if (g != null) { ours.Add(g); } }
                foreach (var v in PlantFields.Split(aubFact)) { var g = group == null ? v.ToLowerInvariant() : PlantIcons.NameFor(group, v); if (g != null) { theirs.Add(g); } }
                // If either side maps to no names at all, there is nothing to compare, so no row
                // is added.
                if (ours.Count == 0 || theirs.Count == 0) { return; }
                // The value offered for writing is AUB's text as read. For sun, that is the text
                // after AubImport.Light.
                if (!ours.Overlaps(theirs)) { outp.Add(new Diff { Label = label, Key = key, Text = "card " + card + "  ·  AUB " + aubFact, Aub = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { key, aubFact } } }); }
            };
            factFill("Growth rate", "growth_rate", "GrowthRate", null);
            factFill("Water", "water_category", "RequiredWater", "water");
            factFill("Sun", "sun", "RequiredLight", "sun");
            factFill("Salinity", "salinity", "SaltTolerance", "salt");
            // Drought is a tolerance word at the card and a Yes/No at AUB.
            if (!aubFilled("drought"))
            {
                var d = P("drought").ToLowerInvariant();
                var aubDrought = A("DroughtTolerant");
                bool tolerant = d == "tolerant" || d == "h. tolerance", intolerant = d == "intolerant" || d == "l. tolerance";
                if ((tolerant && aubDrought == "No") || (intolerant && aubDrought == "Yes"))
                { outp.Add(new Diff { Label = "Drought", Key = "drought", Text = "card " + P("drought") + "  ·  AUB drought tolerant: " + aubDrought, Aub = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "drought", aubDrought == "Yes" ? "Tolerant" : "Intolerant" } } }); }
            }
            return outp;
        }

        // Take AUB's word for one field on this project's copy; the library keeps its own.
        void UseAub(Diff d)
        {
            // Writes only on a project's copy. A row without AUB values does nothing.
            if (_tier != Tier.Job || d == null || d.Aub == null) { return; }
            try
            {
                var upd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Null values are written as empty text.
                foreach (var kv in d.Aub) { upd[kv.Key] = kv.Value ?? ""; }
                // AUB's answer is taken now, so the field is no longer settled for the card.
                var kept = PlantFields.Split(P("aub_settled"));
                kept.RemoveAll(k => string.Equals(k, d.Key, StringComparison.OrdinalIgnoreCase));
                upd["aub_settled"] = PlantFields.Join(kept);
                // One call writes both the field values and the new settled list.
                Db.SetJobItemProps(_def.Id, upd);
                // A failure in the Saved handler is only noted, because the write itself has
                // already succeeded.
                if (Saved != null) { try { Saved(_def); } catch (Exception e) { Fault.Note("PlantCardWindow — after using AUB's", e); } }
            }
            catch (Exception e) { Fault.Note("PlantCardWindow — AUB's answer was not written", e); Reload(); NotWritten("Could not use AUB's answer — " + e.Message); return; }
            // Rebuilds the window from storage, so the row disappears or changes to match what was
            // written.
            Reload();
        }
        // Says in the footer that a change was not written.
        void NotWritten(string line) { FootLine.Text = line; StateDot.Fill = B("HnAmber"); }

        // Settles a difference for this project (the card's value is kept) or puts the question back.
        void Settle(string key, bool settle)
        {
            // Settling is per project, so it is refused outside Job or without a key.
            if (_tier != Tier.Job || string.IsNullOrEmpty(key)) { return; }
            try
            {
                var upd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var kept = PlantFields.Split(P("aub_settled"));
                // The key is removed before it is added again, so repeating a settle never
                // duplicates it. Example: the list "water, sun" with Settle("Sun", true) becomes
                // water then Sun.
                kept.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (settle) { kept.Add(key); }
                upd["aub_settled"] = PlantFields.Join(kept);
                Db.SetJobItemProps(_def.Id, upd);
            }
            catch (Exception e) { Fault.Note("PlantCardWindow — the settle was not written", e); Reload(); NotWritten((settle ? "Could not keep the card's answer — " : "Could not put the question back — ") + e.Message); return; }
            Reload();
        }
        void MoreFromAub()
        {
            // Without an AUB id, no expander is added at all.
            if (A("id").Length == 0) { return; } // not brought in from AUB
            // What AUB carries that the card has no box for.
            var rows = new List<string[]>();
            // Blank values are skipped, so rows.Count in the header counts only the rows actually
            // shown.
            Action<string, string> R2 = (k, v) => { if (!string.IsNullOrWhiteSpace(v)) { rows.Add(new[] { k, v }); } };
            R2("Hardiness zones", A("ValidHardinessZones"));
            R2("Heat zones", A("ValidHeatZones"));
            R2("Pronunciation", A("Pronounciation"));
            R2("French name", A("CommonFrenchName"));
            R2("Canopy", PlantFields.Join(new[] { A("CanopySymmetry"), A("CanopyDensity"), A("CanopyTexture") }));
            R2("Flower sexuality", A("FlowerSexuality"));
            R2("Mowing", PlantFields.Join(new[] { A("MowingHeight"), A("MowingRequirements") }));
            R2("Grass type", A("GrassType"));
            R2("Companion plants", A("CompanionPlants"));
            R2("AUB notes", A("Notes"));
            // The image credit may be HTML; it is shown as plain text.
            R2("Photo credits", AubImport.IsHtml(A("Images")) ? AubImport.HtmlText(A("Images")) : A("Images"));
            R2("Filled from AUB", A("fills"));
            // Computed fresh on every build, so after UseAub or Settle reloads, the list matches
            // what was stored.
            var diffs = Differences();
            var box = new StackPanel() { Margin = new Thickness(18, 0, 8, 8) };
            var t = Hn.Table(this, 150);
            foreach (var row in rows) { Hn.Row(this, t, row[0], row[1]); }
            box.Children.Add(t);
            if (diffs.Count > 0)
            {
                bool live = _tier == Tier.Job;
                box.Children.Add(new TextBlock { Text = live ? "WHERE AUB DIFFERS — the card's value stands; decide for this project" : "WHERE AUB DIFFERS — the card's value stands, AUB's word is kept here", FontSize = 10, Foreground = B("HnAmber"), Margin = new Thickness(0, 8, 0, 3) });
                var settled = new HashSet<string>(PlantFields.Split(P("aub_settled")), StringComparer.OrdinalIgnoreCase);
                var t2 = Hn.Table(this, 150);
                foreach (var dd in diffs)
                {
                    var d = dd; // the closure needs its own copy, not the shared loop variable
                    // Outside Job, rows are shown in amber with no buttons.
                    if (!live) { Hn.Row(this, t2, d.Label, d.Text, false, "amber"); continue; }
                    bool kept = settled.Contains(d.Key);
                    var cell = new DockPanel { LastChildFill = true };
                    var acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
                    // The buttons are added first and docked right, so the text added last fills
                    // the remaining width.
                    DockPanel.SetDock(acts, Dock.Right);
                    // A kept row offers only ↺, which calls Settle with false. An open row offers
                    // both writing AUB's answer and keeping the card's.
                    if (kept)
                    {
                        var back = Hn.BtnSmall(this, "↺", () => Settle(d.Key, false));
                        back.ToolTip = "Ask again — the row comes back as a difference";
                        acts.Children.Add(back);
                    }
                    else
                    {
                        var use = Hn.BtnSmall(this, "Use AUB's", () => UseAub(d));
                        use.ToolTip = "Write AUB's answer on this project's copy. The library keeps its own.";
                        use.Margin = new Thickness(0, 0, 4, 0);
                        var keep = Hn.BtnSmall(this, "Keep the Card's", () => Settle(d.Key, true));
                        keep.ToolTip = "Settled for this project — the row stops asking. ↺ brings it back.";
                        acts.Children.Add(use); acts.Children.Add(keep);
                    }
                    cell.Children.Add(acts);
                    cell.Children.Add(new TextBlock { Text = kept ? d.Text + "   — the card's, kept for this project" : d.Text, FontSize = 11.5, Foreground = kept ? B("HnInk3") : B("HnAmber"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
                    Hn.RowCell(this, t2, d.Label, cell);
                }
                box.Children.Add(t2);
            }
            var links = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // The address is read once into pu, and the click opens that value.
            if (A("pdf").Length > 0) { var pb = new Button { Content = "Datasheet PDF ▸", Style = (Style)FindResource("HnBtnSmall") }; var pu = A("pdf"); pb.Click += (s2, e2) => Open(pu); links.Children.Add(pb); }
            // The comparison is ordinal, so names that differ only in case still produce the note.
            if (A("name").Length > 0 && !string.Equals(A("name"), P("botanical_name"), StringComparison.Ordinal)) { links.Children.Add(new TextBlock { Text = "AUB names it " + A("name"), FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }); }
            if (links.Children.Count > 0) { box.Children.Add(links); }
            var exp = new Expander { Header = new TextBlock { Text = "More from AUB — " + rows.Count + (rows.Count == 1 ? " thing" : " things") + " without a box of their own" + (diffs.Count > 0 ? " · " + diffs.Count + " where AUB differs" : ""), FontSize = 11, Foreground = B("HnInk3") }, Content = box, IsExpanded = false, Margin = new Thickness(0, 8, 0, 0), Foreground = B("HnInk3") };
            AddRight(new Border { BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1), Background = B("HnStrip"), Padding = new Thickness(4, 2, 4, 2), Child = exp });
        }
        void Aub_Click(object sender, RoutedEventArgs e) { var url = A("url"); if (url.Length > 0) { Open(url); } }
        /// <summary>
        /// Only absolute http or https addresses are opened, and the normalised AbsoluteUri is
        /// passed to the shell. Anything else is reported in the footer.
        /// </summary>
        void Open(string what)
        {
            Uri web;
            if (!Uri.TryCreate((what ?? "").Trim(), UriKind.Absolute, out web) || (web.Scheme != Uri.UriSchemeHttp && web.Scheme != Uri.UriSchemeHttps))
            { FootLine.Text = "It did not open — not a web address: " + what; StateDot.Fill = B("HnAmber"); return; }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(web.AbsoluteUri) { UseShellExecute = true }); } catch (Exception e) { Fault.Note("PlantCardWindow — open " + what, e); FootLine.Text = "It did not open — " + e.Message; StateDot.Fill = B("HnAmber"); }
        }
        void Search_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to the definition's name when the botanical name is empty, and does
            // nothing when both are empty. The name is escaped before being placed in the query.
            try { var name = P("botanical_name"); if (name.Length == 0) { name = _def.Name ?? ""; } if (name.Length == 0) { return; } System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.google.com/search?q=" + Uri.EscapeDataString(name)) { UseShellExecute = true }); }
            catch (Exception ex) { Fault.Note("PlantCardWindow — search", ex); FootLine.Text = "The browser did not open — " + ex.Message; StateDot.Fill = B("HnAmber"); }
        }
        /// <summary>
        /// An exception from the subscriber is only noted; the window shows nothing.
        /// </summary>
        void Add_Click(object sender, RoutedEventArgs e)
        { try { if (AddToProjectRequested != null) { AddToProjectRequested(_def); } } catch (Exception ex) { Fault.Note("PlantCardWindow — add to the project", ex); } }
    }
}
