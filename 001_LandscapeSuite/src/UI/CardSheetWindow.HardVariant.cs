/*
 * Builds the left column of the hard-item variant form ③ and keeps that form's unsaved edit draft.
 * HardVariantBody splits the variant key into its parts, works out this variant's colours, size
 * and plan, and feeds them into one HardCardBody that is created once and reused. After that come
 * either the door's body or the variant's own rows, and then the foot. Picks and mix toggles go
 * into the `_hv` draft, which is dropped as soon as it matches the saved state again, and each
 * change rebuilds the form. HvWords and HvChanges describe what Save would write, and the
 * remaining helpers draw the Section and Hatch pictures, value lines, chips and swatches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow : Window
    {
        /// <summary>What 'Save' will do, in plain words: the name, the colour shares, the
        /// Lays As and every changed field of the variant draft.</summary>
        private List<string> HvWords()
        {
            // The list keeps a fixed order: name, colour shares, Lays As, then each changed draft
            // field in VariantDraft.Order.
            List<string> w = new List<string>();
            if (HvNameChanged)
                w.Add(CardFrame.NameChangeWords(_def.Name, _hvName.Trim()));
            if (HvSharesChanged) w.Add("Colour shares");
            if (HvLaysChanged)
            {
                // A negative index means no Lays As is chosen and shows as "not chosen". For
                // example, a kept index of 2 and a new index of -1 read "Lays As, <HatchKinds[2]>
                // → not chosen".
                int o = HardCardLaw.LaysAsIndex(HvLaysKept());
                int n = HardCardLaw.LaysAsIndex(_hvLays);
                w.Add("Lays As, " + (o < 0 ? "not chosen" : HardCardLaw.HatchKinds[o])
                      + " → " + (n < 0 ? "not chosen" : HardCardLaw.HatchKinds[n]));
            }
            if (_hv != null)
            {
                // `were` is a fresh draft built from the variant key and the current colours,
                // standing for the saved state that `_hv` is compared against field by field.
                VariantDraft were = VariantDraft.Change(
                    _variantKey, HvChoices().Colours);
                foreach (string f in VariantDraft.Order)
                    if (_hv.Changed(f, were))
                    {
                        // The value from `were` prints before the arrow and the `_hv` value after
                        // it, and an empty value prints as "none".
                        string nv = were.Value(f), ov = _hv.Value(f);
                        // Size values pass through ChipSize on both sides so the line reads the
                        // way the size chips show them.
                        if (f == "size") { nv = HardCardLaw.ChipSize(nv); ov = HardCardLaw.ChipSize(ov); }
                        w.Add(VariantDraft.Label(f) + ", "
                              + (string.IsNullOrEmpty(nv) ? "none" : nv) + " → "
                              + (string.IsNullOrEmpty(ov) ? "none" : ov));
                    }
            }
            return w;
        }

        /// <summary>The same edits as just their names ("Name: X → Y" reads "Name",
        /// "Lays As, A → B" reads "Lays As").</summary>
        private List<string> HvChanges()
        {
            List<string> r = new List<string>();
            foreach (string wd in HvWords())
            {
                // Name lines are cut at the first ":" and every other line at the first ",". A
                // line with no separator, such as "Colour shares", gives -1 and is kept whole.
                // "Lays As, A → B" becomes "Lays As".
                int cut = wd.IndexOf(wd.StartsWith("Name:", StringComparison.Ordinal) ? ":" : ",",
                                     StringComparison.Ordinal);
                r.Add(cut > 0 ? wd.Substring(0, cut) : wd);
            }
            return r;
        }

        /// <summary>Form ③'s left column: the shared HardCardBody fed from this variant's
        /// key, then the door's body or the variant's own rows, then the foot.</summary>
        private void HardVariantBody()
        {
            // The frame is sized before the old rows are cleared and the new left column is added.
            HvFrameSize();
            CFrame.Clear();
            // On the first build the page index starts at 1, the index HvViewIndex gives to any
            // view other than Photo, Section or Hatch.
            if (!_pvSet) { _pv = 1; _pvSet = true; }
            string vData, vSizeKind, vBond, vFinish, vColour;
            // The key splits into the size data, size kind, bond, finish and colour parts that the
            // rest of this method reads.
            CountEngine.SplitVariantKey(HvKey(), out vData, out vSizeKind, out vBond, out vFinish, out vColour);
            List<ItemColour> hvColours = HvChoices().Colours ?? new List<ItemColour>();
            // Only the colours named by the key's colour part are kept. If none match but the item
            // has colours, the first one stands in, so the body has at least one colour whenever
            // the item has any.
            List<ItemColour> mine = VariantColours.Of(hvColours, vColour ?? "");
            if (mine.Count == 0 && hvColours.Count > 0) mine = new List<ItemColour> { hvColours[0] };
            // A set's size data holds several pieces, so its length and width are read from its
            // biggest piece.
            bool set = Lay.SizeSets.IsSet(vData);
            double l, w, t;
            bool sized = VariantRules.ReadSize(set ? Lay.SizeSets.Biggest(vData) : vData,
                                               out l, out w, out t);
            if (set)
            {
                double l2, w2, t2;
                // For a set, a positive thickness on the first piece marked as chosen overrides
                // the biggest piece's thickness.
                string chosen = Lay.SizeSets.Parts(vData).FirstOrDefault(p => Lay.SizeSets.Chosen(p)) ?? "";
                if (VariantRules.ReadSize(chosen, out l2, out w2, out t2) && t2 > 0)
                    t = t2;   // a made spec answers its own thickness
            }
            // The body and its callbacks are built once. Later builds only refresh its data below.
            if (_hvBody == null)
            {
                _hvBody = new HardCardBody(this, CFrame)
                {
                    Ledger = true,
                    Views = HardCardLaw.LedgerViews,
                    Rebuild = () =>
                    {
                        // The body's current view is stored as a page index before the rebuild, so
                        // the rebuilt form opens on the same view.
                        _pv = HvViewIndex(_hvBody.View);
                        _pvSet = true;
                        BuildRefBody();
                    },
                    Touched = () => { },
                    Say = (s, bad) => CardSay(s, bad),
                    ViewPic = v => HvViewPic(v),
                    ViewOfRow = k => k == "base" ? "Section"
                                     : k == "bg" || k == "ov" ? "Hatch" : null,
                    Paste = () => HvPhotoOnTheProjectCard(),   // ③'s photo is the item's
                    Browse = () => HvPhotoOnTheProjectCard(),
                    ImageSearch = () => Google_Click(null, null),
                    RemovePhoto = _ => HvPhotoOnTheProjectCard(),
                    PickPhoto = _ => { },
                    PhotoAt = () => 0,
                    Under = () => new Border()
                };
            }
            HardCardBody body = _hvBody;
            // These fields are set on every build because the same body object is reused.
            body.View = ViewWord;
            body.Name = _def.Name;
            body.Props = Db.ItemProps(_def.Id) ?? new Dictionary<string, string>();
            body.FinishNow = vFinish ?? "";
            body.Colours = mine;
            // An unread size gives an empty list. A thickness that is not positive leaves the
            // Thickness text blank.
            body.Sizes = !sized ? new List<BlockSize>() : new List<BlockSize>
            {
                new BlockSize { L = Mm(l), W = Mm(w),
                                Thickness = t > 0 ? Mm(t) : "" }
            };
            body.Photos = HvPhotos();
            body.SlabL = sized ? l : 0;
            body.SlabW = sized ? w : 0;
            body.LaySpec = HvSpec(vData, vBond, l, w);
            // With one colour the share is a flat 100. With several, each colour's share is looked
            // up by its id.
            Dictionary<string, int> shares = HvShares(mine);
            body.Mix = mine.Select(c => new KeyValuePair<Color, int>(
                                       HvPaint(c.Hex).Color,
                                       mine.Count > 1
                                           ? HvShareOf(shares, c.Id) : 100)).ToList();
            string made = MadeUnits.Word();   // one source for weights and areas
            body.LedgerTitle = HardCardLaw.PlanTitle(_def.Name,
                                       HvSizeWords(vData, l, w, t, sized, false),
                                       set ? "" : made, vFinish ?? "").Replace("  ", " ");
            body.LedgerNote = "Plan: " + (string.IsNullOrEmpty(vBond) ? "the slab" : vBond.ToLowerInvariant())
                              + ", in its colours and finish, at true size";
            body.ViewWords = v => HvViewWords(v, vData, l, w, t, sized, vFinish);
            // The pointing hint is only given when a door body supplies the list it refers to.
            body.RestWords = _hvDoor == null ? null : "The picture follows the row you point at in the list.";
            body.Listen();
            LeftHost.Children.Add(body.BuildLeft());
            // With a door open, its body replaces the variant's own section rows. Otherwise the
            // rows follow in this order.
            if (_hvDoor != null)
                HvDoorBody(vData, vSizeKind, vBond, vFinish, mine, hvColours, sized, l, w, t);
            else
            {
                RefThisArea();
                HvThisVariant(vData, vSizeKind, vFinish, mine, shares, sized, l, w, t);
                HvHowItLays(vBond, l, w);
                HvHowItDraws(mine, sized, l, w);
                HvWhere();
                HvCustom();
            }
            // A row still recorded as lit in CFrame is lit again among the new rows.
            if (!string.IsNullOrEmpty(CFrame.Lit))
                CFrame.Light(CFrame.Lit);
            PartsFootWords();
            FrameFoot();
            HvUnitChip();
            // PLACED with nothing changed: the door's own foot replaces the default
            if (HardDoor == HardCardLaw.Door.Placed && _area != null && !HvDirty)
                CardSay(HardCardLaw.PlacedFoot(AreaDrawing()), false);
        }

        /// <summary>An exact dimension: whole units as a whole number
        /// (200, not "200.").</summary>
        private static string Mm(double v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>The page index for a view name (Photo, Section, Hatch; anything else 1).</summary>
        private static int HvViewIndex(string v)
            => v == "Photo" ? 0 : v == "Section" ? 2 : v == "Hatch" ? 3 : 1;

        /// <summary>Form ③'s frame: column width, scroll margins, top bar and button sizes.</summary>
        private void HvFrameSize()
        {
            // Each control is null-checked, and any exception is noted instead of thrown, so a
            // layout failure does not stop the form from building.
            try
            {
                Grid cols = LeftScroll == null
                    ? null : LeftScroll.Parent as Grid;
                if (cols != null)
                {
                    cols.Margin = new Thickness(0);
                    if (cols.ColumnDefinitions.Count > 0)
                        cols.ColumnDefinitions[0].Width = new GridLength(360);
                }
                if (LeftScroll != null)
                {
                    LeftScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    LeftScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }
                if (RightScroll != null) { RightScroll.Margin = new Thickness(4, 8, 0, 8); RightScroll.Padding = new Thickness(0, 0, 2, 0); }
                if (UsageHost != null) UsageHost.Children.Clear();
                if (TopBar != null) TopBar.Height = 42;
                // The loop walks up from the close button's parent to the first enclosing Border,
                // which is then set to 48 high.
                FrameworkElement fr = CloseBtn == null
                    ? null : CloseBtn.Parent as FrameworkElement;
                while (fr != null && !(fr is Border)) fr = fr.Parent as FrameworkElement;
                if (fr != null) ((Border)fr).Height = 48;
                if (FillBtn != null) { FillBtn.Height = 30; FillBtn.MinWidth = 134; }
                if (CloseBtn != null) { CloseBtn.Height = 30; CloseBtn.MinWidth = 80; }
                if (FootLine != null) FootLine.FontSize = 13;
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — ③'s frame was not sized", ex); }
        }

        /// <summary>The Photo view's pictures: every real file on the item, in order, else
        /// the card's own photo path.</summary>
        private List<string> HvPhotos()
        {
            List<string> r = new List<string>();
            try
            {
                // Photos are kept only when the path is non-empty, the file exists and it is not
                // already listed, so duplicates appear once and in their first order.
                foreach (string p in Db.GetBlockPhotos(_def.Id))
                    if (!string.IsNullOrEmpty(p) && File.Exists(p) && !r.Contains(p)) r.Add(p);
                // The card's own photo path is the fallback when no item file survives, and its
                // existence is not checked.
                if (r.Count == 0 && !string.IsNullOrEmpty(_photoPath))
                    r.Add(_photoPath);
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — ③'s photos were not read", ex); }
            return r;
        }

        /// <summary>Form ③'s single door for its photo buttons: the item's own photo is
        /// changed on its Project Card, which this opens.</summary>
        private void HvPhotoOnTheProjectCard()
        {
            // The message comes before the Project Card opens, so the user sees why the card
            // appeared.
            CardSay("The photo is " + _def.Name + "'s own: its Project Card takes it " +
                    "(Paste or Browse… there, then Save).", false);
            OpenProjectCard();
        }

        /// <summary>This variant's pours and their layers, cached (the Section view's read).</summary>
        private List<VariantBuildUp> HvBuildUps()
        {
            // After the first call the cached list is returned. A null result or a failed read is
            // cached as an empty list too.
            if (_hvBus != null) return _hvBus;
            try { _hvBus = Db.GetVariantBuildUps(_def.Id, _variantKey ?? "") ?? new List<VariantBuildUp>(); }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the build-ups were not read", ex);
                _hvBus = new List<VariantBuildUp>();
            }
            return _hvBus;
        }

        /// <summary>The amber not-saved dot after a header.</summary>
        private UIElement HvDot(string f)
        {
            // The field key chooses the test: "shares" and "lays" check their flags, PrintsPart
            // checks for an open print draft, "bg" and "ov" check hatch slots 0 and 1, and any
            // other key compares the draft with the saved state.
            bool dirty = f == "shares" ? HvSharesChanged
                       : f == "lays" ? HvLaysChanged
                       : f == PrintsPart ? _paDraft != null
                       : f == "bg" ? _hDraft.ContainsKey(0)
                       : f == "ov" ? _hDraft.ContainsKey(1)
                       : _hv != null && _hv.Changed(f, VariantDraft.Change(_variantKey, HvChoices().Colours));
            // A clean field returns null, so there is no dot to place.
            if (!dirty) return null;
            return new Ellipse { Width = 7, Height = 7, Fill = B("HnAmber"),
                                 VerticalAlignment = VerticalAlignment.Center,
                                 ToolTip = "Not saved yet" };
        }

        /// <summary>Form ③'s edit draft: the variant's own Make Set.</summary>
        private void HvEnsure()
        {
            // The draft is created only once. Later calls keep the edits already made in it.
            if (_hv != null) return;
            _hv = VariantDraft.Change(_variantKey, HvChoices().Colours);
            // If the pack's shares cannot be read, the draft is still kept without them.
            try { _hv.LoadPack(PackOf(_variantKey)); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the pack's shares were not read", ex); }
        }

        /// <summary>What the chips are made of: the draft where one is open.</summary>
        private VariantDraft HvNow()
            => _hv ?? VariantDraft.Change(_variantKey, HvChoices().Colours);

        /// <summary>A pick goes into form ③'s draft — choose now, Save writes.</summary>
        internal void HvPick(string f, string value)
        {
            HvEnsure();
            // The choices are refreshed before the pick so the draft checks the value against the
            // current options.
            _hv.Choices = HvChoices();
            _hv.Pick(f, value);
            // A pick that brings every field back to its saved value drops the draft, so no dirty
            // dots or Save words remain.
            if (_hv.Unchanged()) _hv = null;   // the loop all the way back
            // Picking a pattern while the draft has no size goes straight to making a size instead
            // of a plain rebuild.
            if (f == "pat" && _hv != null && _hv.IsEmpty("size"))
                HvToMaking("size");
            else BuildRefBody();
        }

        /// <summary>Sets the draft's colour mix on or off.</summary>
        internal void HvMix(bool mix)
        {
            HvEnsure();
            _hv.Choices = HvChoices();
            _hv.SetMix(mix);
            // Like a pick, a mix toggle that restores the saved state drops the draft.
            if (_hv.Unchanged()) _hv = null;
            BuildRefBody();
        }

        /// <summary>The foot refresh after a draft tick.</summary>
        private void HvFootNow()
        {
            // A draft that has been ticked back to the saved state is dropped before the foot is
            // redrawn.
            if (_hv != null && _hv.Unchanged()) _hv = null;
            PartsFootWords();
            FrameFoot();
        }

        /// <summary>A value line: elements as they are, "#" strong, "~" soft, "·" a separator.</summary>
        private StackPanel HvVal(params object[] bits)
        {
            // For example, HvVal("#12", "·", "~each") gives a strong "12", a spaced dot and a soft
            // "each".
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal,
                                             VerticalAlignment = VerticalAlignment.Center };
            foreach (object x in bits)
            {
                // Elements are added as they are, and anything that is neither an element nor a
                // string is skipped.
                if (x is UIElement ue) { sp.Children.Add(ue); continue; }
                if (!(x is string t)) continue;
                if (t.StartsWith("#", StringComparison.Ordinal))
                    sp.Children.Add(CFrame.Words(t.Substring(1), true, "HnInk"));
                else if (t.StartsWith("~", StringComparison.Ordinal))
                {
                    TextBlock tb = CFrame.Words(t.Substring(1), false, "HnInk2");   // soft, not strong
                    sp.Children.Add(tb);
                }
                else if (t == "·")
                    sp.Children.Add(new TextBlock { Text = "·", FontSize = 13,
                                                    Foreground = B("HnInk3"), Margin = new Thickness(6, 0, 6, 0),
                                                    VerticalAlignment = VerticalAlignment.Center });
                else
                    sp.Children.Add(CFrame.Words(t, false, "HnInk"));
            }
            return sp;
        }
        /// <summary>
        /// A square colour chip, 11 units by default, with a black edge.
        /// </summary>
        private Border HvSwatch(string hex, double size = 11)
            => new Border { Width = size, Height = size, Background = HvPaint(hex),
                            BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
                            Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };

        /// <summary>A product code in its chip.</summary>
        private Border HvCodeChip(string code)
            => new Border { Background = B("HnSel"), BorderBrush = B("HnSelEdge"),
                            BorderThickness = new Thickness(1), Padding = new Thickness(6, 0, 6, 0),
                            Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(2),
                            VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock { Text = code ?? "", FontFamily = Hn.CodeFont,
                                                    FontSize = 12, Foreground = B("HnSelInk") } };

        /// <summary>Passes a guide line on to the Ledger body.</summary>
        private void HvGuide(string key, string label, string line)
        {
            // The guide is dropped when the Ledger body has not been built yet.
            if (_hvBody != null) _hvBody.Guide(key, label, line);
        }

        /// <summary>
        /// An empty colour code paints #808080, a "#" is added when it is missing, and a code that
        /// cannot be parsed paints Colors.Gray.
        /// </summary>
        private static SolidColorBrush HvPaint(string hex)
            { try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                string.IsNullOrEmpty(hex) ? "#808080" : hex.StartsWith("#") ? hex : "#" + hex)); }
              catch { return new SolidColorBrush(Colors.Gray); } }

        /// <summary>
        /// Returns the row value's text before its first "·". An empty word gives "", and if the
        /// lookup throws, the word itself is returned.
        /// </summary>
        private static string HvAppWord(string word)
        {
            if (string.IsNullOrEmpty(word)) return "";
            try { return WhatIsIt.RowValue(word).Split('·')[0].Trim(); }
            catch { return word; }
        }

        /// <summary>True when the card's size key names a set kind other than the plain one.</summary>
        private bool HvSetPattern()
        {
            // This uses the four-part split of the key and tests its third part's set kind.
            string _d, _b;
            CountEngine.SplitVariantKey(HvKey(), out _d, out _b, out string szSet, out _);
            return Lay.SizeSets.KindOf(szSet) != Lay.SetKind.None;
        }

        /// <summary>The plan spec this variant should show. A set's plan is its pieces lined
        /// out; a pattern's is its bond laid over the face; else a plain stack.</summary>
        private Lay.LaySpec HvSpec(string vd, string vp, double l, double w)
        {
            try
            {
                // A set kind named by the pattern part together with set size data gives a spec of
                // the set's pieces lined out.
                Lay.SetKind sk = Lay.SizeSets.KindOf(vp);
                if (sk != Lay.SetKind.None && Lay.SizeSets.IsSet(vd))
                    return Lay.LaySource.SpecForSet(Lay.SizeSets.BondCodeOf(sk),
                                                    Lay.SizeSets.SizesOf(vd), "one", 0);
                // Otherwise a known pattern with a bond code, and a positive length and width,
                // lays that bond over the face.
                PatternFact h = string.IsNullOrEmpty(vp) ? null : HvChoices().PatternOf(vp);
                if (h != null && !string.IsNullOrEmpty(h.Bond) && l > 0 && w > 0)
                    return Lay.LaySource.SpecFromBondCode(h.Bond, l, w, "one", 0);
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — ③'s plan lay was not read", ex); }
            // Any other case, or an exception above, gives a plain stack when length and width are
            // positive, and null when they are not.
            return l > 0 && w > 0
                ? new Lay.LaySpec(Lay.LayBond.Stack, l, w, Lay.LayJoint.OneLine, 0) : null;
        }

        /// <summary>The size words of the Ledger title, in MadeUnits.</summary>
        private string HvSizeWords(string vData, double l, double w, double t, bool sized, bool thickApart)
        {
            // An unsized variant has no size words.
            if (!sized) return "";
            if (Lay.SizeSets.IsSet(vData))
            {
                string _c, _b, setK;
                CountEngine.SplitVariantKey(HvKey(), out _c, out _b, out setK, out _);
                Lay.SetKind kd = Lay.SizeSets.KindOf(setK);
                double[][] parts = Lay.SizeSets.SizesOf(vData) ?? new double[0][];
                // Random Length lists every piece's length in ascending order, with one shared
                // width taken from the first piece.
                if (kd == Lay.SetKind.RandomLength)
                {
                    List<string> lens = parts.Select(p => p[0]).OrderBy(x => x)
                        .Select(x => MadeUnits.Box(x)).ToList();
                    return HardCardLaw.SetWords("Random Length", lens,
                        parts.Length > 0 ? MadeUnits.Box(parts[0][1]) : "",
                        t > 0 ? MadeUnits.Box(t) : "");
                }
                // Other set kinds list each piece's length in its stored order, with no width.
                return HardCardLaw.SetWords(Lay.SizeSets.NameOf(kd),
                    parts.Select(p => MadeUnits.Box(p[0])).ToList(), "",
                    t > 0 ? MadeUnits.Box(t) : "");
            }
            // A plain size gives length and width, plus thickness unless `thickApart` is set or
            // the thickness is not positive.
            return HardCardLaw.SizeWords(MadeUnits.Box(l), MadeUnits.Box(w),
                                  thickApart || !(t > 0) ? "" : MadeUnits.Box(t));
        }

        /// <summary>The picture for the Section and Hatch views; null for the others.</summary>
        private UIElement HvViewPic(string v)
        {
            // Section and Hatch both use a 336 by 297 card. Any other view returns null, so the
            // body shows no picture.
            if (v == "Section")
                return new Border { Width = 336, Height = 297,
                                    Background = B("HnShot"), Child = HvSectionPic() };
            if (v != "Hatch") return null;
            Border card = new Border { Width = 336, Height = 297,
                                       Background = B("HnShot") };
            try
            {
                AllocatedHatch bg = SlotOf(0);
                AllocatedHatch ov = SlotOf(1);
                // With neither a background nor an overlay hatch, the card shows a hint instead of
                // an empty stage.
                if (bg == null && ov == null)
                {
                    card.Child = new TextBlock { Text = "No Background Hatch yet: Background Hatch › picks one.",
                                                 FontSize = 12, Foreground = B("HnInk3"),
                                                 HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                                 VerticalAlignment = System.Windows.VerticalAlignment.Center };
                    return card;
                }
                DockPanel dp = new DockPanel { LastChildFill = true };
                AllocatedHatch firstP = bg ?? ov;
                // The caption names the first hatch, adds " + overlay" when both exist, and then
                // gives the first hatch's sheet measure.
                TextBlock hCap = new TextBlock { Text = firstP.Pattern
                      + (bg != null && ov != null ? " + " + ov.Pattern : "") + " · " + HvSheetLine(firstP),
                      FontSize = 11.5, Foreground = B("HnInk2"), TextWrapping = TextWrapping.Wrap,
                      Margin = new Thickness(8, 2, 8, 6) };
                // The caption is docked to the bottom and added before the stage, so LastChildFill
                // gives the stage the remaining space.
                DockPanel.SetDock(hCap, Dock.Bottom);
                dp.Children.Add(hCap);
                dp.Children.Add(HvSheetStage(bg, ov));
                card.Child = dp;
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — ③'s Hatch view was not drawn", ex); }
            return card;
        }

        /// <summary>Form ③'s Section view: the variant's first build-up drawn as a stack picture.</summary>
        private UIElement HvSectionPic()
        {
            try
            {
                List<VariantBuildUp> bus = HvBuildUps();
                // Only the first build-up is drawn.
                VariantBuildUp bu = bus.Count > 0 ? bus[0] : null;
                Func<string, string, BuildUpMaterial> matOf;
                Func<BuildUpLayer, string> namerFor = HvLayerNamer(out matOf);
                List<StackPicture.Band> bands = new List<StackPicture.Band>();
                if (bu != null && bu.Layers != null)
                    foreach (BuildUpLayer L in bu.Layers.Where(x => x != null))
                    {
                        // The item's own layer has no material and is named after the item plus "
                        // slab". Other layers get their name and material from the namer.
                        BuildUpMaterial mt = L.IsItem ? null : matOf(L.MaterialId, L.Name);
                        string bn = L.IsItem ? _def.Name + " slab" : namerFor(L);
                        bands.Add(new StackPicture.Band { Name = bn,
                                                          Mm = L.ThicknessMm, IsItem = L.IsItem,
                                                          Membrane = IsMembrane(L), Material = mt != null ? (mt.Name ?? "") : "" });
                    }
                string _dd, _sk, _bd, _fn, _sz;
                CountEngine.SplitVariantKey(HvKey(), out _dd, out _sk, out _bd, out _fn, out _sz);
                List<ItemColour> colsV = HvChoices().Colours ?? new List<ItemColour>();
                List<ItemColour> mineV = VariantColours.Of(colsV, _sz ?? "");
                // The face colour falls back in this order: this variant's first colour, then the
                // item's first colour, then a colour derived from the name and finish.
                string face = mineV.Count > 0 ? mineV[0].Hex
                              : (colsV.Count > 0 ? colsV[0].Hex
                                 : FaceLook.ColourOf(_def.Name + " " + _fn));
                double sl, sw, st;
                // An unreadable size sets the length to 0 for the picture.
                if (!VariantRules.ReadSize(Lay.SizeSets.IsSet(_dd) ? Lay.SizeSets.Biggest(_dd) : _dd, out sl, out sw, out st))
                    sl = 0;
                CardPic pic = StackPicture.Of(bands, string.IsNullOrEmpty(face) ? null : face,
                    sl, mm => MadeUnits.Box(mm), MadeUnits.Word());
                // A picture with no parts shows a hint that points to Build-Up.
                if (pic.Parts.Count == 0)
                    return new TextBlock { Text = "No build-up on this variant yet: Build-Up › gives it one.",
                                           FontSize = 12, Foreground = B("HnInk3"),
                                           HorizontalAlignment = HorizontalAlignment.Center,
                                           VerticalAlignment = VerticalAlignment.Center };
                return new Viewbox { Stretch = Stretch.Uniform,
                                     Child = new CardPictureView(pic, 360, 300, 1) };
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — ③'s Section view was not drawn", ex);
                // Any failure while drawing falls back to SectionInk's picture.
                return SectionInk();
            }
        }

        /// <summary>Form ③'s Hatch stage: the background and overlay hatches drawn together
        /// at the sheet's scale.</summary>
        internal static HatchStage HvSheetStage(AllocatedHatch bg, AllocatedHatch ov)
        {
            HatchStage stage = new HatchStage
            {
                Interactive = false,
                Quiet = true,
                CaptionMmPerU = 25, CaptionUnit = "mm of the sheet"
            };
            double den = HvDen();
            // The background is drawn before the overlay, and a missing slot or a slot without a
            // pattern is skipped.
            foreach (AllocatedHatch h in new[] { bg, ov })
                if (h != null && !string.IsNullOrEmpty(h.Pattern))
                {
                    double mmU = HatchPaper.Effective(h, den, false);
                    HatchPaper.Shape sh = HatchPaper.ShapeOf == null ? null : HatchPaper.ShapeOf(h.Pattern);
                    // The 40 passed here matches the "40 mm of the sheet" that HvViewWords puts in
                    // the Hatch caption.
                    double st = HatchPaper.SheetStageScale(mmU, sh == null ? 0 : sh.Repeat, 40);
                    stage.Layers.Add(new HatchStage.Layer
                    {
                        Pattern = h.Pattern,
                        Scale = st > 0 ? st : HatchScale.AllocFromU(h.Scale > 0 ? h.Scale : 1) * 25 / Math.Max(1, den),
                        Angle = h.Angle, Color = h.Color, Transparency = h.Transparency
                    });
                }
            return stage;
        }

        /// <summary>The drawing's scale denominator; 1 when it cannot be read.</summary>
        private static double HvDen()
        {
            // A missing reader, a value that is not positive, or an exception all give 1, so
            // callers can divide by the result.
            try { double d = HatchPickWindow.ReadDen == null ? 0 : HatchPickWindow.ReadDen(); return d > 0 ? d : 1; }
            catch { return 1; }
        }

        /// <summary>A hatch's measure on the sheet, with its reason.</summary>
        internal static string HvSheetLine(AllocatedHatch a)
        {
            if (a == null || string.IsNullOrEmpty(a.Pattern)) return "";
            double den = HvDen();
            double w = HatchPaper.Effective(a, den, false);
            // A width that is not positive, including NaN, cannot be measured on the sheet, so the
            // line says why.
            if (!(w > 0)) return "its repeat is not known: it draws at its scale";
            // The second argument is true when the paper size was not typed or is not positive.
            return HatchPaper.SheetWords(w, !a.PaperTyped || !(a.PaperMm > 0), den, HatchScale.MmPerU, HatchScale.UnitName);
        }

        private string[] HvViewWords(string v, string vd, double l, double w, double t, bool sized, string vf)
        {
            // The Ledger title is used once the body exists, and the item name before that.
            string who = _hvBody == null ? _def.Name : _hvBody.LedgerTitle;
            if (v == "Section") return new[] { who, "Section: the build-up, top first, drawn to scale" };
            if (v == "Hatch")
            {
                AllocatedHatch bg = SlotOf(0);
                AllocatedHatch ov = SlotOf(1);
                return new[] { who, "Hatch: Background and Overlay merged, "
                                    + 40d.ToString("0", CultureInfo.InvariantCulture) + " mm of the sheet" };
            }
            // Views other than Section and Hatch get an empty second line.
            return new[] { who, "" };
        }
    }
}
