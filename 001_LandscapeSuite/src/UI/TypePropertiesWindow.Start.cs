/*
 * Builds and runs the properties card for one variant of a block definition. The constructor
 * decides which kind of card it is (site, flight, coping or kerb) and reads the variant's stored
 * values into a TypeDraft. For kerb-like and Channel cards it also reads the whole family of
 * sibling variants. Build empties both hosts and refills them from the draft, and nearly every
 * edit stages a value and calls Build again, so pictures, chips and tables always show staged,
 * unsaved values. The hand-off buttons refuse while the draft holds changes, and closing is
 * guarded by a save that counts as done only when no changes remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class TypePropertiesWindow : Window
    {
        public TypePropertiesWindow(BlockDef def, string variantKey)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            // Ties the window to the AutoCAD main window; any failure is swallowed, so the window
            // still opens, just unowned.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }
            // A null variant key becomes "", so the family keys and database lookups below compare
            // one form.
            _def = def; _vk = variantKey ?? "";
            _app = ApplicationOf(def, _vk);
            _siteCard = SiteCardOf(def, _vk);
            // A non-site application that no props class takes falls back to "Kerb", so Build
            // always has a kerb layout to read rows from.
            if (!IsSite && !KerbProps.Takes(_app) && !CopingProps.Takes(_app) && !FlightProps.Takes(_app))
                _app = "Kerb";
            Dictionary<string, string> vals;
            // If the read throws, the fault is noted and the draft starts from an empty set of
            // values instead of stopping the window.
            try { vals = Db.VariantValsOf(def.Id, _vk, out _vid); }
            catch (Exception ex)
            {
                Fault.Note("TypePropertiesWindow — the variant's numbers were not read", ex);
                vals = new Dictionary<string, string>();
            }
            _draft = new TypeDraft(vals);
            // The ternary binds after the ||, so flights and non-Channel site cards get a null
            // family, and Members then returns an empty list.
            _family = IsFlight || (IsSite && _siteCard != "Channel") ? null : ReadFamily();
            Title = IsSite ? LandscapeSuite.Core.SiteElements.SiteCards.TitleOf(_siteCard)
                : IsFlight ? FlightProps.Title(_app) : KerbProps.Title(_app);
            UnitText.Text = MadeUnits.Word();

            // && binds tighter than ||, so the label reads "Type" for flights and non-Channel site
            // cards and "Piece" otherwise.
            ToolHost.Children.Add(Hn.ToolBtn(this, IsFlight || IsSite && _siteCard != "Channel" ? "New Type Like This…" : "New Piece Like This…",
                IsFlight || IsSite ? "A new type like this one, asking only what differs."
                : "A new piece of this family, asking only what differs (its piece, its length).", null, () =>
            {
                // Hand-off is blocked while staged edits exist, so the new window never starts
                // from values the user has not saved.
                if (_draft.Changed) { Say("Save or give back the changes first: then New Piece Like This… opens.", true); return; }
                if (PieceLikeThis != null)
                {
                    // On success this window closes quietly; a missing or throwing handler falls
                    // through to telling the user where the command lives.
                    try { PieceLikeThis(_def, _vk); Hn.CloseQuietly(this); return; }
                    catch (Exception ex) { Fault.Note("TypePropertiesWindow — New Piece Like This did not open", ex); }
                }
                Say("New Piece Like This…: in Project Items, right-click this variant ▸ ＋ Like This….", true);
            }));
            ToolHost.Children.Add(Hn.ToolBtn(this, "Rename…",
                IsSite ? "Rename this type: its Name row on this card (a site type's size key stays; codes, runs and tags keep the type)."
                    : "Rename this piece: its card opens changing its facts (codes, runs and tags follow).", null, RenamePressed));
            Build();
            // The close guard lists the distinct labels of changed fields, and its save callback
            // counts as successful only if the draft holds no changes after Save_Click.
            Hn.GuardClose(this, Title, () => _draft.Fields.Select(LabelOf).Distinct().ToList(),
                () => { Save_Click(null, null); return !_draft.Changed; });
        }

        /// <summary>
        /// Brush lookup by resource key; FindResource throws when the key is absent.
        /// </summary>
        private System.Windows.Media.Brush B(string key) { return (System.Windows.Media.Brush)FindResource(key); }

        // The Rename… this window's card offers, wherever Edit opened it: a site
        // type's Name row on this card, a kerb's or flight's card. While there are
        // changes waiting, the card must not open behind them.
        private void RenamePressed()
        {
            // A site type renames through its Name row on this card, so this branch neither checks
            // pending changes nor closes the window.
            if (IsSite)
            {
                if (RenameItem != null)
                {
                    try { RenameItem(_def, _vk); return; }
                    catch (Exception ex) { Fault.Note("TypePropertiesWindow — Rename did not reach the gate", ex); }
                }
                // With no handler, or one that threw, the card is asked to open its own rename,
                // handed the size change line for this site card.
                RenameOnOpen(LandscapeSuite.Core.SiteElements.SiteDoors.ChangeLine("size", _siteCard));
                return;
            }
            if (_draft.Changed) { Say("Save or give back the changes first: then Rename… opens.", true); return; }
            if (RenameItem != null)
            {
                try { RenameItem(_def, _vk); Hn.CloseQuietly(this); return; }
                catch (Exception ex) { Fault.Note("TypePropertiesWindow — Rename did not open", ex); }
            }
            Say("Rename…: on the item's card in Project Items.", true);
        }

        private string Code(string vk)
        {
            // Library items carry no code; a throwing lookup also gives null, and callers treat
            // null or empty as "no code prefix".
            if (_lib) return null;
            try { return VariantCode.Of(_def, vk); }
            catch { return null; }
        }

        /// <summary>This variant's spec as the engine reads it off its num values.</summary>
        private KerbSpec Now()
        {
            // Built from the draft's current values, so staged edits show in pictures and
            // worked-out rows before saving.
            return KerbSpec.Of(_def.Id, _vk, _draft.Now());
        }

        private KerbFamily ReadFamily()
        {
            try
            {
                // Keys are gathered in first-seen order: declared, then allocated, skipping empty
                // keys and duplicates, with this variant appended if absent. Declared [A,B],
                // allocated [B,C], this key D gives [A,B,C,D].
                var keys = new List<string>();
                var decl = Db.GetDeclaredVariants(_def.Id) ?? new List<string>();
                var live = Db.GetAllocatedVariants(_def.Id) ?? new List<string>();
                foreach (var k in decl.Concat(live)) if (!string.IsNullOrEmpty(k) && !keys.Contains(k)) keys.Add(k);
                if (!keys.Contains(_vk)) keys.Add(_vk);
                var list = new List<KerbMember>();
                foreach (var k in keys)
                {
                    string vid;
                    // This variant reads the draft, not the database, so the family reflects
                    // unsaved edits to it.
                    var vals = k == _vk ? _draft.Now() : Db.VariantValsOf(_def.Id, k, out vid);
                    // A sibling with no variant id gets "".
                    var vi = k == _vk ? _vid : (Db.VariantIdFor(_def.Id, k) ?? "");
                    list.Add(KerbMember.Of(_def.Id, k, vi, Code(k), vals));
                }
                // When KerbFamily.Of yields null, the members are tried as a coping family
                // instead.
                return KerbFamily.Of(list, _vk) ?? CopingFamily(list);
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the family was not read", ex); return null; }
        }

        private List<KerbMember> Members()
        {
            // Orders by position in the joined kerb, channel and coping piece lists, then by
            // radius. A piece absent from every list gets index -1 and sorts first.
            return _family != null
                ? _family.Members.OrderBy(m => Array.IndexOf((KerbVals.KerbPieces).Concat(KerbVals.ChannelPieces).Concat(CopingVals.Pieces).ToArray(), m.Piece)).ThenBy(m => m.Spec.Radius.Value).ToList()
                : new List<KerbMember>();
        }

        // ---------------- build ----------------

        private void Build()
        {
            // Site, flight and coping cards each build their own layout; only kerbs and channels
            // continue below.
            if (IsSite) { BuildSite(); return; }
            if (IsFlight) { BuildFlight(); return; }
            if (IsCoping) { BuildLook(); return; }
            var s = Now();
            var code = Code(_vk);
            // Name line: optional code prefix, then item name, then the profile word.
            NameText.Text = (string.IsNullOrEmpty(code) ? "" : code + " ") + _def.Name + " · " + KerbProfile.Word(s.Profile);

            // Build runs again on every edit, so both hosts are emptied before refilling.
            LeftHost.Children.Clear(); RightHost.Children.Clear();

            // Switching between Section and Plan flips _plan and rebuilds the whole card.
            var seg = Hn.Seg(this, new[] { "Section", "Plan" }, _plan ? 1 : 0, i => { _plan = i == 1; Build(); });
            seg.Margin = new Thickness(0, 0, 0, 6); LeftHost.Children.Add(seg);
            if (_plan)
                LeftHost.Children.Add(Hn.Group(this, "Its Plan", "a run of it, as the run engine lays it", null, EnginePlan(s)));
            else
                LeftHost.Children.Add(Hn.Group(this, "Its Section",
                    "drawn in " + MadeUnits.Word(), null, SectionPicture(s, code)));

            LeftHost.Children.Add(FamilyStrip());

            var members = Members();
            // Clamped to 1, so an empty family still reads "its only piece".
            int n = Math.Max(1, members.Count);
            var kerbRows = KerbProps.Rows(_app, s);
            var family = Hn.Table(this, 118); UIElement profileRow = null;
            var familyStack = Hn.Table(this, 118);
            var pieceTable = Hn.Table(this, 118);
            foreach (var r in kerbRows)
            {
                // Height is not a row of its own; NumberCell draws it beside the width.
                if (r.Field == "kerb_h") continue;
                // Rows flagged as family-wide go under The Family; the rest go under This Piece.
                var target = r.Family ? familyStack : pieceTable;
                switch (r.Kind)
                {
                    // The profile line is added to the family grid, and its tiles come back and
                    // are stacked after it.
                    case TypeRowKind.Profile: profileRow = ProfileRow(family, s); break;
                    case TypeRowKind.Piece: PieceRow(target, s, code); break;
                    case TypeRowKind.Side:
                        Hn.RowCell(this, target, r.Label, Hn.Seg(this, new[] { "External", "Internal" },
                            s.Bend == "internal" ? 1 : 0, i => { _draft.Stage("kerb_bend", i == 0 ? "" : "internal"); Build(); }));
                        break;
                    case TypeRowKind.Matches: Hn.RowCell(this, target, r.Label, MatchesCell(s)); break;
                    default: Hn.RowCell(this, target, r.Label, NumberCell(r, s)); break;
                }
            }

            var familyStackPanel = new StackPanel();
            familyStackPanel.Children.Add(family);
            if (profileRow != null) familyStackPanel.Children.Add(profileRow);
            familyStackPanel.Children.Add(familyStack);
            RightHost.Children.Add(Hn.Group(this, "The Family",
                n == 1 ? "its only piece" : "all " + n + " pieces share these", null, familyStackPanel));
            RightHost.Children.Add(Hn.Group(this, "This Piece", (string.IsNullOrEmpty(code) ? "" : code + " ") + KerbVals.PieceWord(s.Piece), null, pieceTable));

            var umLen = Hn.Table(this, 118);
            Hn.Row(this, umLen, "Pieces a Metre", KerbProps.PerMetreWords(s), true);
            Hn.Row(this, umLen, "Straights Whole To", KerbProps.StraightsWords(s), true);
            RightHost.Children.Add(Hn.Group(this, "Worked Out", "never typed", null, umLen));

            var used = Hn.Table(this, 118);
            var runsLine = new DockPanel { LastChildFill = true };
            var show = Hn.BtnSmall(this, "Show", ShowRuns);
            show.ToolTip = "Light every run of it in the drawing in front (never selected; Esc clears)";
            // Show is enabled only when at least one run is drawn.
            show.IsEnabled = RunsDrawn() > 0;
            DockPanel.SetDock(show, Dock.Right);
            runsLine.Children.Add(show);
            runsLine.Children.Add(Hn.Value(this, UsedByWords()));
            Hn.RowCell(this, used, "Runs", runsLine);
            RightHost.Children.Add(Hn.Group(this, "Used By", UsedByCount(), null, used));

            Foot();
        }

        private UIElement NumberCell(TypeRow r, KerbSpec s)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            // Width and height share one cell as "w × h unit". The width box passes no tail, so a
            // source chip appears only after the height. In imperial, no unit word follows the
            // height.
            if (r.Field == "kerb_w") { Box(cell, "kerb_w", s, "×", false); Box(cell, "kerb_h", s, MadeUnits.Imperial() ? "" : MadeUnits.Word(), true); return cell; }
            // In imperial units, length rows drop "ft-in" from their unit text.
            Box(cell, r.Field, s, MadeUnits.Imperial() && r.Kind == TypeRowKind.Length ? r.Unit.Replace("ft-in", "").Trim() : r.Unit, true);
            return cell;
        }

        private void Box(StackPanel cell, string field, KerbSpec s, string unit, bool tail)
        {
            var st = KerbProps.State(_draft, s, field);
            TextBox box = null;
            // box is declared first so the handler can recolour it. Text applies only when
            // TypeInto accepts it, turns amber if the field is now typed, and refreshes the foot
            // without a rebuild.
            box = Hn.NumBox(this, st.Text, t => { if (!KerbProps.TypeInto(_draft, field, t)) return; if (box != null) box.Foreground = _draft.IsTyped(field) ? B("HnAmber") : B("HnInk"); Foot(); });
            box.Width = MadeUnits.Imperial() ? 64 : 56;
            box.ToolTip = KerbProps.Label(field) + ": typed in any unit (" + Example() + "), kept in mm.";
            var past = PastProfile(field, s);
            if (st.Amber || past != null) box.Foreground = B("HnAmber");
            // A rebuild replaces every control, so it waits for focus to leave instead of running
            // on each keystroke.
            box.LostFocus += (o, e) => Build();   // apply on leaving
            cell.Children.Add(box);
            if (!string.IsNullOrEmpty(unit))
                cell.Children.Add(new TextBlock { Text = unit, Margin = new Thickness(6, 0, 6, 0), FontSize = 11.0, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            // A past-profile warning chip takes precedence over the source chip.
            if (past != null) { var chip = AmberChip(past); chip.Margin = new Thickness(4, 0, 0, 0); cell.Children.Add(chip); }
            else if (st.Source != null && tail) { var src = Hn.Chip(this, st.Source); src.Margin = new Thickness(4, 0, 0, 0); cell.Children.Add(src); }
            if (st.GiveBack)
            {
                var rst = Hn.BtnSmall(this, "↺", () => { _draft.GiveBack(field); Build(); });
                rst.Margin = new Thickness(4, 0, 0, 0);
                var num = KerbProps.NumOf(KerbSpec.Of(_def.Id, _vk, Without(field)), field);   // the spec the value would have without the edit
                // The tooltip names "its Size" when the value without the edit comes from the
                // size, and otherwise the start value.
                rst.ToolTip = "Give it back to " + (num.Whence == "size" ? "its Size" : "the start value") + " (" + MadeUnits.Words(num.Value) + ")";
                cell.Children.Add(rst);
            }
        }

        private Dictionary<string, string> Without(string field)
        {
            // The draft's current values with this field removed, used to show what giving it back
            // would yield.
            var d = _draft.Now(); d.Remove(field); return d;
        }

        private static string Example()        // an example to type, in the present units
        {
            // Examples follow the active units: imperial, metres, or millimetres.
            return MadeUnits.Imperial() ? "6\", 0'-6\", 150 mm" : MadeUnits.Unit() == "m" ? "0.150, 150 mm, 6\"" : "150, 0.15 m, 6\"";
        }

        private UIElement ProfileRow(Grid g, KerbSpec s)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(new TextBlock { Text = KerbProfile.Word(s.Profile), FontWeight = FontWeights.SemiBold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = _draft.IsTyped("kerb_profile") ? B("HnAmber") : B("HnInk") });
            // The chip reports whether the profile is the variant's own or only the start value.
            var chip = Hn.Chip(this, s.ProfileOwn ? "drawn left" : "to start with · drawn left"); chip.Margin = new Thickness(10, 0, 0, 0);
            line.Children.Add(chip);
            if (s.ProfileOwn)
            {
                var rst = Hn.BtnSmall(this, "↺", () => { _draft.GiveBack("kerb_profile"); Build(); });
                // Giving back restores the start profile for an edging or for a kerb, as this spec
                // is one or the other.
                rst.Margin = new Thickness(4, 0, 0, 0); rst.ToolTip = "Give it back: " + KerbProfile.Word(KerbProfile.Start(s.IsEdging)) + " to start with";
                line.Children.Add(rst);
            }
            Hn.RowCell(this, g, "Profile", line);

            // Every profile gets a tile, four to a row, with the current one highlighted.
            var tiles = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(6, 2, 6, 4) };
            foreach (var pp in KerbProfile.All)
            {
                var p = pp; var cur = s.Profile == p;
                var box = new Canvas { Width = 60, Height = 40 };
                var pts = KerbProfile.Outline(p, 125, 255);
                var sx = 1 / 7.5; var poly = new System.Windows.Shapes.Polygon { Fill = B("HnSel"), Stroke = B("HnInk"), StrokeThickness = 0.9 };
                // Scaled by 1/7.5 with y flipped, since canvas y grows downward. A point at (125,
                // 255) lands at about (38.7, 4).
                foreach (var q in pts) poly.Points.Add(new Point(22 + q.X * sx, 38 - q.Y * sx));
                box.Children.Add(poly);
                var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                col.Children.Add(box);
                col.Children.Add(new TextBlock { Text = KerbProfile.Word(p), FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = cur ? B("HnSelInk") : B("HnInk2") });
                var cell = new Border { Child = col, Margin = new Thickness(2), Padding = new Thickness(2), BorderThickness = new Thickness(1),
                    BorderBrush = cur ? B("HnSelEdge") : B("HnEdge"), Background = cur ? B("HnSel") : B("HnSunken"), Cursor = Cursors.Hand, ToolTip = KerbProfile.Word(p) };
                // Clicking a tile stages that profile and rebuilds, so the card redraws in the new
                // shape.
                cell.MouseLeftButtonUp += (o, e) => { _draft.Stage("kerb_profile", p); Build(); };
                tiles.Children.Add(cell);
            }
            return tiles;
        }

        private void PieceRow(Grid g, KerbSpec s, string code)
        {
            // Channels choose from channel pieces, everything else from kerb pieces.
            var opts = s.IsChannel ? KerbVals.ChannelPieces : KerbVals.KerbPieces;
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            var combo = new ComboBox { Width = 120, Height = 22, FontSize = 11.5 };
            foreach (var o in opts) combo.Items.Add(KerbVals.PieceWord(o));
            // A piece not among the options gives -1, clamped to the first option.
            combo.SelectedIndex = Math.Max(0, Array.IndexOf(opts, s.Piece));
            // The guard skips the -1 that clearing a selection reports. "straight" is staged as
            // "", so a straight stores no piece value.
            combo.SelectionChanged += (o, e) => { if (combo.SelectedIndex < 0) return; _draft.Stage("kerb_piece", opts[combo.SelectedIndex] == "straight" ? "" : opts[combo.SelectedIndex]); Build(); };
            line.Children.Add(combo);
            if (!string.IsNullOrEmpty(code)) { var c = Hn.Chip(this, code, true); c.Margin = new Thickness(8, 0, 0, 0); line.Children.Add(c); }
            Hn.RowCell(this, g, "Piece", line);
        }

        private UIElement MatchesCell(KerbSpec s)
        {
            var line = new DockPanel { LastChildFill = true };
            Button change = null;
            // change is declared first so its own click can pass it as the menu's placement
            // target.
            change = Hn.BtnSmall(this, "Change…", () => MatchesMenu(change));
            DockPanel.SetDock(change, Dock.Right);
            line.Children.Add(change);
            string word = "None: its own colour and finish";
            if (!string.IsNullOrEmpty(s.Matches))
            {
                // The stored value names an item and variant; an item not found on the project
                // shows "(not on the project)".
                var part = RunPart.Parse("matches", s.Matches);
                var item = Db.BlockJobFirst(part.ItemId);
                string itemCode;
                // A failed code lookup just drops the code prefix.
                try { itemCode = item == null ? null : VariantCode.Of(item, part.VariantKey); }
                catch { itemCode = null; }
                word = (string.IsNullOrEmpty(itemCode) ? "" : itemCode + " ") + (item == null ? "(not on the project)" : item.Name);
            }
            line.Children.Add(new TextBlock { Text = word, FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = _draft.IsTyped("kerb_matches") ? B("HnAmber") : B("HnInk") });
            return line;
        }

        private void MatchesMenu(Button change)
        {
            var m = new ContextMenu();
            var none = new MenuItem { Header = "None" };
            // None stages "", which MatchesCell shows as its own colour and finish.
            none.Click += (o, e) => { _draft.Stage("kerb_matches", ""); Build(); };
            m.Items.Add(none);
            try
            {
                // A null Types delegate, or a null result, gives an empty list, leaving only None.
                foreach (var t in (Drawing.PlacingRun.Types != null ? Drawing.PlacingRun.Types() : null) ?? new List<PlacingType>())
                {
                    // Only hard-road types with a pick that HardKind counts as a surface are
                    // offered.
                    if (t == null || t.Road != "hard" || string.IsNullOrEmpty(t.Pick) || !HardKind.IsSurface(t.ItemId, t.Pick)) continue;
                    var tt = t;
                    var item = new MenuItem { Header = (string.IsNullOrEmpty(tt.Code) ? "" : tt.Code + " · ") + tt.Name + " · " + tt.Size };
                    // Staged as "ItemId|Pick", the form MatchesCell reads back through
                    // RunPart.Parse.
                    item.Click += (o, e) => { _draft.Stage("kerb_matches", tt.ItemId + "|" + tt.Pick); Build(); };
                    m.Items.Add(item);
                }
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the project's pavings were not listed", ex); }
            // The menu opens against the Change… button.
            m.PlacementTarget = change; m.IsOpen = true;
        }
    }
}
