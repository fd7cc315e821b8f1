/*
 * Builds the reference body of the card sheet as ledger groups: This Variant, How It Lays and How
 * It Draws. Each group is a StackPanel of CFrame.LedgerRow entries with HvGuide text, and the
 * panel is appended to RefBody. Draft state (_hvShares, _hvLays) takes precedence over stored
 * values, which are read lazily from Db and, for colour shares, cached in _hvKept. Reads from Db,
 * LaySource, TileRoom and the hatch library are wrapped in try/catch; a failure is logged through
 * Fault.Note and replaced by an empty or false value, so the ledger still builds. HvDoorBody
 * switches on _hvDoor to draw the door a row opened, and HvLaysAs changes the Lays As draft and
 * rebuilds the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using MadeUnits = LandscapeSuite.Core.Types.MadeUnits;
using SiteFacts = LandscapeSuite.Core.SiteUse.SiteFacts;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// ③'s ledger: This Variant, How It Lays, How It Draws, and the door each row opens.
    /// </summary>
    public partial class CardSheetWindow
    {
        // ---- This Variant ----

        private void HvThisVariant(string vd, string va, string vf, List<ItemColour> mine,
            Dictionary<string, int> shares, bool sized, double l, double w, double t)
        {
            // Rows are collected here, then wrapped once in the This Variant group at the end of
            // the method.
            var body = new StackPanel();
            string unit = MadeUnits.Word();
            bool isSet = SizeSets.IsSet(vd);
            string sizeWords = HvSizeWords(vd, l, w, t, sized, false);
            // When sized, the row shows the size words with the unit as sub text, except for a
            // size set, whose sub text is null.
            CFrame.LedgerRow(body, "size", "Size",
                sized ? HvVal("#" + sizeWords, isSet ? null : "~ " + unit) : HvVal("~not set yet"),
                () => HvOpen("size"), HvDot("size"));
            // The guide names the whole set for a set size, but the one slab's length × width
            // otherwise.
            HvGuide("size", "Size", sized
                ? (isSet ? "lit: the set, " + sizeWords + ", in the picture."
                         : "lit: the one slab, " + MadeUnits.Box(l) + " × " + MadeUnits.Box(w) + ", in the picture.")
                : "No size yet.");

            (Db.ItemProps(_def.Id) ?? new Dictionary<string, string>()).TryGetValue("finish", out string finish);
            // If ItemProps returns null, an empty dictionary is used and TryGetValue leaves finish
            // null. An empty vf gives an empty finishWord, which both the row and the guide read
            // as "not set".
            string finishWord = string.IsNullOrEmpty(vf) ? "" : HardCardLaw.TileWord(vf, HardCardLaw.ComesIn(finish));
            CFrame.LedgerRow(body, "fin", "Finish", HvVal(finishWord.Length == 0 ? "~not set yet" : finishWord),
                () => HvOpen("fin"), HvDot("fin"));
            HvGuide("fin", "Finish", finishWord.Length == 0 ? "No finish yet." : "lit: " + finishWord + ", the face every slab shows.");

            var colours = HvVal();
            // An empty colour list still yields a row, showing "none yet".
            if (mine.Count == 0)
                colours.Children.Add(CFrame.Words("none yet", false, "HnInk2"));
            for (int i = 0; i < mine.Count; i++)
            {
                var c = mine[i];
                // A dot separator goes before the second and each later colour, never before the
                // first.
                if (i > 0)
                    colours.Children.Add(new TextBlock { Text = "·", FontSize = 13, Foreground = B("HnInk3"),
                        Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                colours.Children.Add(HvSwatch(c.Hex, 11));
                colours.Children.Add(CFrame.Words(c.Name, false, "HnInk"));
                // A colour missing from the shares map gets 0, so its percentage is hidden.
                // Percentages show only for mixes of more than one colour.
                int share = HvShareOf(shares, c.Id);
                if (mine.Count > 1 && share > 0)
                    colours.Children.Add(CFrame.Words(" " + share + " %", true, "HnInk"));
            }
            // The dot prefers the "col" flag and falls back to the "shares" flag when HvDot("col")
            // is null.
            CFrame.LedgerRow(body, "colour", "Colour", colours, () => HvOpen("colour"), HvDot("col") ?? HvDot("shares"));
            // A single colour is passed with share 100. For example, red 60 and grey 40 pass
            // (red,60),(grey,40) and end ", tile by tile."; grey alone passes (grey,100) and ends
            // ", every slab."
            HvGuide("colour", "Colour", "lit: " + HardCardLaw.ColourWords(mine.Select(c =>
                    new KeyValuePair<string, int>(c.Name, mine.Count > 1 ? HvShareOf(shares, c.Id) : 100)).ToList())
                + (mine.Count > 1 ? ", tile by tile." : ", every slab."));

            string usedFor = HvAppWord(va);
            // A null va is looked up as ""; a null group leaves the Used For value without sub
            // text.
            var group = WhatIsIt.GroupOf(va ?? "");
            CFrame.LedgerRow(body, "use", "Used For",
                usedFor.Length == 0 ? HvVal("~not set yet") : HvVal(usedFor, group == null ? null : "~ · " + group.Short),
                () => HvOpen("use"), HvDot("app"));
            HvGuide("use", "Used For", (usedFor.Length == 0 ? "Nothing yet" : HardCardLaw.UsedForWords(va))
                + ": what the schedule groups it under.");

            // Access and kerb rows join the same body, so they sit inside This Variant after Used
            // For.
            AccessRows(body);
            KerbRows(body);
            // The group's subtitle repeats the size words only when the variant is sized.
            RefBody.Children.Add(CFrame.LedgerGroup("This Variant",
                sized ? HvSizeWords(vd, l, w, t, sized, false) : "", body, false, null));
        }

        // ---- the mix's shares ----

        private Dictionary<string, int> HvShares(List<ItemColour> mine)
        {
            // An unsaved draft wins over the stored shares. The draft is copied into a new
            // case-insensitive dictionary, so callers can change the result without touching
            // _hvShares.
            if (_hvShares == null) return HvKeptShares();
            return new Dictionary<string, int>(_hvShares, StringComparer.OrdinalIgnoreCase);
        }

        private Dictionary<string, int> HvKeptShares()
        {
            // Stored shares are read once and cached in _hvKept, including the empty result of a
            // failed read, so later calls don't read Db again while _hvKept is set.
            if (_hvKept != null) return _hvKept;
            try
            {
                // A null variant key is read as ""; the third output of VariantValsOf is
                // discarded.
                var vals = Db.VariantValsOf(_def.Id, _variantKey ?? "", out _);
                // The packed "colour_shares" value is decoded by ReadShares. With no value or no
                // key, the result is an empty case-insensitive map.
                _hvKept = vals != null && vals.TryGetValue("colour_shares", out var packed)
                    ? HardCardLaw.ReadShares(packed)
                    : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and an empty map is cached instead of rethrowing.
                Fault.Note("CardSheetWindow — the mix's shares were not read", ex);
                _hvKept = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            }
            return _hvKept;
        }

        private static int HvShareOf(Dictionary<string, int> shares, string id)
        {
            // Returns 0 for a null map, a null id or an id with no entry; callers treat 0 as "no
            // share to show".
            if (shares == null || id == null || !shares.TryGetValue(id, out var share)) return 0;
            return share;
        }

        // ---- How It Lays ----

        private void HvHowItLays(string vp, double l, double w)
        {
            var body = new StackPanel();
            var buildUps = HvBuildUps();
            LayFacts facts = null;
            // facts stays null if the read fails, and the Pattern guide then leaves out the bond
            // wording.
            try { facts = LaySource.For(_def.Id, _variantKey ?? ""); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's lay was not read", ex); }

            CFrame.LedgerRow(body, "pat", "Pattern", HvVal(string.IsNullOrEmpty(vp) ? "~not set yet" : vp),
                () => HvOpen("pat"), HvDot("pat"));
            // For example, vp "Herringbone" with a Herring bond gives "lit: herringbone, slabs at
            // right angles, in a zigzag."
            HvGuide("pat", "Pattern", string.IsNullOrEmpty(vp) ? "No laying pattern yet."
                : "lit: " + vp.ToLowerInvariant() + (facts != null && facts.Spec != null ? ", " + HvBondLine(facts.Spec.Bond) : "") + ".");

            // Only the first build-up is shown in the ledger.
            var first = buildUps.Count > 0 ? buildUps[0] : null;
            HvBuildUpWords(first, out string head, out string layers, out string water);
            // The Build-Up row has no dot, unlike the other rows of this group.
            CFrame.LedgerRow(body, "base", "Build-Up", first == null ? HvVal("~none yet") : HvBuildUpVal(head),
                () => HvOpen("base"), null);
            // The layers note and the water note appear only when a build-up exists; the water
            // note is passed true.
            if (first != null)
            {
                CFrame.LedgerNote(body, "base", layers, false);
                CFrame.LedgerNote(body, "base", water, true);
            }
            HvGuide("base", "Build-Up", first == null ? "No build-up yet." : "lit: " + head + ", drawn in the Section.");
            RefBody.Children.Add(CFrame.LedgerGroup("How It Lays",
                HardCardLaw.LaysSubLedger(vp, first == null ? "" : first.Name), body, false, null));
        }

        private StackPanel HvBuildUpVal(string head)
        {
            var val = HvVal();
            // head is split on " · "; each part becomes its own block, with a dot separator
            // between parts.
            string[] parts = head.Split(new[] { " · " }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    val.Children.Add(new TextBlock { Text = "·", FontSize = 13, Foreground = B("HnInk3"),
                        Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                string part = parts[i];
                int space = part.IndexOf(' ');
                // A part that starts with a digit and has a space after it is split there. For
                // example, "3 layers" becomes a numeric run "3" and a run " layers", coloured
                // HnInk for the second part and HnInk2 otherwise.
                if (space > 0 && char.IsDigit(part[0]))
                {
                    var words = CFrame.Words("", false, "HnInk");
                    words.Inlines.Add(Hn.Number(new Run(part.Substring(0, space))));
                    words.Inlines.Add(new Run(part.Substring(space)) { Foreground = i == 1 ? B("HnInk") : B("HnInk2") });
                    val.Children.Add(words);
                }
                else
                    val.Children.Add(CFrame.Words(part, false, "HnInk"));
            }
            return val;
        }

        private void HvBuildUpWords(VariantBuildUp first, out string head, out string layers, out string water)
        {
            // Defaults stand when there is no build-up or no layer list, so the outputs are never
            // null.
            head = "none yet";
            layers = "";
            water = "";
            if (first == null || first.Layers == null) return;

            // Membranes are left out of the count and the total; negative thicknesses count as 0.
            // For example, layers of 100, 30 and -5 mm give a total of 130.
            var kept = first.Layers.Where(x => x != null && !IsMembrane(x)).ToList();
            double total = kept.Sum(x => Math.Max(0, x.ThicknessMm));
            // A zero total passes an empty thickness text instead of "0".
            head = HardCardLaw.BuildUpHead(first.Name, kept.Count, total > 0 ? MadeUnits.Box(total) : "", MadeUnits.Word());

            Func<string, string, BuildUpMaterial> find;
            // HvLayerNamer also hands back its material lookup, so the names and the sealer test
            // below use the same materials list.
            var word = HvLayerNamer(out find);
            // A layer of zero or negative thickness is listed with an empty thickness text.
            layers = HardCardLaw.LayersLine(kept.Select(x =>
                new KeyValuePair<string, string>(word(x), x.ThicknessMm > 0 ? MadeUnits.Box(x.ThicknessMm) : "")));

            // A sealer is a non-item, non-membrane layer whose material is unknown or does not let
            // water through.
            var sealers = first.Layers
                .Where(x => x != null && !x.IsItem && !IsMembrane(x))
                .Where(x => { var mat = find(x.MaterialId, x.Name); return mat == null || !mat.LetsWater; })
                .Select(word).ToList();
            water = HardCardLaw.WaterLineAll(SiteFacts.Sealer(first.Layers, find), sealers);
            // With exactly one sealer, a "Lets water through: No…" line is replaced by the
            // single-layer line that names that layer.
            if (sealers.Count == 1 && water.StartsWith("Lets water through: No", StringComparison.Ordinal))
                water = HardCardLaw.WaterLine(sealers[0]);
        }

        private Func<BuildUpLayer, string> HvLayerNamer(out Func<string, string, BuildUpMaterial> find)
        {
            List<BuildUpMaterial> mats;
            // Materials are read once per call; on failure the list is empty, so every lookup
            // returns null.
            try { mats = Db.GetBuildUpMaterials() ?? new List<BuildUpMaterial>(); }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the Build-Up Materials were not read", ex);
                mats = new List<BuildUpMaterial>();
            }

            // Looks up by id first, then by trimmed name, ignoring case. The first match wins when
            // names repeat; an empty id and an empty name give null.
            Func<string, string, BuildUpMaterial> lookup = (id, name) =>
            {
                if (!string.IsNullOrEmpty(id))
                {
                    var byId = mats.FirstOrDefault(x => x.Id == id);
                    if (byId != null) return byId;
                }
                string n = (name ?? "").Trim();
                if (n.Length != 0)
                    return mats.FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), n, StringComparison.OrdinalIgnoreCase));
                return null;
            };
            find = lookup;
            return x =>
            {
                // Item layers are never matched against materials; only their own name and
                // function feed LayerWord.
                var mat = x.IsItem ? null : lookup(x.MaterialId, x.Name);
                return HardCardLaw.LayerWord(x.IsItem, x.Name, mat == null ? null : mat.Name, x.Function);
            };
        }

        private static string HvBondLine(LayBond bond)
        {
            switch (bond)
            {
                // Running bonds move each course by a fraction of a slab. DHerring shares
                // Herring's wording, and any bond not listed falls back to its lowercased
                // BondName.
                case LayBond.Run2: return "each course moves half a slab";
                case LayBond.Run3: return "each course moves a third of a slab";
                case LayBond.Run4: return "each course moves a quarter of a slab";
                case LayBond.Stack: return "every joint in line";
                case LayBond.Herring:
                case LayBond.DHerring: return "slabs at right angles, in a zigzag";
                case LayBond.Basket: return "pairs turned square to each other";
                default: return LayPattern.BondName(bond).ToLowerInvariant();
            }
        }

        // ---- How It Draws ----

        private void HvHowItDraws(List<ItemColour> mine, bool sized, double l, double w)
        {
            var body = new StackPanel();
            bool can = false;
            try
            {
                var facts = LaySource.For(_def.Id, _variantKey ?? "");
                // can is false when the lay cannot be read, so the true-size choice is disabled.
                can = facts != null && facts.CanLay;
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's lay was not read", ex); }

            // The dimensions come from HvKey rather than a parameter; the other three parts of the
            // key are discarded.
            CountEngine.SplitVariantKey(HvKey(), out string vDims, out string _, out string _, out string _);
            bool isSet = SizeSets.IsSet(vDims);
            // The draft choice in _hvLays wins over the stored one. Index 0 is tile at true size,
            // 1 is pattern hatch.
            int shown = HardCardLaw.LaysAsShown(HardCardLaw.LaysAsIndex(_hvLays ?? HvLaysKept()), can);
            // The enabled flags {can, true} keep pattern hatch always selectable, while true size
            // is selectable only when the variant can lay. The tooltip then gives the reason it
            // cannot.
            var joined = CFrame.Joined(HardCardLaw.HatchKinds, shown, i => HvLaysAs(i, can),
                new[] { can, true },
                new[] { can ? "Fill an Area starts laying its tiles at true size" : HardCardLaw.NoTrueSizeWhy(sized, isSet, !isSet),
                        "Fill an Area starts as its pattern hatch (Background Hatch, Overlay Hatch)" });
            var laysVal = new StackPanel { Orientation = Orientation.Horizontal };
            laysVal.Children.Add(joined);
            // The reason also shows as trimmed text beside the toggle, only when true size is
            // unavailable.
            if (!can)
                laysVal.Children.Add(new TextBlock { Text = HardCardLaw.NoTrueSizeWhy(sized, isSet, !isSet), FontSize = 11.5,
                    Foreground = B("HnInk3"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis });
            // Lays As has no open action; the toggle itself calls HvLaysAs.
            CFrame.LedgerRow(body, "lays", "Lays As", laysVal, null, HvDot("lays"));
            HvGuide("lays", "Lays As", shown == 0
                ? "lit: tile at true size" + (sized ? ", " + MadeUnits.Box(l) + " × " + MadeUnits.Box(w) : "")
                  + "; Fill an Area starts so, each area keeps the way it was laid."
                : "lit: pattern hatch; Fill an Area starts so"
                  + (can ? "" : " (" + HardCardLaw.NoTrueSizeWhy(sized, isSet, !isSet).ToLowerInvariant() + ")") + ".");

            TileAsk tile = null;
            try { tile = TileRoom.ForVariant(_def.Id, _variantKey); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's tile was not read", ex); }
            // The face counts as present only when the tile ask exists and has an Existing print.
            bool hasFace = tile != null && tile.Existing != null;
            CFrame.LedgerRow(body, "face", "Tile Face", HvVal(HardCardLaw.TileFaceWords(hasFace)), HvTileFace, null);
            HvGuide("face", "Tile Face", hasFace ? "lit: the print on every tile."
                : "a print or inlay drawn once on one tile, then every tile shows it.");

            foreach (int slot in new[] { 0, 1 })
            {
                var hatch = SlotOf(slot);
                // The lambda below picks the hatch through sl, the slot copy of this pass.
                int sl = slot;
                string part = slot == 0 ? "bg" : "ov";
                string label = slot == 0 ? "Background Hatch" : "Overlay Hatch";
                UIElement val;
                // A missing hatch or an empty pattern shows "None".
                if (hatch == null || string.IsNullOrEmpty(hatch.Pattern))
                    val = HvVal("None");
                else
                {
                    string name = HardCardLaw.HatchName(hatch.Pattern, HvHatchName(hatch.Pattern));
                    // The pattern shows as a code chip, and the library name, when found, as sub
                    // text.
                    val = HvVal(HvCodeChip(hatch.Pattern), name.Length == 0 ? null : name);
                }
                CFrame.LedgerRow(body, part, label, val, () => PickHatchInWindow(sl), HvDot(part));
                HvGuide(part, label, hatch == null
                    ? "none: " + (slot == 0 ? "nothing draws under it." : "the Background draws alone.")
                    : "lit: " + hatch.Pattern + " in the Hatch view, as it draws.");
            }

            // Prints As appears only when ShowsPrintsAs allows it for this colour count. It is
            // resolved only for two or more print colours, otherwise the row is empty.
            if (HardCardLaw.ShowsPrintsAs(mine.Count))
            {
                var mix = PrintsColours();
                // Resolve pairs each colour with a print way, using the stored choice or the
                // draft.
                var ways = mix.Count >= 2 ? PrintsAs.Resolve(mix, PrintsStoredOrDraft())
                    : new List<KeyValuePair<ItemColour, string>>();
                var printsVal = HvVal();
                for (int i = 0; i < ways.Count; i++)
                {
                    if (i > 0)
                        printsVal.Children.Add(new TextBlock { Text = "·", FontSize = 13, Foreground = B("HnInk3"),
                            Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                    printsVal.Children.Add(CFrame.Words(ways[i].Key.Name + " → " + PrintsAs.Words(ways[i].Value), false, "HnInk"));
                }
                CFrame.LedgerRow(body, PrintsPart, "Prints As", printsVal, () => HvOpen(PrintsPart), HvDot(PrintsPart));
                HvGuide(PrintsPart, "Prints As", "each colour of the mix on a black-and-white sheet.");
            }

            // The group's subtitle depends only on whether true size is the shown choice.
            RefBody.Children.Add(CFrame.LedgerGroup("How It Draws", HardCardLaw.DrawsSub(shown == 0), body, false, null));
        }

        private string HvHatchName(string pattern)
        {
            try
            {
                // The pattern is matched against library symbols ignoring case; a missing symbol
                // or any exception gives "".
                var symbol = HatchLibrary().FirstOrDefault(x => x != null
                    && string.Equals(x.HatchPattern ?? "", pattern ?? "", StringComparison.OrdinalIgnoreCase));
                return symbol != null ? symbol.Name ?? "" : "";
            }
            catch { return ""; }
        }

        internal void HvLaysAs(int i, bool can)
        {
            // Choosing true size when it cannot lay only shows a message; the draft is left as it
            // was.
            if (i == 0 && !can)
            {
                CardSay("It cannot be laid at true size yet: Size and Pattern decide.", true);
                return;
            }
            int kept = HardCardLaw.LaysAsShown(HardCardLaw.LaysAsIndex(HvLaysKept()), can);
            // Picking the stored choice clears the draft, so no change is left waiting; any other
            // pick is kept as its word.
            _hvLays = i == kept ? null : HardCardLaw.LaysAsWord(i);
            // The body is rebuilt first, then the view switches to Plan for true size or to Hatch.
            BuildRefBody();
            ShowView(i == 0 ? "Plan" : "Hatch");
            // With unsaved changes, the foot is refreshed instead of showing the confirmation
            // message.
            if (HvDirty) { HvFootNow(); return; }
            CardSay(i == 0
                ? "Tile at True Size: Fill an Area starts laying its tiles; each area keeps the way it was laid."
                : "Pattern Hatch: Fill an Area starts as its hatch; each area keeps the way it was laid.", false);
        }

        internal int HvLaysNow
        {
            get
            {
                bool can;
                try
                {
                    // The lay is read anew on every get, so the value follows the current variant;
                    // a failed read counts as cannot lay.
                    var facts = LaySource.For(_def.Id, _variantKey ?? "");
                    can = facts != null && facts.CanLay;
                }
                catch { can = false; }
                return HardCardLaw.LaysAsShown(HardCardLaw.LaysAsIndex(_hvLays ?? HvLaysKept()), can);
            }
        }

        private void HvTileFace()
        {
            try
            {
                var ask = TileRoom.ForVariant(_def.Id, _variantKey);
                // With no tile yet, a fresh ask is made for this block, named after the item.
                if (ask == null)
                    ask = new TileAsk { BlockId = _def.Id, ItemName = _def.Name ?? "" };
                if (string.IsNullOrEmpty(ask.ItemName)) ask.ItemName = _def.Name ?? "";
                // The saved callback sends the result to TileSaved.
                ask.Saved = _ => TileSaved();
                // An ask flagged IsLook needs a size with positive length and width; without one,
                // the door is refused with a message.
                if (ask.IsLook && !(ask.Size != null && ask.Size.L > 0 && ask.Size.W > 0))
                {
                    CardSay("A tile is drawn on the variant's size: Size › gives it one first.", true);
                    return;
                }
                TileDoor(ask);
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the Tile Face door did not open", ex);
                // The error message is shown on the card as well as logged.
                CardSay("The tile did not open: " + ex.Message, true);
            }
        }

        // ---- the doors ----

        private void HvDoorBody(string vd, string va, string vp, string vf, List<ItemColour> mine,
            List<ItemColour> itemColours, bool sized, double l, double w, double t)
        {
            try
            {
                // _hvDoor names the open door; each case draws that door into RefBody.
                switch (_hvDoor)
                {
                    case "size": HvSizeDoor(vd, vp, sized, l, w, t); break;
                    case "fin": HvFinishDoor(vf); break;
                    case "colour": HvColourDoor(mine, itemColours); break;
                    case "use": HvUsedForDoor(va); break;
                    case "usage": HvUsageDoor(); break;
                    case "pat": HvPatternDoor(vp, sized, l, w); break;
                    case "base": HvBuildUpDoor(); break;
                    case PrintsPart: HvPrintsDoor(); break;
                    default:
                        // An unknown door name is cleared and the body rebuilt, so it is drawn
                        // again with no door open.
                        _hvDoor = null;
                        BuildRefBody();
                        break;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — ③'s door did not open", ex);
                // On failure a crumb bar still offers the way back through HvOpen(null), above a
                // hint carrying the error.
                RefBody.Children.Add(CFrame.CrumbBar(_hvDoor ?? "", "", () => HvOpen(null)));
                RefBody.Children.Add(Hn.Hint(this, "This door could not be read: " + ex.Message));
            }
        }

        private void HvDrillFoot()
        {
            const string foot = "Pick a row: the card takes it and the foot says 1 change waiting. ‹ This Variant goes back.";
            const string back = "‹ This Variant";
            var text = new TextBlock { FontSize = 12, Foreground = B("HnInk2"), Margin = new Thickness(4, 2, 4, 0),
                TextWrapping = TextWrapping.Wrap };
            // back must stay a substring of foot; the text is cut around it so only "‹ This
            // Variant" acts as a link.
            int at = foot.IndexOf(back, StringComparison.Ordinal);
            text.Inlines.Add(new Run(foot.Substring(0, at)));
            var link = new Run(back) { Foreground = B("HnLit"), Cursor = Cursors.Hand };
            // Handled stops the click from reaching the elements underneath before the ledger is
            // reopened with no door.
            link.MouseLeftButtonUp += (s, e) => { e.Handled = true; HvOpen(null); };
            text.Inlines.Add(link);
            text.Inlines.Add(new Run(foot.Substring(at + back.Length)));
            RefBody.Children.Add(text);
        }
    }
}
