using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Kerbs;
using Ellipse = System.Windows.Shapes.Ellipse;
using Polygon = System.Windows.Shapes.Polygon;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The one card for a hard-landscape type: every number it has, what
    /// led to it, a preview, and Save which redraws every run of that type.
    /// </summary>
    public partial class TypePropertiesWindow : Window
    {
        /// <summary>
        /// The body for a RUN'S part (coping today, seat top next): the run's
        /// card has the same rules as the type's, with this run's number in.
        /// A chosen part shows by NAME (byte 141); the list keeps the face
        /// words beside it, and the pick still works on every row (byte 140).
        /// </summary>
        private UIElement List(SiteCard card, CardRow r)
        {
            RunPart part = RunParts.PartOf(card.Vals, r.Role);
            List<ListItem> items = new List<ListItem>();
            // A row with finish values is a face row. Its finishes come first, then a disabled
            // heading, then the cladding parts.
            bool face = r.Values.Length > 0;
            for (int i = 0; i < r.Values.Length; i++)
                items.Add(new ListItem { Words = r.Words[i], Finish = r.Values[i] });
            if (face)
                items.Add(new ListItem { Words = "── Clad With ──", Head = true });
            if (r.Role == "seat")
                items.Add(new ListItem { Words = "None", None = true });
            bool treeRole = r.Role == "tree";
            if (treeRole)
                items.Add(new ListItem { Words = "None: I plant it myself", None = true });
            bool fenceRole = FenceRole(r.Role);
            if (fenceRole)
                items.Add(new ListItem { Words = "Counted with the fence", None = true });
            // A library card, a seat, a fence role and a tree role never list project parts.
            // Coping rows list copings; every other role lists cladding.
            foreach (StripType t in _lib || r.Role == "seat" || fenceRole || treeRole ? new List<StripType>()
                : ProjectParts(r.Role == "coping" ? "coping" : "clad"))
                items.Add(new ListItem { Words = t.Name + (t.Code.Length > 0 ? " · " + t.Code : ""), ItemId = t.Def.Id, Key = t.Key });
            // A chosen part that none of the rows above offers still needs a row, or the box would
            // show nothing. This covers a part from elsewhere, and also library cards and seat,
            // fence or tree rows, whose project list is empty. If reading the block throws, the
            // row keeps PartLook's words with no code; if that is empty too, it reads "not on the
            // project".
            if (part.Set && !items.Any(x => x.ItemId == part.ItemId && x.Key == part.VariantKey))
            {
                string look = PartLook(part);
                string code = null;
                try
                {
                    BlockDef held = Db.BlockJobFirst(part.ItemId);
                    code = held == null ? null : VariantCode.Of(held, part.VariantKey);
                    if (held != null) look = held.Name;
                }
                catch { code = null; }
                items.Add(new ListItem
                {
                    Words = (look.Length > 0 ? look : "not on the project")
                        + (string.IsNullOrEmpty(code) ? "" : " · " + code),
                    ItemId = part.ItemId, Key = part.VariantKey
                });
            }
            if (!_lib)
                items.Add(new ListItem
                {
                    Words = r.Role == "coping" ? "Pick Another Coping…"
                        : face ? "Pick Another Cladding…"
                        : fenceRole ? "Pick an Item…" : treeRole ? "Pick a Tree…" : "Pick Another…",
                    Pick = true
                });
            ComboBox combo = new ComboBox
            {
                Height = 20, FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = r.Tip,
                MinWidth = 150, MaxWidth = 236
            };
            int sel = -1;
            for (int i = 0; i < items.Count; i++)
            {
                ListItem it = items[i];
                combo.Items.Add(new ComboBoxItem { Content = it.Words, IsEnabled = !it.Head });
                // A set part matches only its own id and variant key. With no part set, a face row
                // matches the finish row equal to the card's choice, but never a part, pick or
                // heading row. With no faces, the "None" row matches, so a row with no None entry
                // shows nothing chosen.
                bool match = part.Set
                    ? it.ItemId == part.ItemId && it.Key == part.VariantKey
                    : face ? it.Finish == card.Choice(r.Field) && it.ItemId.Length == 0 && !it.Pick && !it.Head
                    : it.None;
                if (match) sel = i;
            }
            combo.SelectedIndex = sel;
            // Amber marks a row typed over, either through its own field or through its part.
            if (_draft.IsTyped(r.Field) || _draft.IsTyped("part_" + r.Role)) combo.Foreground = B("HnAmber");
            combo.SelectionChanged += (s, e) =>
            {
                int i = combo.SelectedIndex;
                // Setting the index back to sel in the branches below raises SelectionChanged
                // again; returning when i equals sel stops that from re-running the pick or
                // setting the part twice. An index of -1 means nothing is chosen and is ignored
                // too.
                if (i < 0 || i == sel) return;
                ListItem it = items[i];
                _sticky = r.Field;
                if (it.Pick)
                {
                    // The "Pick…" row is an action, not a choice, so the box goes back to the row
                    // that was shown before the picker opens. Otherwise it would keep showing the
                    // Pick row as if it were chosen.
                    combo.SelectedIndex = sel;
                    SitePickPart(r.Role, r.Role == "coping" ? "Coping" : r.Role == "seat" ? "Seat Top"
                        : treeRole ? "Centre Tree" : r.Label);
                    return;
                }
                if (it.Head) { combo.SelectedIndex = sel; return; }
                // Choosing a part sets it. Choosing a finish or a None row clears the part first,
                // so the finish is what the card shows.
                if (it.ItemId.Length > 0) SiteCards.SetPart(_draft, r.Role, it.ItemId, it.Key);
                else
                {
                    SiteCards.SetPart(_draft, r.Role, "", "");
                    if (face) SiteCards.Choose(_draft, card, r.Field, it.Finish);
                }
                // The rebuild is queued rather than run here because Build replaces this combo
                // while its own SelectionChanged handler is still running.
                Dispatcher.BeginInvoke(new Action(Build));
            };
            return combo;
        }

        /// <summary>The coping's own card, for a run: the same button that type-level coping uses.</summary>
        private UIElement PartButton(SiteCard card, CardRow r)
        {
            RunPart part = RunParts.PartOf(card.Vals, r.Role);
            Button b = Hn.BtnSmall(this, r.Button, () =>
            {
                try { OpenPart(Db.BlockJobFirst(part.ItemId), part.VariantKey); }
                catch (Exception ex) { Fault.Note("TypePropertiesWindow — the coping's card did not open", ex); }
            });
            b.Margin = new Thickness(4, 0, 0, 0);
            b.Height = 20;
            // The button stays off until the run has a part, because there is no card to open
            // before then.
            b.IsEnabled = part.Set;
            b.ToolTip = "The coping's own card: weathering, overhang, drips, LED (the same card a coping run opens)";
            return b;
        }

        /// <summary>Worked out, read from over the whole card: every worked row, then what uses it, with a button that lights it in the drawing.</summary>
        private UIElement WorkedGroup(SiteCard card)
        {
            List<KeyValuePair<string, string>> rows = card.WorkedOut();
            Grid grid = NewGrid();
            foreach (KeyValuePair<string, string> w in rows) WorkedRow(grid, w.Key, Hn.Value(this, w.Value));
            DockPanel host = new DockPanel { LastChildFill = true };
            Button show = Hn.BtnSmall(this, "Show", IsPlanter ? (Action)ShowPlanters : ShowRuns);
            show.ToolTip = "Light every " + (IsPlanter ? "planter" : "run") + " of it in the drawing in front (never selected; Esc clears)";
            show.IsEnabled = RunsDrawn() > 0;
            show.Height = 20;
            DockPanel.SetDock(show, Dock.Right);
            host.Children.Add(show);
            int placed = IsPlanter ? PlantersDrawn() : 0;
            // Only a planter shows its placed count here; other types say what uses them.
            host.Children.Add(Hn.Value(this, IsPlanter ? placed.ToString() + (placed == 1 ? " planter" : " planters") + " in this drawing" : UsedByWords()));
            WorkedRow(grid, "Used By", host);
            if (card is CopingCard) CopingUsedRows(grid);
            // The folded group's summary is the first worked row, in lower case, with its value.
            string sum = rows.Count == 0 ? "" : rows[0].Key.ToLowerInvariant() + " " + rows[0].Value;
            // The group takes "closed", so the stored open flag is passed in and kept inverted.
            Border b = Hn.Group(this, "Worked Out", sum, null, grid, false, !_openWorked, k => { _openWorked = !k; });
            b.Margin = new Thickness(0, 0, 0, 7);
            return b;
        }

        /// <summary>One read row in the worked-out fold.</summary>
        private void WorkedRow(Grid grid, string label, UIElement value)
        {
            Frame.ReadRow(grid, "worked", label, value);
        }

        /// <summary>What the picture is doing: nothing lit, this row (its words, and its own formula over the card's numbers and where every number came from), or its lit guide line pointed at.</summary>
        private void Light(string k)
        {
            Frame.Light(k);
        }

        private void LitNow(string k)
        {
            CardRow row = null;
            // A key with no look row leaves row null, which clears the picture's light.
            if (k != null) _lookRows.TryGetValue(k, out row);
            if (_picView != null) _picView.Light(row == null ? null : row.Lights);
            if (_guideLine != null) GuideLine(k, row);
        }

        /// <summary>The guide line: the row's name, then its own words, then where its number came from or what was typed over it.</summary>
        private void GuideLine(string k, CardRow r)
        {
            _guideLine.Inlines.Clear();
            Action<string> t = s => _guideLine.Inlines.Add(new Run(s) { FontWeight = FontWeights.SemiBold, Foreground = B("HnLitInk") });
            if (k == null) { t("Point at a row"); _guideLine.Inlines.Add(new Run(" — its part lights in the picture, and it says here what it is, with this card's numbers.")); return; }
            if (k == "worked") { t("Worked Out"); _guideLine.Inlines.Add(new Run(" — read from the rows above, never typed.")); return; }
            if (r == null) return;
            t(r.Label);
            _guideLine.Inlines.Add(new Run(" — " + r.Guide));
            SiteCard card = _lookCard;
            if (card == null) return;
            List<string> nums = NumFields(r).ToList();
            if (nums.Count == 0) return;
            List<string> typed = TypedOver(card, r);
            // A typed-over number is amber and names the source of its first typed field.
            // Otherwise the first number's source word is used, falling back to Whence when there
            // is none.
            string said = typed.Count > 0
                ? " ● typed over · "
                    + Whence(card, typed[0]) + " "
                    + string.Join(" × ", typed.Select(f => MadeUnits.Box(Base(card, f))).ToArray())
                    + " · click the dot to give it back"
                : " " + (SiteCards.SourceWord(card.Num(nums[0])) ?? Whence(card, nums[0]));
            _guideLine.Inlines.Add(new Run(said) { Foreground = typed.Count > 0 ? B("HnAmber") : B("HnInk3") });
        }

        /// <summary>The foot: the Save button's words and state, and the line that says what is not saved or what Save will do.</summary>
        private void FootLook()
        {
            // A one-off run opened from the drawing can put its Save in the foot; its words then
            // follow the placed tier.
            bool placedSave = _thisOne != null && _thisOne.SaveInFoot;
            SaveBtn.Content = placedSave ? CardFrame.PrimaryWords(CardTier.Placed, _draft.Changed) : "Save";
            SaveBtn.IsEnabled = placedSave || GateDoor.SaveLive(_draft.Changed, _newGate, _savedOnce);
            _footCard = CardNow();
            string redraws = _lib ? "" : SaveRedrawsWords();
            if (_draft.Changed)
            {
                List<string> changed = new List<string>();
                foreach (string field in _draft.Fields)
                {
                    string word = field == "type_name" ? CardFrame.NameChangeWords(SavedName(), ShownName()) : SiteLabel(field);
                    // Several fields can give the same label; each label is counted once. All
                    // changes are counted, but only the first four are named.
                    if (!changed.Contains(word)) changed.Add(word);
                }
                Say(changed.Count.ToString() + (changed.Count == 1 ? " change" : " changes") + " not saved: "
                    + string.Join(" · ", changed.Take(4).ToArray()) + (redraws.Length > 0 ? " · " + redraws : ""), true);
                return;
            }
            // A new gate not yet saved says that Cancel removes it.
            if (GateDoor.TakesBack(_newGate, _savedOnce))
            {
                Say(_newCard.Length == 0 ? "A new gate for this fence: Save keeps it; Cancel takes it back." : SiteDoors.NewTypeLine(_newCard), false);
                return;
            }
            Say(_lib ? "The library's own type. A project that takes it gets its own copy and gives it a code." : redraws, false);
        }

        /// <summary>What Save will redraw in this drawing, and how many closed drawings follow.</summary>
        internal string SaveRedrawsWords()
        {
            int runs = RunsDrawn();
            int closed = ClosedDrawings().Count;
            string said = runs == 0 ? "Save keeps it for the runs you draw next"
                : "Save redraws " + runs.ToString() + (runs == 1 ? " run" : " runs") + " in this drawing";
            if (IsPlanter)
                said = runs == 0 ? "Save keeps it for the planters you place next"
                    : "Save redraws " + runs.ToString() + (runs == 1 ? " planter" : " planters") + " in this drawing";
            // A coping type outside a site card redraws both the wall runs that wear it and its
            // own runs. Either count may be zero.
            if (!IsSite && IsCoping)
            {
                int walls = WearerRunsDrawn();
                if (runs + walls == 0)
                    said = "Save keeps it for the runs you draw next";
                else
                    said = "Save redraws "
                        + (walls > 0 ? walls.ToString() + (walls == 1 ? " wall run" : " wall runs") + (runs > 0 ? " and " : "") : "")
                        + (runs > 0 ? runs.ToString() + (runs == 1 ? " coping run" : " coping runs") : "")
                        + " in this drawing";
            }
            // Closed drawings that use the type are named after the count in this drawing; they
            // redraw when opened.
            if (closed > 0)
                said = said + " · " + closed.ToString() + (closed == 1 ? " closed drawing follows" : " closed drawings follow") + " when it opens";
            return said;
        }

        #region Planter groups (byte 152)

        /// <summary>A planter's own card.</summary>
        private bool IsPlanter { get { return _siteCard == "Planter"; } }

        /// <summary>The planter card's soil rules, coping, and what is planted inside (read once per open, with the placed count).</summary>
        private void FillPlanter(PlanterCard p)
        {
            p.Rules = PlanterSoilRules.Resolve();
            p.Coping = SiteRead.Coping(p.CopingPart);
            // What is planted inside is read once per open. On failure, an empty list and a count
            // of 0 are kept, so it is not tried again.
            if (_pnInside == null)
            {
                try
                {
                    int placed;
                    _pnInside = LandscapeSuite.Drawing.Planters.PlanterDraw.InsideOf(_def.Id, FamilyKeys(), out placed);
                    _pnPlaced = placed;
                }
                catch (Exception ex)
                {
                    Fault.Note("TypePropertiesWindow — what is planted inside was not read; a shrub's soil stands", ex);
                    _pnInside = new List<PlantInside>();
                    _pnPlaced = 0;
                }
            }
            p.Inside = _pnInside;
        }

        /// <summary>How many planters of this type are placed, read once per open and kept in _pnPlaced.</summary>
        private int PlantersDrawn()
        {
            // A negative _pnPlaced means the count is not read yet; FillPlanter sets it. If the
            // card is not a planter, it stays negative, and Math.Max reports 0.
            if (_pnPlaced < 0)
            {
                PlanterCard a = CardNow() as PlanterCard;
                if (a != null) FillPlanter(a);
            }
            return Math.Max(0, _pnPlaced);
        }

        /// <summary>
        /// The plan sample, drawn with the card's own right geometry (byte 154):
        /// the coping outline shows only when it really is wider than the walls,
        /// the middle line is the working boundary, the bed is a size not a ring,
        /// and the tree stands in the middle. Every number is the card's.
        /// </summary>
        private void PlanterPlan(Canvas cv, PlanterCard p, Action<double, double, string, Brush> text)
        {
            PlanterLaid lay = p.LaidSample();
            if (lay == null || !lay.Ok)
            {
                text(8, 6, "the walls leave no room inside at this size", B("HnAmber"));
                return;
            }
            List<LayPt> all = new[] { lay.CopingOut, lay.Outer, lay.Inner, lay.CopingIn }
                .Where(r => r != null).SelectMany(r => r.AsPolygon(72)).ToList();
            double minX = all.Min(q => q.X), maxX = all.Max(q => q.X), minY = all.Min(q => q.Y), maxY = all.Max(q => q.Y);
            const double pw = 320, ph = 210;
            // The sample fits the larger extent into the 320 by 210 box. For extents of 2000 by
            // 1000 mm, 320/2000 = 0.16 and 210/1000 = 0.21, so k is 0.16. Math.Max(1, …) keeps a
            // zero extent from dividing by zero.
            double k = Math.Min(pw / Math.Max(1, maxX - minX), ph / Math.Max(1, maxY - minY));
            // The drawing is centred across the box; it starts at y 50, below the two text lines
            // at 4 and 18.
            double ox = 20 + (pw - (maxX - minX) * k) / 2, oy = 50;
            // Plan Y runs up and canvas Y runs down, so Y is measured down from maxY.
            Func<LayPt, Point> at = q => new Point(ox + (q.X - minX) * k, oy + (maxY - q.Y) * k);
            Action<PlanterRing, Brush, Brush, double, bool> poly = (r, fill, stroke, w, dash) =>
            {
                if (r == null) return;
                Polygon pg = new Polygon { Fill = fill, Stroke = stroke, StrokeThickness = w };
                if (dash) pg.StrokeDashArray = new DoubleCollection { 3, 2 };
                foreach (LayPt q in r.AsPolygon(72)) pg.Points.Add(at(q));
                cv.Children.Add(pg);
            };
            // When there is no overhang, the coping outline is the same ring as the outer wall.
            // The dashed line is drawn only when it is a different ring.
            if (!ReferenceEquals(lay.CopingOut, lay.Outer))
                poly(lay.CopingOut, Brushes.Transparent, B("HnInk3"), 0.8, true);
            poly(lay.Outer, B("HnSel"), B("HnInk"), 1.2, false);
            poly(lay.Inner, new SolidColorBrush(Color.FromArgb(70, 74, 110, 68)), new SolidColorBrush(Color.FromRgb(111, 174, 114)), 1.4, false);
            if (p.Tree.Set)
            {
                LayPt c = lay.Inner.Round ? lay.Inner.C
                    : lay.Inner.Pts.Aggregate(new LayPt(0, 0), (a, b) => a + b) * (1d / Math.Max(1, lay.Inner.Pts.Count));
                Point w = at(c);
                // The tree's radius is 0.3 of the side of a square with the bed's area, kept
                // between 6 and 40 px. A bed of 1,000,000 mm² gives a side of 1000 mm; at k 0.16
                // that is 160 px, so 48 px, which is held at 40.
                double r = Math.Max(6, Math.Min(40, Math.Sqrt(lay.InnerArea) * k * 0.3));
                Ellipse tree = new Ellipse
                {
                    Width = 2 * r, Height = 2 * r, Stroke = new SolidColorBrush(Color.FromRgb(111, 174, 114)), StrokeThickness = 1.2
                };
                Canvas.SetLeft(tree, w.X - r);
                Canvas.SetTop(tree, w.Y - r);
                cv.Children.Add(tree);
            }
            text(8, 4, SiteVals.Word(PlanterVals.Shapes, PlanterVals.ShapeWords, p.Shape) + " · "
                + p.SizeSaid + " " + MadeUnits.Word() + " outside the walls" + (p.Shape == "drawn" ? " (a sample: your line sets it)" : ""), B("HnInk2"));
            text(8, 18, "the green line inside is its bed outline: you plant it with the ordinary tools", B("HnInk3"));
            // InnerArea is in mm², so dividing by 1e6 gives m² before the bill unit is applied.
            text(8, 274, BillUnits.AreaFromM2(lay.InnerArea / 1e6).ToString("0.00", Inv) + " " + BillUnits.AreaWord()
                + " inside · walls " + BillUnits.LenFromMm(lay.MiddlePerimeter).ToString("0.00", Inv) + " " + BillUnits.LenWord() + " round"
                + (p.Overhang > 0 ? " · coping " + MadeUnits.Words(p.Overhang) + " over each side (dashed)" : ""), B("HnInk3"));
        }

        /// <summary>Every placed planter of this type, lit in the drawing. Never selected.</summary>
        private void ShowPlanters()
        {
            try
            {
                List<string> keys = FamilyKeys();
                // READ alone: calling ShowRuns / KerbHealth.Show would open a second transaction and throw eOngoingTransactions
                List<string> handles = new List<string>();
                // Only placed planters of this item whose key belongs to this type's family are
                // lit.
                CommandBridge.ReadInDocument((d, tr) => { foreach (LandscapeSuite.Drawing.Planters.PlanterDraw.Placed p in LandscapeSuite.Drawing.Planters.PlanterDraw.Walk(d.Database, tr)) if (p.ItemId == _def.Id && keys.Contains(p.Key)) handles.Add(p.Handle); });
                if (handles.Count == 0) { Say("No planter of this type in the drawing in front.", false); return; }
                LandscapeSuite.Drawing.Kerbs.KerbHealth.Show(string.Join(",", handles.ToArray()));
            }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow — the planters were not lit", ex); }
        }

        #endregion

        #region Kerbs and surfaces in a site hard drawing's close scene (byte 022)

        /// <summary>A site element's own card.</summary>
        private bool IsSite { get { return _siteCard.Length > 0; } }

        /// <summary>
        /// Called when the card opens for one run read from the drawing
        /// (carrier byte 168): the one-off group is built, a look card offers
        /// its Save in the foot, and the card is built again.
        /// </summary>
        public void ShowThisOne(ThisOnePick.Picked picked)
        {
            _thisOne = ThisOneGroup.For(this, picked,
                (s, bad) => { Say(s, bad); },
                () => Build());
            // Only a look card moves the one-off Save into the foot.
            if (_thisOne != null && IsLook) _thisOne.SaveInFoot = true;
            // A null pick or DocName leaves the drawing name empty.
            _placedIn = picked == null ? "" : Path.GetFileNameWithoutExtension(picked.DocName ?? "");
            Build();
        }

        /// <summary>The site hard-landscape card for a drawn run, or "" when it has none (byte 101: proper cased for every use).</summary>
        public static string SiteCardOf(BlockDef def, string variantKey)
        {
            if (def == null) return "";
            // Any failure reads as "no site card", so TitleFor falls back to the flight or kerb
            // title.
            try { return SiteCards.CardOf(HardKind.RunSort(def.Id, variantKey ?? ""), HardKind.KeyWord(variantKey ?? "")); }
            catch (Exception ex) { Fault.Note("TypePropertiesWindow.SiteCardOf", ex); return ""; }
        }

        /// <summary>The window title word for a type (proper cased for every site card; byte 101).</summary>
        public static string TitleFor(BlockDef def, string variantKey)
        {
            string sc = SiteCardOf(def, variantKey);
            if (sc.Length > 0) return SiteCards.TitleOf(sc);
            string app = ApplicationOf(def, variantKey);
            return FlightProps.Takes(app) ? FlightProps.Title(app) : KerbProps.Title(app);
        }

        /// <summary>The one built card over what is showing (byte 181).</summary>
        private SiteCard CardNow()
        {
            return CardOver(_draft.Now());
        }

        /// <summary>
        /// The one built card over a set of fields. A wall is built from the
        /// stone library, which the card cannot reach from its own key, so the
        /// facing rows sit beside it (byte 160); the channel borrows its maker's
        /// outlet code for its code line (byte 176).
        /// </summary>
        private SiteCard CardOver(Dictionary<string, string> vals)
        {
            // A coping that is not a site element builds its own card and skips the site fills
            // below.
            if (!IsSite && IsCoping) return CopingOver(vals);
            SiteCard card = SiteCards.Of(_siteCard, _vk, vals);
            WallCard w = card as WallCard;
            if (w != null) FillWall(w);
            ChannelCard ch = card as ChannelCard;
            // A channel with no outlet, or an outlet with no code, keeps its own code line; a null
            // code is written as empty.
            if (ch != null && _family != null && _family.Outlet != null) ch.OutletCode = _family.Outlet.Code ?? "";
            PlanterCard p = card as PlanterCard;
            if (p != null) FillPlanter(p);
            return card;
        }

        #endregion
    }
}
