using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace LandscapeSuite.UI
{
    // The card sheet's making form: a new variant (from nothing or like another) or a change of
    // the one open, its draft, where it began, and the words the close guard and the foot use.
    public partial class CardSheetWindow
    {
        /// <summary>A variant is being made or changed: the draft is open.</summary>
        private bool Making { get { return _draft != null; } }

        /// <summary>Opens the making form on a new variant, empty or like another.</summary>
        private void StartNew(string likeKey)
        {
            if (_def == null) return;
            PrepareNew(likeKey);
            EnterMaking();
        }

        /// <summary>The draft of a new variant, empty or copied from another, with its hatches and
        /// build-up; the window's chrome is left as it is.</summary>
        private void PrepareNew(string likeKey)
        {
            if (_def == null) return;
            _choices = VariantChoices.Load(_def.Id);
            _draft = string.IsNullOrEmpty(likeKey) ? VariantDraft.New(_choices.Colours) : VariantDraft.Like(likeKey, _choices.Colours);
            _draft.Choices = _choices;
            _orig = null;
            _declared = ReadDeclared();
            _mkHatch = new Dictionary<int, AllocatedHatch>();
            _mkLayers = new List<BuildUpLayer>();
            if (!string.IsNullOrEmpty(likeKey))
            {
                _draft.LoadPack(PackOf(likeKey));
                // The copy takes its model's hatches and build-up, as its own to change.
                _mkHatch = VariantDraws.HatchesOf(_def.Id, likeKey);
                try { foreach (var b in Db.GetVariantBuildUps(_def.Id, likeKey)) if (b != null && b.Layers != null) _mkLayers.AddRange(b.Layers); }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the model's build-up was not read", ex); }
            }
            _mkPlacedQ = 0; _mkPlacedU = "";
            MakingBegins(likeKey);
            _active = _draft.FirstOpen();
        }

        /// <summary>Opens the making form on the open variant, at one of its facts.</summary>
        private void StartChange(string fact) { StartChange(fact, null, true); }

        /// <summary>A change of the open variant: the draft begins from <paramref name="from"/> when
        /// given (the hardscape card's unsaved draft), else from the variant as stored. The form
        /// is shown only when <paramref name="show"/>; a save that follows at once leaves it hidden.</summary>
        private void StartChange(string fact, VariantDraft from, bool show)
        {
            if (_def == null || string.IsNullOrEmpty(_variantKey)) return;
            try
            {
                _choices = VariantChoices.Load(_def.Id);
                _orig = VariantDraft.Change(_variantKey, _choices.Colours);
                _orig.Choices = _choices;
                _orig.LoadPack(PackOf(_variantKey));
                _draft = from ?? VariantDraft.Change(_variantKey, _choices.Colours);
                _draft.Choices = _choices;
                if (from == null) _draft.LoadPack(PackOf(_variantKey));
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the change did not open", ex);
                _draft = null; _orig = null;
                CardSay("The change did not open: " + ex.Message, true);
                return;
            }
            _declared = ReadDeclared();
            _mkHatch = new Dictionary<int, AllocatedHatch>();
            try { foreach (var h in Db.GetBlockHatches(_def.Id, _variantKey)) if (h != null) _mkHatch[h.Slot] = h; }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's hatches were not read", ex); }
            _mkLayers = new List<BuildUpLayer>();
            // How much of it is placed, for the rename question.
            var placed = VariantPlaced(_def, _variantKey);
            _mkPlacedQ = placed == null ? 0 : placed.Item1;
            _mkPlacedU = placed == null ? "" : placed.Item2 ?? "";
            MakingBegins(_variantKey);
            // The start is the variant as stored, so a draft handed on keeps its changes as changes.
            _mkStart = _orig.Snapshot();
            _active = string.IsNullOrEmpty(fact) ? _draft.FirstOpen() : fact;
            if (show) EnterMaking();
        }

        // What every making begins with: where it came from, its start to compare with, nothing said.
        private void MakingBegins(string from)
        {
            _mkFrom = from;
            _mkStart = _draft.Snapshot();
            _mkHatchStart = VariantDraft.HatchSigs(_mkHatch);
            _mkL = _mkW = _mkT = "";
            _mkRole = -1;
            _mkSizeOpen = false;
            _mkSaid = null; _mkSaidBad = false;
            _mkPending = false;
            _mkLayersAfter = false;
            _part = null;
            _mkPickTop = true;
        }

        /// <summary>Shows the making form: its chrome, then its body.</summary>
        private void EnterMaking()
        {
            if (!Making) return;
            MakingChrome();
            BuildRefBody();
        }

        /// <summary>The window while a variant is made: the verbs that act on a stored card step
        /// aside (kept to come back), the title and chip say what is being made.</summary>
        private void MakingChrome()
        {
            if (!Making) return;
            if (DeleteBtn != null) { if (_mkDelVis == null) _mkDelVis = DeleteBtn.Visibility; DeleteBtn.Visibility = Visibility.Collapsed; }
            if (LibBtn != null) { if (_mkLibVis == null) _mkLibVis = LibBtn.Visibility; LibBtn.Visibility = Visibility.Collapsed; }
            if (TakeLibBtn != null) { if (_mkTakeVis == null) _mkTakeVis = TakeLibBtn.Visibility; TakeLibBtn.Visibility = Visibility.Collapsed; }
            if (LikeBtn != null) LikeBtn.Visibility = Visibility.Collapsed;
            if (ChangeVarBtn != null) ChangeVarBtn.Visibility = Visibility.Collapsed;
            string name = _def == null ? "" : _def.Name ?? "";
            Title = (_draft.IsNew ? "New Variant of " : "Change ") + name
                + (_draft.IsNew && !string.IsNullOrEmpty(_draft.LikeKey) ? "  ·  like " + CodeOfVariant(_draft.LikeKey) : "");
            if (VariantChipBox != null && VariantChip != null)
            {
                VariantChip.Text = _draft.IsNew ? "new variant" : "changing " + CodeOfVariant(_draft.EditKey);
                VariantChipBox.Visibility = Visibility.Visible;
            }
            if (CloseBtn != null) CloseBtn.Content = "Cancel";
            if (SheetTab != null) ShowGroup(SheetTab);
        }

        /// <summary>Leaves the making form for the card it came from (or the variant it made):
        /// the verbs come back, the tabs follow what the card now is, and the card is built again.</summary>
        private void LeaveMaking()
        {
            _draft = null;
            _orig = null;
            _mkPending = false;
            _mkSizeOpen = false;
            _mkL = _mkW = _mkT = "";
            _mkRole = -1;
            _mkStart = null;
            _mkHatchStart = null;
            _mkHatch = new Dictionary<int, AllocatedHatch>();
            _mkLayers = new List<BuildUpLayer>();
            _mkSaid = null; _mkSaidBad = false;
            _part = null;
            if (DeleteBtn != null && _mkDelVis != null) DeleteBtn.Visibility = _mkDelVis.Value;
            if (LibBtn != null && _mkLibVis != null) LibBtn.Visibility = _mkLibVis.Value;
            if (TakeLibBtn != null && _mkTakeVis != null) TakeLibBtn.Visibility = _mkTakeVis.Value;
            _mkDelVis = _mkLibVis = _mkTakeVis = null;
            if (CloseBtn != null) CloseBtn.Content = "Close";
            try
            {
                if (VariantsTab != null) VariantsTab.Visibility = IsRaw ? Visibility.Visible : Visibility.Collapsed;
                if (VarPropsTab != null) VarPropsTab.Visibility = IsRaw ? Visibility.Collapsed : Visibility.Visible;
                if (HatchTab != null) HatchTab.Visibility = IsRaw ? Visibility.Collapsed : Visibility.Visible;
                if (IsRaw) { if (VariantChipBox != null) VariantChipBox.Visibility = Visibility.Collapsed; BuildVariantsList(); }
                else ShowVariantChip();
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the card's tabs after making", ex); }
            ApplyCardMode();
        }

        /// <summary>Cancel on the making form: the draft goes, the card is as it was.</summary>
        private void CancelMaking()
        {
            if (!Making) return;
            bool fresh = _draft.IsNew;
            LeaveMaking();
            CardSay(fresh ? "No variant was added." : "Nothing was changed.", false);
        }

        /// <summary>A size typed into the new-size row and not yet added.</summary>
        private bool MkTyped
        {
            get { return !string.IsNullOrWhiteSpace(_mkL) || !string.IsNullOrWhiteSpace(_mkW) || !string.IsNullOrWhiteSpace(_mkT); }
        }

        /// <summary>What the making form holds that is not saved: its choices, a typed size, and the
        /// hatches moved since it began.</summary>
        private List<string> MakingChanges()
        {
            var names = new List<string>();
            if (!Making) return names;
            names.AddRange(_draft.Unsaved(_mkStart, MkTyped ? VariantDraft.TypedSizeWords(_mkL, _mkW, _mkT) : null));
            foreach (int slot in VariantDraft.HatchSlotsMoved(_mkHatchStart, _mkHatch))
            {
                string w = SlotWord(slot);
                if (!names.Contains(w)) names.Add(w);
            }
            return names;
        }

        /// <summary>The close guard's sentence while making; the usual one otherwise.</summary>
        private string MakingCloseSentence(int n)
        {
            if (!Making) return null;
            return VariantDraft.CloseSentence(_draft.IsNew ? "This New Variant" : "This Change", n);
        }

        /// <summary>The close guard's save word while making; the usual one otherwise.</summary>
        private string MakingSaveWord()
        {
            if (!Making) return null;
            return _draft.IsNew ? "Add Variant" : "Save Changes";
        }

        /// <summary>The rules the draft is checked by, against the catalogue as last read.</summary>
        private List<VariantRule> MkRules()
        {
            if (!Making) return new List<VariantRule>();
            return _draft.Rules(_choices, _declared, CodeOfVariant, MkCode());
        }

        /// <summary>The code the draft's variant would take.</summary>
        private string MkCode()
        {
            if (!Making) return "";
            string key = _draft.Key();
            return string.IsNullOrEmpty(key) ? "" : CodeOfVariant(key);
        }

        /// <summary>The variant keys this item's catalogue declares; none when it cannot be read.</summary>
        private List<string> ReadDeclared()
        {
            if (_def == null) return new List<string>();
            try { return Db.GetDeclaredVariants(_def.Id) ?? new List<string>(); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the declared variants were not read", ex); return new List<string>(); }
        }

        /// <summary>A variant's code, as its tag prints it; the key itself when no code comes.</summary>
        private string CodeOfVariant(string variantKey)
        {
            if (string.IsNullOrEmpty(variantKey)) return "";
            try { string c = VariantCode.Of(_def, variantKey); return string.IsNullOrEmpty(c) ? variantKey : c; }
            catch (Exception ex) { Fault.Note("CardSheetWindow — a variant's code", ex); return variantKey; }
        }

        /// <summary>Picks a value for one of the draft's choices; the form moves on to the next open one.</summary>
        private void Pick(string fact, string value)
        {
            if (!Making) return;
            string prev = _active;
            _active = _draft.Pick(fact, value);
            if (_active != prev) _mkPickTop = true;
            _mkSizeOpen = MkTyped;
            _mkSaid = null; _mkSaidBad = false;
            BuildRefBody();
        }

        /// <summary>Picks a size for one role of a set.</summary>
        private void PickRole(int role, string label)
        {
            if (!Making) return;
            string prev = _active;
            _active = _draft.PickRole(role, label);
            if (_active != prev) _mkPickTop = true;
            _mkRole = -1;
            _mkSizeOpen = MkTyped;
            _mkSaid = null; _mkSaidBad = false;
            BuildRefBody();
        }

        /// <summary>Opens one of the form's choices.</summary>
        private void OpenChip(string fact)
        {
            if (!Making) return;
            _active = fact;
            _mkPickTop = true;
            BuildRefBody();
        }

        /// <summary>A set's sizes: one row per role, each with this project's sizes to pick from.</summary>
        private void MkSetSizePick(StackPanel host)
        {
            var roles = _draft.RoleParts();
            string[] names = SizeSets.Roles(_draft.Set);
            host.Children.Add(Q("Its sizes: " + _draft.Pat + " lays " + names.Length + " sizes, one for each of its parts."));
            var opts = _choices.Sizes.ToList();
            double biggest = opts.Count == 0 ? 1 : opts.Max(o => Math.Max(o.L, o.W));
            var face = _mkPres ? MkFace() : Hex("#555555");
            int open = _draft.FirstOpenRole();
            for (int r = 0; r < names.Length; r++)
            {
                int role = r;
                string now = r < roles.Count ? roles[r] : "";
                host.Children.Add(new TextBlock
                {
                    Text = names[r] + (string.IsNullOrEmpty(now) ? " · choose" : " · " + now), FontSize = 11,
                    FontWeight = FontWeights.SemiBold, Foreground = r == open ? B("HnAmber") : B("HnInk2"),
                    Margin = new Thickness(0, r == 0 ? 0 : 6, 0, 3)
                });
                var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5 };
                foreach (var o in opts)
                {
                    var oo = o;
                    grid.Children.Add(MkTile(VariantPics.Size(o.L, o.W, biggest, face, B("HnShot"), 96, 40),
                        MadeUnits.SizeWord(o.Label), o.Src, SameSize(o.Label, now), o.Tiny ? "amber" : null,
                        () => PickRole(role, oo.Label)));
                }
                var add = MkTile(null, "＋ New Size", "one this project adds", _mkSizeOpen && _mkRole == role, null,
                    () => { bool was = _mkSizeOpen && _mkRole == role; _mkSizeOpen = !was; _mkRole = was ? -1 : role; BuildRefBody(); }, true);
                add.MinHeight = 60;
                grid.Children.Add(add);
                host.Children.Add(grid);
                if (_mkSizeOpen && _mkRole == role) host.Children.Add(NewSizeRow());
            }
        }

        /// <summary>The pack's New Size tile: opens the size row with the pack's width in it, so only
        /// a length is left to type; a second press closes it.</summary>
        private void PickPackLength(double width)
        {
            if (!Making) return;
            _mkSizeOpen = !_mkSizeOpen;
            if (_mkSizeOpen && width > 0 && string.IsNullOrWhiteSpace(_mkW)) _mkW = VariantRules.N(width);
            BuildRefBody();
        }

        /// <summary>The face the form's tiles are drawn in: the draft's colour, or the first of a mix;
        /// grey while none is chosen.</summary>
        private Brush MkFace()
        {
            if (!Making) return Hex("#555555");
            string id = _draft.Mix ? _draft.Ticked.FirstOrDefault() : _draft.One;
            var c = _draft.Colours.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            return c == null || string.IsNullOrEmpty(c.Hex) ? Hex("#555555") : Hex(c.Hex);
        }
    }
}
