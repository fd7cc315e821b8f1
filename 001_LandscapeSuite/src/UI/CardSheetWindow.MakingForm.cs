/*
 * Builds the parts of the variant-making form and saves it. The parts are the application picker,
 * the code line, the rules box and the foot, plus the project's own-column group. CommitMaking
 * checks the draft's rules, then either declares a new variant through AddMade or, when the key
 * changed, hands the work to RenameMade. RenameMade runs the LSVARSAVE command, and its callback
 * passes the outcome to AfterRename on the dispatcher. FollowUndo then keeps the card's key in
 * step with the drawing's undo and redo. The fields _draft, _mkPending, _mkSaid and _mkSaidBad
 * feed MkFoot, while _variantKey and _loadedVariantKey change only after a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        /// <summary>
        /// The application picker of the making form: one row per group, with the group's
        /// picture, its title and a button per application it offers. The picked application's
        /// wording is noted beneath; an old word that is none of them is named as such.
        /// </summary>
        void MkAppPick(StackPanel host)
        {
            host.Children.Add(Q("Its application decides how it is drawn, what it is counted in and its code."));
            // Clears the cached rule set so that the WiPrefix calls for this build's tooltips and
            // note read CodeRuleSet.Current() once, fresh, and then share it.
            _wiRules = null;
            foreach (var g in WhatIsIt.Groups)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2), LastChildFill = true };
                var key = new StackPanel { Orientation = Orientation.Horizontal, Width = 180, VerticalAlignment = VerticalAlignment.Top,
                                           Margin = new Thickness(0, 4, 0, 0) };
                // The group's picture is drawn lit when the draft's canonical application passes
                // the Same test against any application the group offers.
                key.Children.Add(GroupPic(g.Id,
                    WhatIsIt.OfferedIn(g).Any(w => Same(WhatIsIt.Canon(_draft.App), w))));
                var nm = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
                nm.Children.Add(new TextBlock { Text = g.Title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2") });
                if (g.ForNow)
                    nm.Children.Add(new TextBlock { Text = "m² only for now", FontSize = 9.5, Foreground = B("HnInk3") });
                key.Children.Add(nm);
                DockPanel.SetDock(key, Dock.Left);
                row.Children.Add(key);

                var picks = new WrapPanel();
                foreach (var v in WhatIsIt.OfferedIn(g))
                {
                    // The click handler captures v0, the value of this pass, so each button picks
                    // its own application.
                    var v0 = v;
                    // The button is built as selected when the draft's canonical application
                    // passes Same against this one.
                    var p = MkWord(v, null, Same(WhatIsIt.Canon(_draft.App), v), () => Pick("app", v0));
                    p.Width = 84;
                    p.ToolTip = WhatIsIt.Said(v, WiPrefix(v));
                    picks.Children.Add(p);
                }
                row.Children.Add(picks);
                host.Children.Add(row);
            }

            // A non-empty canonical word gets its wording noted. An empty canonical word with
            // non-blank stored text means the stored word maps to no offered application, so the
            // trimmed old word is named instead.
            var app = WhatIsIt.Canon(_draft.App);
            if (app.Length > 0) host.Children.Add(Note(WhatIsIt.Said(app, WiPrefix(app))));
            else if (!string.IsNullOrWhiteSpace(_draft.App))
                host.Children.Add(Note("\"" + _draft.App.Trim() + "\" is an old word, not one of these: pick what it is, and it is drawn, counted and coded by it."));
        }

        /// <summary>
        /// The code prefix an application would give this item, for the picker's tooltip and
        /// note. The rule set is read once and cached for the form; a failure names no prefix.
        /// </summary>
        string WiPrefix(string word)
        {
            try
            {
                // With no item definition there is no shelf or item to ask, so no prefix is given.
                if (_def == null) return "";
                var shelf = HardKind.Shelf(_def.CategoryId);
                // The item's own prefix comes from its hard kind, its shelf and the word.
                var own = HardKind.OwnPrefix(HardKind.OfItem(_def.Id), shelf, word);
                // The rule set is read lazily and kept in _wiRules until MkAppPick clears it.
                var rule = _wiRules ?? (_wiRules = CodeRuleSet.Current());
                // When the item has its own prefix, the rule set's prefix for the canonical word
                // wins if it is non-empty; otherwise the own prefix stands.
                if (own.Length > 0)
                {
                    var own2 = rule.AppPrefix(WhatIsIt.Canon(word));
                    return string.IsNullOrEmpty(own2) ? own : own2;
                }
                // For Runs and Flights kinds, the shelf's category prefix from the rule set is
                // used, falling back to the kind prefix when that is empty.
                var kind = WhatIsIt.KindOf(word);
                if (kind == "Runs" || kind == "Flights")
                {
                    var cat = rule.CatPrefix(shelf);
                    return string.IsNullOrEmpty(cat) ? HardKind.KindPrefix(kind, word) : cat;
                }
                // Only in the "appnum" mode for hard items does the rule set's application prefix
                // apply; a null prefix becomes "". Every other path ends in "".
                if (rule.Mode("hard") == "appnum") return rule.AppPrefix(word) ?? "";
            }
            catch (Exception ex)
            {
                // Any exception is logged and the caller gets "", so the tooltip and note simply
                // name no prefix.
                Fault.Note("CardSheetWindow — the Application's code prefix was not read; the line names none", ex);
            }
            return "";
        }

        /// <summary>
        /// A group's small picture, drawn with polygons and lines on a small canvas in the
        /// theme's colours; the selection colours when one of its applications is picked. An
        /// unknown group draws an empty canvas.
        /// </summary>
        System.Windows.UIElement GroupPic(string id, bool on = false)
        {
            // A 64×40 canvas clipped to its bounds, so strokes that reach past the edge are cut
            // off.
            var c = new Canvas { Width = 64, Height = 40, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top };
            // Each brush swaps to its selection colour when on, so the whole picture reads as
            // selected.
            var line = on ? B("HnLit") : B("HnInk2");
            var ghost = on ? B("HnSelEdge") : B("HnInk3");
            var mid = on ? B("HnSel") : B("HnEdge2");
            var top = on ? B("HnSel") : B("HnPanel");
            // The flat array is read as x,y pairs. For example, {4,24,32,10,…} gives the points
            // (4,24) and (32,10). The i + 1 < Length test drops a trailing odd value.
            Action<Brush, double[]> poly = (fill, xy) =>
            {
                var p = new Polygon { Fill = fill, Stroke = line, StrokeThickness = 0.9,
                    StrokeLineJoin = PenLineJoin.Round };
                for (var i = 0; i + 1 < xy.Length; i += 2) p.Points.Add(new Point(xy[i], xy[i + 1]));
                c.Children.Add(p);
            };
            // Each line takes start, end and stroke width, and is always stroked in the outline
            // brush.
            Action<double, double, double, double, double> seg = (x1, y1, x2, y2, w) =>
                c.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = line, StrokeThickness = w });
            // An id matching no case adds nothing, so the empty canvas is returned.
            switch (id)
            {
                case "ground":
                    // A flat diamond crossed by two sets of three parallel lines.
                    poly(ghost, new double[] { 4, 24, 32, 10, 60, 24, 32, 38 });
                    seg(11, 20.5, 39, 34.5, .7);
                    seg(18, 17, 46, 31, .7);
                    seg(25, 13.5, 53, 27.5, .7);
                    seg(11, 27.5, 39, 13.5, .7);
                    seg(18, 31, 46, 17, .7);
                    seg(25, 34.5, 53, 20.5, .7);
                    break;
                case "wall":
                    // Two faces of a wall, with brick courses and staggered joints drawn as short
                    // segments.
                    poly(mid, new double[] { 14, 34, 14, 10, 40, 4, 40, 28 });
                    poly(top, new double[] { 40, 28, 40, 4, 50, 9, 50, 33 });
                    seg(14, 16, 40, 10, .6);
                    seg(14, 22, 40, 16, .6); seg(14, 28, 40, 22, .6);
                    seg(27, 7, 27, 13, .6);
                    seg(21, 14.5, 21, 20.5, .6); seg(33, 11.5, 33, 17.5, .6);
                    seg(27, 19, 27, 25, .6);
                    break;
                case "line":
                    poly(ghost, new double[] { 4, 28, 46, 8, 54, 12, 12, 32 });
                    poly(mid, new double[] { 12, 32, 54, 12, 54, 16, 12, 36 });
                    poly(top, new double[] { 4, 28, 12, 32, 12, 36, 4, 32 });
                    seg(18.5, 21, 26.5, 25, .6);
                    seg(33, 14, 41, 18, .6);
                    break;
                case "flight":
                    poly(ghost, new double[] {
                        6, 32, 6, 28, 13, 28, 13, 24, 20, 24, 20, 20, 27, 20, 27, 16, 34, 16, 34, 32 });
                    poly(mid, new double[] { 34, 16, 34, 32, 60, 32 });
                    seg(2, 32, 62, 32, .8);
                    // The stepped line uses the ink brush, or the selection ink when on, rather
                    // than the outline brush, so it stands out from the steps.
                    var tr = new Polyline { Stroke = on ? B("HnSelInk") : B("HnInk"), StrokeThickness = 0.9 };
                    foreach (var p in new[] { new Point(6, 20), new Point(13, 16), new Point(20, 12),
                        new Point(27, 8), new Point(34, 8) })
                        tr.Points.Add(p);
                    c.Children.Add(tr);
                    break;
                case "loose":
                    // Path markup: move to (8,32), draw a quadratic curve through the control
                    // point (32,6) to (56,32), then close, giving a mound.
                    var roll = new Path { Fill = mid, Stroke = line, StrokeThickness = 0.9,
                        Data = Geometry.Parse("M8,32 Q32,6 56,32 Z") };
                    c.Children.Add(roll);
                    foreach (var p in new[] { new Point(24, 24), new Point(31, 18), new Point(38, 23),
                        new Point(29, 28), new Point(44, 28), new Point(19, 29), new Point(35, 29) })
                    {
                        var d = new Ellipse { Width = 2.6, Height = 2.6, Fill = line };
                        // Each 2.6-wide dot is offset by half its size so that it is centred on
                        // its point.
                        Canvas.SetLeft(d, p.X - 1.3); Canvas.SetTop(d, p.Y - 1.3);
                        c.Children.Add(d);
                    }
                    break;
                case "poured":
                    poly(ghost, new double[] { 4, 22, 32, 8, 60, 22, 32, 36 });
                    poly(mid, new double[] { 4, 22, 32, 36, 32, 40, 4, 26 });
                    poly(top, new double[] { 32, 36, 60, 22, 60, 26, 32, 40 });
                    break;
            }
            return c;
        }

        /// <summary>
        /// The <i>Code</i> line: the code the variant will take, set larger, with the code it
        /// had before beside it (struck through) when the two differ.
        /// </summary>
        UIElement MkCodeLine()
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 4) };
            line.Children.Add(new TextBlock { Text = "Code", FontSize = 11, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // The code the variant will take, as MkCode gives it.
            var code = MkCode();
            // the code this variant had when the card took it
            var was = _orig == null ? null : VariantCode.Of(_def, _orig.EditKey);
            // The old code is shown struck through only when it exists and differs from the new
            // one by ordinal comparison, so a change of case alone counts as a change.
            if (!string.IsNullOrEmpty(was) && !string.Equals(was, code, StringComparison.Ordinal))
            {
                line.Children.Add(new TextBlock { Text = was, FontFamily = new FontFamily("Consolas"),
                    FontSize = 12, Foreground = B("HnInk3"), TextDecorations = TextDecorations.Strikethrough,
                    VerticalAlignment = VerticalAlignment.Center });
                line.Children.Add(new TextBlock { Text = "  →  ", FontSize = 11, Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center });
            }
            // An empty code is shown as a dash so the line never looks blank.
            line.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(code) ? "—" : code,
                FontFamily = new FontFamily("Consolas"), FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center });
            return line;
        }

        /// <summary>
        /// The rules-check box: one row per rule, its tone's mark and colour beside its line,
        /// in a box four lines high that scrolls beyond that.
        /// </summary>
        UIElement MkRulesBox(List<VariantRule> rules)
        {
            var stack = new StackPanel();
            foreach (var r in rules)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 1) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var brush = r.Tone == "ok" ? B("HnOk")
                          : r.Tone == "warn" || r.Tone == "todo" ? B("HnAmber")
                          : r.Tone == "bad" ? PBad : B("HnSelEdge");
                // Text colour is amber or PBad for problem tones only; ok and other tones use the
                // ordinary secondary ink.
                var ink = r.Tone == "warn" || r.Tone == "todo" ? B("HnAmber")
                        : r.Tone == "bad" ? PBad : B("HnInk2");
                row.Children.Add(new TextBlock
                {
                    Text = r.Tone == "ok" ? "✓" : r.Tone == "warn" ? "!" : r.Tone == "bad" ? "✕"
                         : r.Tone == "todo" ? "…" : "i",
                    FontWeight = FontWeights.Bold, FontSize = 11, Foreground = brush,
                    TextAlignment = TextAlignment.Center
                });
                // The line wraps within the star column, so a long rule grows its row rather than
                // the box's width.
                TextBlock t = new TextBlock { Text = r.Line, FontSize = 11, Foreground = ink, TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(t, 1);
                row.Children.Add(t);
                stack.Children.Add(row);
            }
            var box = new Border
            {
                Background = B("HnSunken"),
                BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 4, 8),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Focusable = false, Content = stack,
                    Height = Math.Ceiling(NeverGrow.LinesHeight(new TextBlock { FontSize = 11 }, 4) + 4) }
            };
            return box;
        }

        /// <summary>
        /// The foot of the making form: its state in words, the state dot's colour, and the
        /// Fill button's wording — enabled only while no rule blocks and no save is pending.
        /// </summary>
        void MkFoot(List<VariantRule> rules)
        {
            try
            {
                // Whether any rule blocks outright, and whether any is still to do; these two set
                // the dot's colour.
                var bad = rules.Any(r => r.Tone == "bad");
                var todo = rules.Any(r => r.Tone == "todo");
                // A pending save blocks just as a failing rule does, so Fill stays disabled until
                // the rename's callback runs.
                var blocked = _draft.Blocked(rules) || _mkPending;
                if (FootLine != null)
                    FootLine.Text = _mkSaid ?? (!blocked && WiChanged() ? WiFoot() : null) ?? _draft.Foot(rules);
                if (StateDot != null)
                    StateDot.Fill = (_mkSaid != null && _mkSaidBad) || bad ? B("HnDelta")
                        : _mkSaid == null && (todo || _draft.Unchanged()) ? B("HnAmber") : B("HnOk");
                if (FillBtn != null)
                {
                    // The button's wording follows whether the draft is a new variant.
                    FillBtn.Content = _draft.IsNew ? "Add Variant" : "Save Changes";
                    FillBtn.IsEnabled = !blocked;
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged; the foot keeps whatever it showed before.
                Fault.Note("CardSheetWindow — the making state's foot was not set", ex);
            }
        }

        /// <summary>
        /// Save the making form: a new variant is declared in the catalogue; a changed one is
        /// its key, so it is renamed — its pack saved first when the pack changed. A blocked or
        /// failed save keeps the form, so nothing typed is lost.
        /// </summary>
        void CommitMaking()
        {
            if (_draft == null || _mkPending) return;   // one save at a time
            _declared  = ReadDeclared();                 // what the catalogue now holds
            var rules = MkRules();
            // When blocked, any earlier message is dropped and the body is rebuilt so the rules
            // show why; the form and its values stay.
            if (_draft.Blocked(rules)) { _mkSaid = null; BuildRefBody(); return; }

            var key = _draft.Key();
            // No key can be formed, so nothing is saved and no message is shown.
            if (string.IsNullOrEmpty(key)) return;

            // A new variant has no old key to rename from, so it goes straight to being declared.
            if (_draft.IsNew)
            {
                AddMade(key);
                return;
            }

            // a changed pack is saved under the variant's current key, before any rename
            if (_draft.PackChanged() && !SavePack(_variantKey)) return;
            // The key is unchanged, so no rename is needed. Only the pack, if it changed, was
            // saved above, and the card reports the pack's shares by count.
            if (string.Equals(_variantKey, key, StringComparison.Ordinal))
            {
                var packed = "Saved · the pack's shares " + Lay.RandomLength.SharesText(_draft.Pack) + " by count.";
                LeaveMaking();
                CardSay(packed);
            }
            // unsaved card edits are committed first; the rename runs only once they are
            else { if (CardDirty && !string.Equals(_variantKey, key, StringComparison.Ordinal) && !CommitCard()) return; RenameMade(key); }
        }

        void AddMade(string key)
        {
            // The variant is declared in the catalogue first. If that fails, the bad message is
            // set and the form is kept, and nothing more is written.
            try { Db.AddBlockVariant(_def.Id, key); }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the variant was not declared", ex);
                _mkSaid = "Could not add it: " + ex.Message; _mkSaidBad = true;
                BuildRefBody();
                return;
            }
            // A random-length set's pack is saved under the new key, now that the variant exists.
            if (_draft.Set == Lay.SetKind.RandomLength) SavePack(key);
            // the new variant's own hatches and build-up layers
            try
            {
                // A failure here leaves the variant declared. The user is warned to set the
                // hatches and build-up on the card rather than the add being undone.
                VariantDraws.Write(_def.Id, key, _mkHatch.Values, _mkLayers);
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the new variant's hatches or build-up were not written", ex);
                System.Windows.MessageBox.Show(this,
                    "The variant is added, but its hatches or build-up were not kept — " + ex.Message +
                    "\n\nSet them on this card.", Brand.Product, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            // The build-up flag is read into a local before the form is left, then used once
            // LeaveMaking has run.
            var toBuildUp = _mkLayersAfter;
            // The card moves to the new key and drops the draft and area. Each following load is
            // caught on its own, so one failure does not stop the others or the leaving of the
            // form.
            _variantKey = key;
            _loadedVariantKey = key;        // the card reads the new variant's own rows from here
            _draft = null;
            _area = null;
            try { LoadVariantProps(); } catch (Exception ex) { Fault.Note("CardSheetWindow — the new variant's properties were not read", ex); }
            try { LoadHatchTab(); } catch (Exception ex) { Fault.Note("CardSheetWindow — the new variant's hatches were not read", ex); }
            LeaveMaking();
            if (toBuildUp) OpenBuildUp();
            // The message names the new code and the lists' wording for the key.
            var word = "Added · " + CodeOfVariant(key) + " — " + ProjectItemsWindow.VariantWords(key)
                     + ". It takes its schedule code the first time it is drawn.";
            CardSay(word);
            // Listeners to VariantSaved are told when any exist; only otherwise is _onChanged
            // called, and its exceptions are ignored.
            if (VariantSaved != null) { try { VariantSaved(key, word); } catch (Exception se) { Fault.Note("CardSheetWindow — the lists did not hear of the new variant", se); } }
            else if (_onChanged != null) { try { _onChanged(key); } catch { } }        // older caller: only the drawing queue
        }

        void RenameMade(string key)
        {
            var oldKey = _variantKey;
            // With no old key, or one equal to the new key, there is nothing to rename.
            if (string.IsNullOrEmpty(oldKey) || string.Equals(oldKey, key, StringComparison.Ordinal)) return;
            var wi = WiChanged();
            // A recode plan is kept only when the application itself changed.
            if (!wi) _wiPlan = null;                 // no application change: no recode plan is kept
            // When the application changed and items are placed, WiAsk makes the decision;
            // returning false cancels the rename.
            if (wi && _mkPlacedQ > 0)
            {
                if (!WiAsk(oldKey, key)) return;
            }
            else if (_mkPlacedQ > 0
                && System.Windows.MessageBox.Show(this,
                    "These values ARE the variant, so changing them RENAMES it.\n\n" + CodeOfVariant(oldKey) + " is placed: " + Num(_mkPlacedQ) + " " + _mkPlacedU + ".\n"
                    + "Every one of them is re-tagged to:\n    " + ProjectItemsWindow.VariantWords(key) + "\n\n"
                    + "The quantities do not change — the same work, under a new name.\n"
                    + "One Ctrl+Z puts it back; leaving the drawing does not.",
                    "Rename This Variant?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            var wide = DrawingLock.LockedHere();     // captured before the command is run
            // The pending flag makes CommitMaking refuse a second save, disables Fill through
            // MkFoot, and is checked by the callback.
            _mkPending = true;
            // The saving message holds the foot while the command is awaited.
            _mkSaid = "Saving — LSVARSAVE renames it in the drawing: one act, one Ctrl+Z.";
            _mkSaidBad = false;
            MkFoot(MkRules());

            // Id and name are copied now so that the callback uses the values of this moment.
            var id = _def.Id; var name = _def.Name;
            ActCommands.Run("LSVARSAVE", () =>
            {
                if (!_mkPending) return;             // the form was closed before the command ran
                // Clearing the flag records that the command ran; the check after Run depends on
                // this.
                _mkPending = false;
                VariantRename.Outcome o = null; Exception err = null;
                try { o = VariantRename.Run(id, name, oldKey, key); }
                catch (Exception ex)
                {
                    err = ex;
                    Fault.Note("CardSheetWindow — the rename did not run", ex);
                }
                // The drawing's hatches are told of the new key, and the items are recoded, only
                // when the rename ran without error and gave an outcome.
                if (err == null && o != null && _onChanged != null)
                    try { _onChanged(key); }
                    catch (Exception qx) { Fault.Note("CardSheetWindow — the placed hatches did not follow the rename", qx); }
                if (err == null && o != null && wi) WiAfterRename(id, oldKey, key);   // the items' codes move with the variant
                // Undo is followed whenever an outcome carries an undo act.
                if (o != null && o.Undo != null) FollowUndo(o.Undo, oldKey, key);
                // The card is updated on the dispatcher's thread with the outcome or the error;
                // AfterRename handles both.
                try { Dispatcher.BeginInvoke(new Action(() => AfterRename(oldKey, key, o, err))); }
                catch (Exception bx) { Fault.Note("CardSheetWindow — the card did not follow the rename", bx); }
            });

            // the drawing was locked here and the command did not run: nothing was renamed
            if (wide && _mkPending)
            {
                // With the flag cleared, a later run of the callback returns at its first check
                // and renames nothing.
                _mkPending = false;
                _mkSaid = "Nothing was renamed — this drawing takes no act."; _mkSaidBad = true;
                BuildRefBody();
            }
        }

        void AfterRename(string oldKey, string key, VariantRename.Outcome o, Exception err)
        {
            // On failure, the message is shown only while the form is still open; a closed form
            // has nowhere to show it.
            if (err != null || o == null)
            {
                if (_draft != null) { _mkSaid = "Could not save it: " + (err == null ? "the rename did not run." : err.Message); _mkSaidBad = true; BuildRefBody(); }
                return;
            }
            // The card's keys move to the new key only after the rename succeeded.
            _variantKey = key;
            _loadedVariantKey = key;        // the card reads the new variant's own rows from here
            // While making, the form is left; otherwise the chip and body are redrawn under the
            // new key.
            if (_draft != null) LeaveMaking(); else { ShowVariantChip(); BuildRefBody(); }
            InvalidatePlacedCounts();       // the placed counts were taken under the old key
            // The wording is built from the lists' words for both keys, never from the raw keys.
            var said = RenameLine(oldKey, key, o);
            CardSay(said, o.KeptOld);
            // Listener exceptions are logged so that the card's own update stands.
            if (VariantSaved != null) { try { VariantSaved(key, said); } catch (Exception ex) { Fault.Note("CardSheetWindow — the lists did not hear of the rename", ex); } }
        }

        /// <summary>Undo and redo of the rename are followed for as long as the card is open,
        /// so the card's key moves back and forth with the drawing's.</summary>
        void FollowUndo(ActUndo.Act act, string oldKey, string newKey)
        {
            // Only the latest rename's act and keys are kept, so an earlier rename's undo is no
            // longer followed.
            _renameUndo = act; _renameOld = oldKey; _renameNew = newKey;
            // The handler is subscribed once per window and removed when the window closes.
            if (_followingUndo) return;
            _followingUndo = true;
            ActUndo.Followed += OnRenameUndone;
            Closed += (s, e) => { ActUndo.Followed -= OnRenameUndone; _followingUndo = false; };
        }

        void OnRenameUndone(ActUndo.Act act, bool undo)
        {
            // Acts other than the latest rename are ignored.
            if (act == null || act != _renameUndo) return;
            try
            {
                // The update is posted to the dispatcher so the card changes on its own thread,
                // whatever thread raised the event.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Undo returns the card to the old key, and redo to the new one.
                        var back = undo ? _renameOld : _renameNew;
                        if (_draft != null) return;     // a form being made keeps its own key
                        _variantKey = back;
                        _loadedVariantKey = back;
                        ShowVariantChip(); BuildRefBody();
                        var said = undo ? "Undone · back to " + ProjectItemsWindow.VariantWords(back) + ", its hatches with it."
                                        : "Redone · " + ProjectItemsWindow.VariantWords(back) + ", its hatches with it.";
                        CardSay(said);
                    }
                    catch (Exception ex) { Fault.Note("CardSheetWindow — the card did not follow the undo", ex); }
                }));
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the card did not follow the undo", ex); }
        }

        /// <summary>The foot line says what changed, in the lists' own words — never a raw key.</summary>
        static string RenameLine(string oldKey, string key, VariantRename.Outcome r)
        {
            // Both keys are turned into the lists' wording before VariantRename.Said phrases the
            // change.
            return VariantRename.Said(ProjectItemsWindow.VariantWords(oldKey), ProjectItemsWindow.VariantWords(key), r);
        }

        /// <summary>The values typed into the project's own columns, by column key.</summary>
        Dictionary<string, string> OwnEdits()
        {
            // The edits map is made on first use; its column keys match without regard to case.
            if (_ownEdits == null) _ownEdits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return _ownEdits;
        }

        /// <summary>The typed values belong to one owner; a card that moves to another drops them.</summary>
        void OwnScope(string variantKey)
        {
            // The owner is asked of Db for the item's id, or "" with no definition, and the
            // variant key.
            var owner = Db.OwnOwner(_def == null ? "" : _def.Id, variantKey);
            // A null owner on record counts as "". The same owner keeps the typed values; any
            // other owner takes over and clears them. For example, a first call records the owner
            // and clears an empty map.
            if (string.Equals(_ownEditsFor ?? "", owner, StringComparison.Ordinal)) return;
            _ownEditsFor = owner;
            if (_ownEdits != null) _ownEdits.Clear();
        }

        string OwnDomain()
        {
            // A failure or a null domain both give "", which OwnRowWord reads as not "light".
            try { return Domain.Of(_def) ?? ""; }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the card's library is not known", ex);
                return "";
            }
        }

        /// <summary>
        /// Rows of the "light" library are called codes in the hint; all others are called
        /// variants.
        /// </summary>
        string OwnRowWord() => OwnDomain() == "light" ? "code" : "variant";

        /// <summary>
        /// The project's own columns, editable for the item as a whole; a variant's card shows
        /// them read-only.
        /// </summary>
        Border OwnGroup(string variantKey)
        {
            // A variant's card shows the columns read-only; only the item as a whole edits them.
            if (!string.IsNullOrEmpty(variantKey)) return OwnReadGroup();
            // Edits are scoped to the item's own owner, so values typed for another owner are
            // dropped.
            OwnScope(null);
            var cols = Db.OwnColumns(OwnDomain());
            var body = new StackPanel();
            // The box map is rebuilt with the table, so it holds only this build's boxes.
            _ownBoxes.Clear();
            if (cols.Count == 0)
                body.Children.Add(Hn.Hint(this, "A column of your own is a column this project's schedule carries — every row of it, with the value typed here. It is this project's only: never the library's, never another project's."));
            else
            {
                body.Children.Add(Hn.Hint(this, "This project's schedule carries these columns. The value is the item's — every " + OwnRowWord() + " of it prints what you type here, and its card shows it read-only."));
                var table = Hn.Table(this);
                foreach (var col in cols)
                {
                    // Each column is captured per pass for the handlers below.
                    var c = col;
                    var value = Db.OwnValue(_def.Id, null, c.Key);
                    string typed;
                    // An unsaved typed value overrides the stored one, so rebuilding the group
                    // keeps what was typed.
                    if (OwnEdits().TryGetValue(c.Key, out typed)) value = typed;
                    var box = Hn.Box(this, value, t =>
                    {
                        // Each change is recorded under the column key, repainted and marks the
                        // card touched.
                        OwnEdits()[c.Key] = t;
                        OwnPaint(c.Key);
                        CardTouched();
                    });
                    box.Tag = c.Key;
                    var cell = new DockPanel { LastChildFill = true };
                    var remove = Hn.RowAct(this, "✕", "Take this column off this project's schedule.", null, () => OwnRemove(c));
                    // The remove button and then the unit are docked right, so the remove button
                    // sits outermost and the box fills what is left.
                    DockPanel.SetDock(remove, Dock.Right);
                    cell.Children.Add(remove);
                    if (!string.IsNullOrEmpty(c.Unit))
                    {
                        var unit = new TextBlock { Text = c.Unit, FontSize = 11, Foreground = B("HnInk3"),
                            Margin = new Thickness(5, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center };
                        DockPanel.SetDock(unit, Dock.Right);
                        cell.Children.Add(unit);
                    }
                    cell.Children.Add(box);
                    Hn.RowCell(this, table, c.Label ?? "", cell);
                    // The map lets OwnPaint find this column's box by key.
                    _ownBoxes[c.Key] = box;
                    OwnPaint(c.Key);
                }
                body.Children.Add(table);
            }
            body.Children.Add(OwnAddLine());
            // Count wording, for example 1 gives "1 column" and 3 gives "3 columns"; with no
            // columns, no count is shown.
            var count = cols.Count == 0 ? null : cols.Count.ToString() + (cols.Count == 1 ? " column" : " columns");
            // The group's fold state is read and stored under "own".
            return Hn.Group(this, "Custom Properties", count, null, body, false, Folded("own"), s => Fold("own", s));
        }
    }
}
