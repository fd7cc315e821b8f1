using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI {

/// <summary>
/// ②'s FRAME CARD — the same frame as the library's card (head, verbs, photos, settings below)
/// with the project's fields merged into it; the foot: Save · Cancel.
/// Built from the library's pieces; never binds the library.
/// </summary>
public partial class CardSheetWindow {
    /// <summary>
    /// Only a hardscape card in card mode, on the project tier, opened through the Project door,
    /// wears this frame.
    /// </summary>
    internal bool HardProjectFrame { get { return HardFrame && IsCardMode && _jobTier
                                           && HardDoor == Core.HardCardLaw.Door.Project; } }
    /// <summary>
    /// Read once from the properties and cached; set to null after an update from the library so it
    /// is read again.
    /// </summary>
    List<ItemColour> HpColours() { if (_hpColours == null) _hpColours = ItemColours.Of(_cProps ?? new Dictionary<string, string>()); return _hpColours; }
    internal void LightHardRow(string key) { CFrame.Light(key); }

    /// <summary>
    /// The order matters: widen the column, build the left side, then the variants, then the right
    /// side and the own columns, and only then re-light the row and set the foot.
    /// </summary>
    void HardProjectBody() {
        try {                                                    // ② wears the library frame: 342px left column
            var col = LeftScroll == null ? null : LeftScroll.Parent as Grid;
            if (col != null && col.ColumnDefinitions.Count > 0)
                col.ColumnDefinitions[0].Width = new GridLength(342);
            if (LeftScroll != null) LeftScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // Usage is cleared, not rebuilt, because this frame does not list the piece's uses.
            if (UsageHost != null) UsageHost.Children.Clear();   // its uses are not read here
        } catch (Exception e) { Fault.Note("CardSheetWindow — the picture column was not widened", e); }
        CFrame.Clear();
        // The body is made once per window and kept; the fields below are set again on every build
        // so they follow the current draft.
        if (_hpBody == null) _hpBody = new HardCardBody(this, CFrame) {
            Touched = CardTouched, Rebuild = BuildRefBody, Say = (s, bad) => CardSay(s, bad),
            MaterialAfterLists = before => BuildRefBody(),       // a property list was added/changed
            Paste = PastePhotoHere, Browse = BrowsePhotoHere,
            ImageSearch = () => Google_Click(null, null),        // the right column's Image search starts the photo hunt HERE
            RemovePhoto = i => { _cPhoto = i; RemovePhotoHere(); },
            PickPhoto = i => _cPhoto = i,
            PhotoAt = () => _cPhoto,
            View = HardCardLaw.OpensOn(HardCardLaw.Door.Library)
        };
        var b = _hpBody;
        b.Name = _def.Name; b.Props = _cProps;
        b.Desc = () => _cDesc; b.SetDesc = t => _cDesc = t;
        b.Colours = HpColours();
        b.Sizes = _cSizes;
        b.Photos = _cPhotos;
        b.Shelf = ProjectShelf();   // a mate card opens its project copy
        b.ShelfMe = _def.Id;
        b.OpenMate = id => {
            // A mate opens only from a clean card, so unsaved edits are never left behind in this
            // one.
            if (CardDirty) { CardSay("Save or Cancel the changes first: then the other card opens.", true); return; }
            try {
                BlockDef mate = Enumerable.FirstOrDefault(Db.GetJobBlocks(), x => x != null && x.Id == id);
                // The host's sheet request is used when one is wired; otherwise a new window opens
                // on its own.
                if (mate != null && SheetRequested != null) SheetRequested(mate, null);
                else if (mate != null) { var c = new CardSheetWindow(mate, CatText == null ? "" : CatText.Text, _onEdit, _onChanged, false, false, false, null, false, true, false); c.Show(); }
            } catch (Exception e) { Fault.Note("CardSheetWindow — a shelf mate did not open", e); }
        };
        b.CopyWords = "this project's copy only";
        LeftHost.Children.Add(b.BuildLeft());
        // Variants and own columns are shown only while no door of the body is open.
        if (b.Door == null) HardProjectVariants();               // the piece's own variants — keys and what each holds (read only)
        b.BuildRight(RefBody);
        if (b.Door == null) {
            int oc = 0; try { oc = Db.OwnColumns(OwnDomain()).Count; }
            catch (Exception e) { Fault.Note("CardSheetWindow — this project's own columns are not read", e); }
            // With no own columns an empty "None yet." group still shows, so the place for custom
            // properties stays visible.
            var own = oc > 0 ? OwnGroup(null) : null;
            if (own != null) RefBody.Children.Add(own);
            else {
                var egb = new StackPanel(); CFrame.LedgerText(egb, "None yet.");
                RefBody.Children.Add(CFrame.LedgerGroup("Custom Properties", HardCardLaw.ColumnsSub(oc) + " · this project's only", egb, true));
            }
        }
        // Building the body clears the light, so the row that was lit is lit again.
        if (!string.IsNullOrEmpty(CFrame.Lit)) CFrame.Light(CFrame.Lit);       // light the row that was lit before the body was built
        HardProjectFoot();
    }

    // ── the mates on the shelf, read straight off the loaded project: this category in name
    // order, this card first when it is not among them.
    List<KeyValuePair<string, string>> ProjectShelf() {
        var o = new List<KeyValuePair<string, string>>();
        try {
            foreach (var x in Db.GetJobBlocks().Where(x => x != null && x.CategoryId == _def.CategoryId)
                                               .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                if (!o.Any(k => k.Key == x.Id)) o.Add(new KeyValuePair<string, string>(x.Id, x.Name));
            // This card is put first when its category query missed it, so the shelf always holds
            // the card itself.
            if (!o.Any(k => k.Key == _def.Id)) o.Insert(0, new KeyValuePair<string, string>(_def.Id, _def.Name));
        } catch (Exception e) { Fault.Note("CardSheetWindow — the project's shelf was not read", e); }
        return o;
    }

    /// <summary>The piece's own variant keys on this project — both kinds, the declared ones
    /// and the allocated ones, each once.</summary>
    List<String> ProjectVariantKeys() {
        var keys = new List<String>();
        try { foreach (String k in (Db.GetDeclaredVariants(_def.Id) ?? new List<String>())
                       .Concat(Db.GetAllocatedVariants(_def.Id) ?? new List<String>()))
                  if (!String.IsNullOrEmpty(k) && !keys.Contains(k)) keys.Add(k); }
        catch (Exception e) { Fault.Note("CardSheetWindow — the project's variants were not read", e); }
        return keys;
    }
    /// <summary>One variant's line — the library's derivation (Core.HardCardLaw.What): its
    /// dimension box, its text and what it lays as.</summary>
    internal static String VariantLine(String vk) {
        String dims, lays, gems, gtxt;
        CountEngine.SplitVariantKey(vk, out dims, out lays, out gems, out gtxt);
        // "×" gets spaces around it and doubled spaces collapse, so "40×20" and "40 × 20" both
        // read "40 × 20".
        String box = (dims ?? "").Replace("×", " × ").Replace("  ", " ").Trim();
        // Only the part before the first "·" is kept; if the lookup throws, the raw value is
        // shown.
        String lp = ""; try { lp = String.IsNullOrEmpty(lays) ? "" : WhatIsIt.RowValue(lays).Split('·')[0].Trim(); }
                       catch { lp = lays ?? ""; }
        return Core.HardCardLaw.What(box, gtxt, lp);
    }
    /// <summary>Richer twin — the ledger line: the box's numbers written with their unit.</summary>
    internal static String VariantLedgerLine(String vk) {
        double t; String dims, lays, gems, gtxt;
        CountEngine.SplitVariantKey(vk, out dims, out lays, out gems, out gtxt);
        var p = (dims ?? "").Split('×').Select(x => x.Trim()).ToList();
        String box = (dims ?? "").Replace("×", " × ").Replace("  ", " ").Trim();
        // Units are written only when every part is a number in invariant culture; one part that
        // does not parse leaves the whole box as plain text.
        if (p.Count > 0 && p.All(x => double.TryParse(x, System.Globalization.NumberStyles.Float,
                                                      System.Globalization.CultureInfo.InvariantCulture, out t)))
            box = String.Join(" × ", p.Select(x => Core.Types.MadeUnits.Box(double.Parse(x, System.Globalization.CultureInfo.InvariantCulture))).ToArray());
        String lp = ""; try { lp = String.IsNullOrEmpty(lays) ? "" : WhatIsIt.RowValue(lays).Split('·')[0].Trim(); }
                            catch { lp = lays ?? ""; }
        return Core.HardCardLaw.What(box, gtxt, lp);
    }

    void HardProjectVariants() {
        var keys = ProjectVariantKeys();
        var rows = new List<KeyValuePair<string, string>>();    // Key → variant (no Key → "—")
        foreach (String vk in keys) {
            String codeTxt; try { codeTxt = VariantCode.Of(_def, vk); } catch { codeTxt = null; }
            // A variant with no code sorts under "—".
            rows.Add(new KeyValuePair<string, string>(String.IsNullOrEmpty(codeTxt) ? "—" : codeTxt, vk));
        }
        var body = new StackPanel();
        // Ordinal order by code, so the rows do not reorder with the culture.
        foreach (var r in rows.OrderBy(x => x.Key, StringComparer.Ordinal)) {
            String key = r.Value;      // opening a variant's row opens its card
            var rc = CFrame.LedgerRow(body, "v:" + key, r.Key, CFrame.Words(VariantLedgerLine(key), true, "HnInk"), () => {
                if (SheetRequested != null) { try { SheetRequested(_def, key); } catch (Exception e) { Fault.Note("CardSheetWindow — the Variant Card did not open", e); } } });
            rc.Label.FontFamily = Hn.CodeFont; rc.Label.Foreground = B("HnSelInk");
        }
        if (rows.Count == 0) CFrame.LedgerText(body, "No variants on this project yet. ＋ New Variant in Project Items makes one on its card.");
        RefBody.Children.Add(CFrame.LedgerGroup("Its Variants", HardCardLaw.VariantsSub(keys.Count), body, false));
    }
    internal void HpOpen(String door) { if (_hpBody != null) _hpBody.Open(door); }
    internal String HpDoorOpen { get { return _hpBody == null ? null : _hpBody.Door; } }

    /// <summary>The FRAME's head for ②: a category chip replaces the "This project's own copy."
    /// words; the library state beside the title when the copy differs (its Update From the Library
    /// verb); the project's verbs (Delete from the project / Show in the library / Take the library's
    /// version / Add to my library) under MORE ▾ beside the one SEARCH.</summary>
    void HardProjectHead() {
        if (!HardProjectFrame || FrameHeadHost == null) return;
        try {
            Title = "Hardscape Card";
            // the own-copy line goes
            for (int i = FrameHeadHost.Children.Count - 1; i >= 0; i--) {
                var tb = FrameHeadHost.Children[i] as TextBlock;
                if (tb != null && (tb.Text ?? "").StartsWith("This project's own copy", StringComparison.Ordinal))
                    FrameHeadHost.Children.RemoveAt(i);
            }
            String mat, fin; _cProps.TryGetValue("material", out mat); _cProps.TryGetValue("finish", out fin);
            var ch = Hn.Chip(this, ShelfPath(), false);
            ch.Margin = new Thickness(10, 0, 0, 0);
            FrameHeadHost.Children.Add(ch);                                    // its shelf AS its name
            int ad = 0; bool inLib = true;
            try { inLib = Db.BlockIdExists(_def.Id); if (inLib) ad = Db.DiffWithLibrary(_def.Id).Count; }
            catch (Exception e) { Fault.Note("CardSheetWindow — the library was not compared", e); }
            // The update verb shows only when the piece is in the library and differs from it.
            var lst = CFrame.LibraryState(inLib && ad > 0, () => {                                 // the UPDATE FROM THE LIBRARY verb on the dirty side
                try {
                    int done = UpdateFromLibraryWindow.Offer(this, new [] { _def.Id }, id => _def.Name);
                    if (done == 0) { CardSay("Nothing was updated — you left it as it was.", false); return; }
                    // After an update the card is read again from the store, and the colour cache
                    // is dropped so it rebuilds.
                    _cardLoaded = false; _hpColours = null;     // the library's numbers replaced the project's copy — re-read and light the frame
                    ApplyCardMode();
                    if (_onChanged != null) { try { _onChanged(_def.Id); } catch { } }
                } catch (Exception e) { Fault.Note("CardSheetWindow — Update From the Library did not run", e); CardSay("Could not update it: " + e.Message, true); }
            });
            if (lst != null) lst.Margin = new Thickness(10, 0, 0, 0);
            // A piece that is not in the library counts as "same", so the library state is not
            // shown for it.
            _hpSame = !inLib || ad <= 0;
            if (!_hpSame) FrameHeadHost.Children.Add(lst);
            // SEARCH is its own named verb on the right; MORE ▾ holds the
            // cross-tier actions (take off / see it in the library / take the library's copy
            // / add to my library).
            var verbs = new [] { DeleteBtn, LibBtn, TakeLibBtn, AddLibBtn };
            var more = new ContextMenu();
            foreach (var ob in verbs) {
                if (ob == null) continue; var btn = ob;
                // Each menu item copies its button's caption and enabled state and raises that
                // button's own click, so the existing handlers run unchanged.
                var mi = new MenuItem { Header = btn.Content as string, IsEnabled = btn.IsEnabled, ToolTip = btn.ToolTip };
                mi.Click += (s, e) => btn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, btn));
                more.Items.Add(mi);
            }
            foreach (var ob in new UIElement[] { DeleteBtn, LibBtn, TakeLibBtn, AddLibBtn, LikeBtn, ChangeVarBtn, ImgSearchBtn, EditBtn })
                if (ob != null) ob.Visibility = Visibility.Collapsed;            // MORE holds the rest
            // Made once and added to the top verbs once; later builds only refresh the menu and
            // make them visible again.
            if (_hpSearch == null) {
                _hpSearch = new Button { Content = "Search ↗",
                    ToolTip = "Search the web for " + _def.Name + " (the maker's pages, its photos)." };
                _hpMore = new Button { Content = "More ▾", ToolTip = "Take Off the Project, Show in the Library, Take the Library's Version, Add to My Library…" };
                foreach (var hb in new [] { _hpSearch, _hpMore })
                    try { hb.Style = (Style)FindResource("HnToolBtn"); } catch { }
                _hpSearch.Click += (s, e) => Google_Click(null, null);
                _hpMore.Click += (s, e) => { if (_hpMore.ContextMenu != null) { _hpMore.ContextMenu.PlacementTarget = _hpMore;
                                                  _hpMore.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                                                  _hpMore.ContextMenu.IsOpen = true; } };
                TopVerbs.Children.Add(_hpSearch);
                TopVerbs.Children.Add(_hpMore);
            }
            _hpMore.ContextMenu = more;
            _hpSearch.Visibility = Visibility.Visible;
            _hpMore.Visibility = Visibility.Visible;
        } catch (Exception e) { Fault.Note("CardSheetWindow — ②'s head was not put on the frame", e); }
    }

    string ShelfPath() { return (CatText == null ? "" : CatText.Text ?? "").Replace(" › ", " ▸ "); }

    /// <summary>The foot for ②: "Save · Cancel", the unit beside the verbs, and the plain
    /// "✓ same as the library" note when the copy equals it.</summary>
    void HardProjectFoot() {
        try {
            int vc = ProjectVariantKeys().Count;
            // The foot note is set only while the card is clean, so it never covers a save or
            // error message.
            if (!CardDirty) CardSay(Core.HardCardLaw.ProjectFoot(vc) + (HpSameAsLibrary() ? " · ✓ same as the library" : ""), false);
            if (CloseBtn != null) CloseBtn.Content = "Cancel";
            if (FillBtn != null) FillBtn.Content = "Save";
            if (_hpUnit == null && CloseBtn != null && CloseBtn.Parent is Panel) {
                var par = (Panel)CloseBtn.Parent;
                _hpUnit = new Border { Height = 20, Padding = new Thickness(7, 0, 7, 0), Margin = new Thickness(0, 0, 10, 0),
                                       VerticalAlignment = VerticalAlignment.Center, Background = B("HnSunken"),
                                       BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                                       Child = new TextBlock { FontSize = 11, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center } };
                // Put straight before Cancel, inside Cancel's own panel.
                par.Children.Insert(par.Children.IndexOf(CloseBtn), _hpUnit);
            }
            if (_hpUnit != null) { ((TextBlock)_hpUnit.Child).Text = MadeUnits.Word(); _hpUnit.Visibility = Visibility.Visible; }
        } catch (Exception e) { Fault.Note("CardSheetWindow — ②'s foot was not set", e); }
    }
    /// <summary>True when the copy equals the current library block.</summary>
    bool HpSameAsLibrary() {
        // A failed comparison counts as different, so "same" is never claimed without a check.
        try { return Db.BlockIdExists(_def.Id) && Db.DiffWithLibrary(_def.Id).Count == 0; } catch (Exception e) { Fault.Note("CardSheetWindow — the library was not compared", e); return false; }
    }
    void HardProjectSaveInto(Dictionary<string, string> vals) {
        if (!HardProjectFrame) return;
        foreach (var k in new[] { "material", "manufacturer", "finish", "install_notes" })
        { string v; _cProps.TryGetValue(k, out v); vals[k] = v ?? ""; }
        vals["colours"] = HpColours().Count == 0 ? "" : ItemColours.Write(HpColours());
    }

    // ════════════════════════════════════════════════════════════════════════════════════
    //  ②'s VARIANT CARD — a variant opened inside the project, mirroring the library's
    //  Variant Sheet. Its draft is dirty when this job's naming, this job's grid of shares,
    //  its Lays As or the variant's own rows moved off what was loaded.
    // ════════════════════════════════════════════════════════════════════════════════════
    internal Boolean HardVariantFrame { get { return HardFrame && !IsCardMode
                                               && (HardDoor == Core.HardCardLaw.Door.Variant || HardDoor == Core.HardCardLaw.Door.Placed); } }
    internal String HvDoorOpen { get { return _hvDoor; } }
    /// <summary>Opens another door of ②'s VARIANT CARD: the naming pill closes, the door's
    /// key is lit on the next build and the body is rebuilt.</summary>
    internal void HvOpen(String door) {
        _hvDoor = door;
        // Closing the naming pill puts back what it hid.
        _hvNewOpen = false;        // leaving the naming pill puts back what it hid
        // The lit key carries through a body build that sets no light of its own.
        CFrame.LitNext(door);      // the key holds through a body build that sets no Light
        BuildRefBody();
    }

    VariantChoices HvChoices() {
        if (_hvChoices == null) _hvChoices = VariantChoices.Load(_def.Id); return _hvChoices; }
    /// <summary>
    /// Before a draft exists, the key comes from the loaded variant key.
    /// </summary>
    String HvKey() { return _hv == null ? (_variantKey ?? "") : _hv.Key(); }
    /// <summary>The name the variant is to carry in ②: a non-blank entry differing from the
    /// piece's name, ordinal (surrounding spaces disregarded).</summary>
    Boolean HvNameChanged {
        // Blank or whitespace-only names count as unchanged; the compare is ordinal on the trimmed
        // entry.
        get { return !String.IsNullOrEmpty(_hvName) && _hvName.Trim().Length > 0
                && !String.Equals(_hvName.Trim(), _def.Name ?? "", StringComparison.Ordinal); } }
    /// <summary>This variant's Lays As value as it stands in the project's variants table —
    /// read lazily; "" when it has none.</summary>
    String HvLaysKept() {
        if (_hvLaysKept != null) return _hvLaysKept;
        try { String outK; var dicK = Db.VariantValsOf(_def.Id, _variantKey ?? "", out outK);
              // The value is cached, and "" is cached too, so a variant with no Lays As is not
              // read again.
              _hvLaysKept = dicK != null && dicK.TryGetValue("lays_as", out _hvLaysKept) ? _hvLaysKept ?? "" : ""; }
        catch (Exception e) { Fault.Note("CardSheetWindow — the variant's Lays As was not read", e); _hvLaysKept = ""; }
        return _hvLaysKept; }
    /// <summary>The Lays As pick differs (case-insensitive) from the variant's kept value.</summary>
    Boolean HvLaysChanged { get { return _hvLays != null && !String.Equals(_hvLays, HvLaysKept(), StringComparison.OrdinalIgnoreCase); } }
    /// <summary>The grid differs from the shares the variant held when the card opened.</summary>
    Boolean HvSharesChanged {
        get { if (_hvShares == null) return false;
              var kept = HvKeptShares();
              // A count difference, a missing key or a different number each make the grid count
              // as changed.
              return _hvShares.Count != kept.Count
                  || _hvShares.Any(kv => { int qn; return !kept.TryGetValue(kv.Key, out qn) || qn != kv.Value; }); } }
    /// <summary>The draft moved off what was loaded — this job's naming, this job's grid, the Lays As, or the variant's own rows.</summary>
    internal Boolean HvDirty { get { return HvNameChanged || HvSharesChanged || HvLaysChanged || (_hv != null && !_hv.Unchanged()); } }
}

}
