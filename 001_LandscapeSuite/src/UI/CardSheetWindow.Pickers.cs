/*
 * Builds the card sheet's picker rows for size, Random Length pack, laying pattern, finish and
 * colour, each as a prompt, a grid of tiles and sometimes a note added to a host StackPanel. The
 * tiles read the variant being edited from _draft and the offered values from _choices. Clicking a
 * tile calls Pick, PickPack, PackShare, AddSize or RemoveSize, which change _draft or the
 * project's sizes, reset the _mkSaid/_mkSaidBad message and redraw through BuildRefBody. Typed New
 * Size values live in _mkL, _mkW and _mkT, so they survive each redraw. A Random Length pack's
 * shares are read and written per variant under the "rl_shares" key by PackOf and SavePack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace LandscapeSuite.UI
{
    // The card sheet's pickers: size, pack, laying pattern, finish and colour,
    // each drawn as a row of tiles.
    public partial class CardSheetWindow
    {
        // A Random Length set is one width, its lengths, and how many of each
        // the pack holds.
        private void MkPackPick(StackPanel host)
        {
            host.Children.Add(Q("Random Length: one width, its lengths and how many of each by count, as the pack is sold."));
            // pw and pparts are given values here because the && below may skip ReadPack, and both
            // are read later even when no pack was read; in that case pw stays 0.
            double pw = 0; List<double> pparts = new List<double>(); double lmin; bool small;
            // has is true only when the draft has a size string and ReadPack reads it as a pack;
            // every tile that shows as picked below depends on it.
            bool has = !string.IsNullOrWhiteSpace(_draft.Size)
                        && RandomLength.ReadPack(_draft.Size, out pw, out pparts, out lmin, out small);
            var sizes0 = _choices.Sizes.ToList();
            // One scale for every thumbnail, taken from the longest length; it falls back to 1 for
            // an empty list, where Max would throw.
            double biggest = sizes0.Count == 0 ? 1 : sizes0.Max(o => o.L);
            var thumb = _mkPres ? MkFace() : Hex("#555555");

            host.Children.Add(new TextBlock
            {
                Text = "Width", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk2"),
                Margin = new Thickness(0, 0, 0, 3),
            });
            var grid = new UniformGrid { Columns = 5 };
            // One tile per distinct width, narrowest first; Distinct compares the doubles exactly.
            var widths = sizes0.Select(o => o.W)
                                   .Distinct()
                                   .OrderBy(w => w)
                                   .ToList();
            foreach (double wd in widths)
            {
                double w = wd; // capture per iteration
                // A width tile is lit when it is within 2 units of the pack's width, e.g. pw 100
                // lights w 101.5 but not w 103.
                bool on = has && System.Math.Abs(pw - w) <= 2;
                // The longest size at this width stands for it; First cannot fail because w came
                // from sizes0. Clicking the width tile toggles this length through PickPack.
                var one = sizes0.Where(o => o.W == w).OrderByDescending(o => o.L).First();
                // Drawn with the larger of L and W as its length, so a size wider than it is long
                // still fills the scale as it would in the size row.
                grid.Children.Add(MkTile(
                    VariantPics.Size(System.Math.Max(one.L, one.W), w, biggest, thumb,
                                     B("HnShot"), 96, 40),
                    VariantRules.N(w) + " wide",
                    sizes0.Count(o => o.W == w) + " lengths",
                    on, null, () => PickPack(one.Label)));
            }
            host.Children.Add(grid);

            host.Children.Add(new TextBlock
            {
                Text = "Lengths · Share", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk2"),
                Margin = new Thickness(0, 4, 0, 3),
            });
            var plens = new UniformGrid { Columns = 5 };
            // The parts of the pack's size string, in order; their positions line up with the
            // entries of _draft.Pack, and the share display depends on that.
            var partSets = has ? SizeSets.Parts(_draft.Size) : new List<string>();
            // Compared with the pack's width within the same 2 units as the width tiles: when no
            // pack is read, no length tiles are listed, only the New Size tile.
            foreach (var o in sizes0.Where(s => has && System.Math.Abs(s.W - pw) <= 2).OrderByDescending(s => s.L))
            {
                // ix is this length's place in the pack, found with SameSize rather than plain
                // string equality.
                int ix = partSets.FindIndex(s => SameSize(s, o.Label));
                // A share is shown only when Pack has an entry at ix, e.g. ix 1 with Pack {60, 40}
                // reads "in the pack · 40 %".
                string state = ix >= 0 && _draft.Pack != null && ix < _draft.Pack.Length
                                ? "in the pack · " + _draft.Pack[ix] + " %" : "not in the pack";
                plens.Children.Add(MkTile(
                    VariantPics.Size(o.L, o.W, biggest, thumb, B("HnShot"), 96, 40),
                    o.Label, state, on: ix >= 0, onTip: null, toggle: () => PickPack(o.Label)));
            }
            // With no pack read, pw is still 0 when it is passed to PickPackLength.
            var newLen = MkTile(null, "＋ New Size",
                                has ? "a length " + VariantRules.N(pw) + " wide" : "one this project adds",
                                _mkSizeOpen, null, () => PickPackLength(pw), true);
            newLen.MinHeight = 60;
            plens.Children.Add(newLen);
            host.Children.Add(plens);
            // The length-and-thickness form opens under the grid.
            if (_mkSizeOpen) host.Children.Add(NewSizeRow());

            // Share rows are drawn only when the pack has exactly one share per part; on any
            // mismatch no rows appear.
            if (_draft.Pack != null && partSets.Count == _draft.Pack.Length)
            {
                for (int i = 0; i < partSets.Count; i++)
                {
                    // A for loop shares one i across all iterations, so without this copy every −
                    // and + button would act on the last index.
                    int j = i; // per-iteration capture
                    var drow = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 2, 0, 0),
                    };
                    drow.Children.Add(new TextBlock
                    {
                        Text = SetCount.Words(partSets[i]), Width = 130, FontSize = 11,
                        Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center,
                    });
                    // Each − or + button moves this part's share by one step through PackShare.
                    drow.Children.Add(Hn.BtnSmall(this, "−", () => PackShare(j, -1)));
                    drow.Children.Add(new TextBlock
                    {
                        Text = _draft.Pack[i] + " %", Width = 44, FontSize = 11,
                        TextAlignment = System.Windows.TextAlignment.Center,
                        Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center,
                    });
                    drow.Children.Add(Hn.BtnSmall(this, "+", () => PackShare(j, +1)));
                    host.Children.Add(drow);
                }
            }

            // The note is shown only for a pack of two or more lengths. It is formatted in the
            // invariant culture, so the decimal point is "." in every locale.
            if (has && pparts.Count >= 2)
                host.Children.Add(Note(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "By count · about {0:0.##} pieces a m² (each area lays the pack by these shares, seeded; Shuffle on the Laying tab tries another).",
                    RandomLength.PiecesPerM2(pw, pparts, _draft.Pack))));
        }

        // Toggle one length in or out of the variant's pack.
        private void PickPack(string label)
        {
            if (_draft is null) return;
            string prev = _active;
            // ToggleLength returns the draft's active key after the toggle; when that key changes,
            // the picker is flagged to return to its top.
            _active = _draft.ToggleLength(label);
            if (_active != prev) _mkPickTop = true;
            // The New Size form's open state is reset from MkTyped, and any earlier message is
            // cleared before the redraw.
            _mkSizeOpen = MkTyped;
            _mkSaid = null; _mkSaidBad = false;
            BuildRefBody();
        }

        // The pack's shares this variant remembers, read from its own variant_vals.
        private int[] PackOf(string variantKey)
        {
            try
            {
                // The key gives the size as its first part and the set as its third; the other
                // parts are discarded.
                CountEngine.SplitVariantKey(variantKey, out string size, out _, out string s, out _);
                // Only a Random Length set keeps shares, so any other set gives null.
                if (!RandomLength.Is(s)) return null;
                var vv = Db.VariantValsOf(_def.Id, variantKey, out _);
                // No stored "rl_shares" gives null; otherwise the text is parsed for as many
                // shares as the size has parts.
                return !vv.TryGetValue("rl_shares", out string sh)
                    ? null
                    : RandomLength.ParseShares(sh, SizeSets.Parts(size).Count);
            }
            catch (Exception ex)
            {
                // A failure is logged and read as "no shares remembered", so the caller never sees
                // the exception.
                Core.Fault.Note("CardSheetWindow — the pack's shares were not read", ex);
                return null;
            }
        }

        // Keep the pack's shares in the variant's variant_vals.
        private bool SavePack(string variantKey)
        {
            // A draft with no pack has nothing to keep, so this counts as success.
            if (_draft is null || _draft.Pack is null) return true;
            try
            {
                // The variant's id is looked up first; an empty id and a failed SetVariantVal are
                // both reported with the same message.
                string vid = Db.VariantIdFor(_def.Id, variantKey);
                if (string.IsNullOrEmpty(vid)
                    || !Db.SetVariantVal(vid, "rl_shares",
                           RandomLength.SharesText(_draft.Pack)))
                {
                    _mkSaid = "Could not keep the pack's shares: no project open, or the variant has no id yet.";
                    // The redraw puts the message on screen, and false tells the caller the shares
                    // were not kept.
                    _mkSaidBad = true; BuildRefBody();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Fault.Note("CardSheetWindow — the pack's shares were not written", ex);
                // The exception's own message is shown next to the note in the fault log.
                _mkSaid = "Could not keep the pack's shares: " + ex.Message;
                _mkSaidBad = true; BuildRefBody();
                return false;
            }
        }

        /// <summary>
        /// Moves one share by step. It does nothing without a draft or a pack, or when i is outside
        /// the pack.
        /// </summary>
        private void PackShare(int i, int step)
        {
            if (_draft is null || _draft.Pack is null || i < 0 || i >= _draft.Pack.Length) return;
            _draft.SetPackShare(i, _draft.Pack[i] + step);
            _mkSaid = null; _mkSaidBad = false;
            BuildRefBody();
        }

        // ---- Size row ---------------------------------------------------
        private void MkSizePick(StackPanel host)
        {
            // Random Length draws one width with its pack.
            if (_draft.Set == SetKind.RandomLength)
            {
                // Random Length is checked before the general set case, so it gets the pack picker
                // and not the set row.
                MkPackPick(host);
                return;
            }

            // A set is more than one size, so it is picked by its own row.
            if (_draft.Set != SetKind.None)
            {
                MkSetSizePick(host);
                return;
            }

            // ToList makes a new list, so the size added below never reaches _choices.
            var opts = _choices.Sizes.ToList();

            // A size this variant already has that is not in the project's list
            // is still shown, so it reads as picked.
            double ul, uw, ut;
            // Added only when the draft has a size, no listed size matches it, and it reads as
            // length × width × thickness.
            if (!_draft.IsEmpty("size")
                && !opts.Any(o => SameSize(o.Label, _draft.Size))
                && VariantRules.ReadSize(_draft.Size, out ul, out uw, out ut))
                opts.Add(new VariantSizeOpt { Label = _draft.Size, L = ul, W = uw, T = ut,
                                              Src = "this variant" });

            host.Children.Add(Q(opts.Count == 0
                ? "This project has no sizes for " + _def.Name + " yet — add one with ＋ New Size. None is made up for you."
                : "Which size? This project's sizes, drawn to one scale."));
            // Scale on the LARGEST side, not its width alone: a 200 × 6 step and
            // a 600 × 150 slab drawn to one W would both read as full-width bars.
            double biggest = opts.Count == 0 ? 1 : opts.Max(o => System.Math.Max(o.L, o.W));
            var grid = new UniformGrid { Columns = 5 };
            var face = _mkPres ? MkFace() : Hex("#555555");
            foreach (var o in opts)
            {
                var picture = VariantPics.Size(o.L, o.W, biggest, face, B("HnShot"),
                                               96, 40);
                var size = MadeUnits.SizeWord(o.Label);
                // A size flagged as tiny gets an amber tile and a hint that it may have been typed
                // in cm; otherwise the tile shows where the size came from.
                var b = MkTile(picture, size,
                               o.Tiny ? "very small — typed in cm?" : o.Src,
                               SameSize(o.Label, _draft.Size), o.Tiny ? "amber" : null,
                               () => Pick("size", o.Label));
                // Only a size the project itself added has a menu; then the tooltip also offers
                // the right-click removal.
                var menu = SizeMenu(o.Label);
                if (menu != null) { b.ContextMenu = menu; b.ToolTip = o.Label + " — this project's · right-click to remove"; }
                grid.Children.Add(b);
            }
            // This tile only opens or closes the New Size form; the size itself is added by
            // AddSize.
            var add = MkTile(null, "＋ New Size", "one this project adds",
                             _mkSizeOpen, null,
                             () => { _mkSizeOpen = !_mkSizeOpen; BuildRefBody(); },
                             true);
            add.MinHeight = 60;
            grid.Children.Add(add);
            host.Children.Add(grid);

            if (_mkSizeOpen) host.Children.Add(NewSizeRow());
        }

        // The one row that adds a size to this project: length, width and
        // thickness in the project's unit.
        private System.Windows.UIElement NewSizeRow()
        {
            // LastChildFill is off, so the unit label added last does not stretch across the space
            // left by the Add button.
            var dock = new DockPanel
            {
                Margin = new Thickness(0, 4, 0, 0),
                LastChildFill = false,
            };

            // Each keystroke is copied into its backing field, so a redraw rebuilds the cell with
            // the text typed so far. Pressing Return adds the size as the Add button does.
            Func<string, string, Action<string>, TextBox> cell = (v, tip, set) =>
            {
                var tb = Hn.Number(new TextBox
                {
                    Text = v, Width = 52, Height = 22, FontSize = 11,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    ToolTip = tip, Padding = new Thickness(0)
                });
                tb.TextChanged += (s, e) => set(tb.Text);
                tb.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; AddSize(); } };
                return tb;
            };
            Func<string, TextBlock> lbl = s => new TextBlock
            {
                Text = s, FontSize = 11, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
            };

            var add = Hn.BtnSmall(this, "Add", AddSize);
            add.ToolTip = "Add this size to this project's sizes and pick it";
            // The Add button is docked right and added first, so it claims the right edge before
            // the labels and cells fill in from the left.
            DockPanel.SetDock(add, Dock.Right);
            dock.Children.Add(add);

            dock.Children.Add(lbl("Length"));
            dock.Children.Add(cell(_mkL, "Length, " + MadeUnits.Word(), v => _mkL = v));
            dock.Children.Add(lbl("× Width"));
            dock.Children.Add(cell(_mkW, "Width, " + MadeUnits.Word(), v => _mkW = v));
            dock.Children.Add(lbl("× Thickness"));
            dock.Children.Add(cell(_mkT, "Thickness, " + MadeUnits.Word(), v => _mkT = v));
            var unit = lbl(MadeUnits.Word());
            // Uses MadeUnits.NoUnitLine when it gives text; when it gives null, the general hint
            // about typed units is shown.
            unit.ToolTip = MadeUnits.NoUnitLine()
                ?? "In the project's unit; any unit may be typed (\"5 mm\", \"0.6\", \"2'-0\"\", \"15 cm\").";
            dock.Children.Add(unit);
            return dock;
        }

        private void AddSize()
        {
            // MadeUnits.Parse, not a raw double.TryParse: a construction drawing
            // types feet-inches and fractions.
            double Num(string s) { double v; return MadeUnits.Parse(s, out v) ? v : 0; }

            // A value that cannot be parsed counts as 0.
            double ln = Num(_mkL), wd = Num(_mkW), th = Num(_mkT);
            // Written as !(x > 0), so 0, a negative number and NaN are all refused. Thickness is
            // not checked and may be 0.
            if (!(ln > 0) || !(wd > 0))
            {
                _mkSaid = "Type a length and a width, in " + MadeUnits.Word() + ".";
                _mkSaidBad = true; BuildRefBody(); return;
            }
            string label = VariantRules.SizeLabel(ln, wd, th);

            // A size that SameSize matches is reused rather than added again.
            var existing = _choices.Sizes.FirstOrDefault(o => SameSize(o.Label, label));
            if (existing == null)
            {
                // The database is written first; _choices is updated only after that succeeds, so
                // the list and the project's stored sizes stay in step.
                try { Db.AddJobSize(_def.Id, label); }
                catch (Exception ex)
                {
                    Core.Fault.Note("CardSheetWindow — the size was not added to this project", ex);
                    _mkSaid = "Could not add the size: " + ex.Message;
                    _mkSaidBad = true; BuildRefBody(); return;
                }
                _choices.AddSize(label, "this project");
            }
            else label = existing.Label; // refuse a near-duplicate, keep the one that is there

            // The fields are cleared before the pick, so the form rebuilds empty.
            _mkL = _mkW = _mkT = "";
            // In a set with a role waiting for a size, the new size fills that role instead of the
            // single size.
            if (_draft.Set != SetKind.None && _mkRole >= 0)
                PickRole(_mkRole, label);   // chosen for the role that asked
            else
                Pick("size", label);
            _mkSaid = existing == null ? "Added " + label + " to this project's sizes."
                                       : label + " is already here — picked it.";
            _mkSaidBad = false;
            // The message is set after the pick, and the footer is then rebuilt from MkRules.
            MkFoot(MkRules());
        }

        // A size this project added can be taken away again. Only a size this
        // project has is offered, so the library is never touched.
        private ContextMenu SizeMenu(string label)
        {
            bool isMine;
            try
            {
                // Any failure reading the project's sizes is taken as "not this project's", so no
                // menu is offered.
                isMine = Db.JobSizes(_def.Id)
                           .Any(s => SameSize(s, label));
            }
            catch (Exception) { isMine = false; }
            if (!isMine) return null;

            var cm = new ContextMenu();
            var mi = new MenuItem { Header = "Remove This Size" };
            mi.Click += (s, e) => RemoveSize(label);
            cm.Items.Add(mi);
            return cm;
        }

        private void RemoveSize(string label)
        {
            // Refused while this item still uses it: removing it would strand
            // that answer.
            var held = new List<string>(_declared);
            if (!string.IsNullOrEmpty(_variantKey)) held.Add(_variantKey);
            // SizeUsedBy gives the key of a variant using the size, or null when none does.
            string used = VariantRules.SizeUsedBy(label, held);
            if (used != null)
            {
                _mkSaid = label + " is used by " + CodeOfVariant(used) + " — remove that variant first.";
                _mkSaidBad = true; BuildRefBody(); return;
            }
            try { Db.RemoveJobSize(_def.Id, label); }
            catch (Exception ex)
            {
                Core.Fault.Note("CardSheetWindow — the size was not removed", ex);
                _mkSaid = "Could not remove the size: " + ex.Message;
                _mkSaidBad = true; BuildRefBody(); return;
            }
            // The choices are reloaded from the database, so the removed size drops out of every
            // row.
            _choices = VariantChoices.Load(_def.Id);
            if (_draft.Set != SetKind.None)
            {
                // Every set role that held the removed size goes back to
                // no answer.
                _draft.Size = SizeSets.Join(
                    _draft.RoleParts()
                          .Select(p => SameSize(p, label) ? "?" : p));
            }
            else if (SameSize(_draft.Size, label)) _draft.Size = "";
            _mkSaid = "Removed " + label + " from this project's sizes.";
            _mkSaidBad = false;
            BuildRefBody();
        }

        // ---- Packing pick -------------------------------------------------
        // The joint is not in this row: it is chosen for each area when it is laid.
        private void MkPatPick(StackPanel host)
        {
            // L and W are read only when sized is true.
            bool sized = VariantRules.ReadSize(_draft.Size, out double L, out double W, out _);
            host.Children.Add(Q(sized
                ? "How is it laid? Each drawn with the " + VariantRules.N(L) + " × " + VariantRules.N(W) + " tile."
                : "How is it laid? Pick the size first to see each one drawn with its tile."));
            var grid = new UniformGrid { Columns = 5 };
            foreach (var p in _choices.Patterns)
            {
                var pk = p;
                // With no size yet, every pattern counts as fitting.
                bool fits = !sized || VariantRules.Fits(p, L, W);
                // The hint takes the first case that holds: won't fit, border course, no bond,
                // bond "DRAWN" in any case, else no hint.
                string tip = !fits ? "can't lay this tile"
                    : VariantRules.IsBorderCourse(p.Name) ? "along an edge"
                    : string.IsNullOrEmpty(p.Bond) ? "stays a Hatch"
                    : string.Equals(p.Bond, "DRAWN", StringComparison.OrdinalIgnoreCase) ? "drawn" : "";
                var pic = sized ? VariantPics.Pattern(this, p, L, W, 96, 44)
                                : BlankPic(B("HnShot"));
                grid.Children.Add(MkTile(pic, p.Name, tip, Same(p.Name, _draft.Pat),
                                         fits ? null : "bad", () => Pick("pat", pk.Name)));
            }

            // Named size sets follow the patterns in the same grid.
            foreach (string set in VariantRules.SizeSets)
            {
                var ss = set; // per-iteration capture
                var kind = SizeSets.KindOf(set);
                // A set of no known kind gets a grey, amber-toned tile with no action, so it
                // cannot be picked.
                if (kind == SetKind.None)
                {
                    grid.Children.Add(MkTile(BlankPic(B("HnShot")), set, "not built yet",
                                             false, "amber", null, false));
                    continue;
                }
                PatternFact fact = _choices.PatternOf(set);
                var picture = sized ? VariantPics.Pattern(this, fact, L, W, 96, 44)
                                    : BlankPic(B("HnShot"));
                grid.Children.Add(MkTile(picture, set,
                    kind == SetKind.RandomLength ? "one width, mixed lengths" : SizeSets.Roles(kind).Length + " sizes",
                    Same(set, _draft.Pat), null, () => Pick("pat", ss)));
            }

            var door = MkTile(BlankPic(B("HnShot")), "Draw the Laying Pattern…", "a set drawn in one tile",
                               on: false, onTip: null, toggle: DrawPiecesDoor);
            grid.Children.Add(door);
            host.Children.Add(grid);
            host.Children.Add(Note(JointNote));
        }

        // ---- Finish -------------------------------------------------------
        private void MkFinPick(StackPanel host)
        {
            host.Children.Add(Q("Its finish, drawn on its colour. It shows only in Presentation — the working drawing prints black and white."));
            var grid = new UniformGrid { Columns = 4 };
            // One face thumbnail is built once and shared by every finish tile.
            var thumb = MkFace();
            foreach (string fin in _choices.Finishes)
            {
                string ff = fin; // per-iteration capture
                grid.Children.Add(MkWord(fin, thumb, Same(fin, _draft.Fin),
                                         () => Pick("fin", ff)));
            }
            host.Children.Add(grid);
            // The empty grid is still added, and the note explains why it has no tiles.
            if (_choices.Finishes.Count == 0)
                host.Children.Add(Note("The suite's finishes could not be read."));
        }

        // ---- Colour -------------------------------------------------------
        private void MkColPick(StackPanel host)
        {
            // With no colours, only the prompt is shown, quoting the typed colour when there is
            // one.
            if (_draft.Colours.Count == 0)
            {
                host.Children.Add(Q("No colours on " + _def.Name + " yet"
                    + (string.IsNullOrWhiteSpace(_choices.TypedColour)
                        ? "" : " — it is typed as \"" + _choices.TypedColour.Trim() + "\"")
                    + ". Add the colours it comes in on the library card; it shows grey until then."));
                return;
            }

            host.Children.Add(Q("Its colour, from the " + _draft.Colours.Count + " this item comes in."));

            // Segment 0 is One Colour and segment 1 is A Mix; switching clears the message and
            // redraws.
            var mode = Hn.Seg(this, new[] { "One Colour", "A Mix" }, _draft.Mix ? 1 : 0, i =>
            {
                _draft.SetMix(i == 1);
                _mkSaid = null; _mkSaidBad = false;
                BuildRefBody();
            });
            mode.Margin = new Thickness(0, 0, 0, 6);
            mode.HorizontalAlignment = HorizontalAlignment.Left;
            mode.Width = 220;
            host.Children.Add(mode);

            var grid = new UniformGrid { Columns = 4 };
            foreach (var c in _draft.Colours)
            {
                var cc = c;
                // In a mix a colour is lit when its id is ticked; in one colour it is lit when it
                // matches the chosen id, ignoring case.
                bool on = _draft.Mix
                    ? _draft.Ticked.Contains(c.Id)
                    : string.Equals(_draft.One, c.Id, StringComparison.OrdinalIgnoreCase);
                // A lit swatch carries a white check mark in its top-right corner.
                var swatch = new Border
                {
                    Width = 96, Height = 34, Background = Hex(c.Hex),
                    BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
                    Child = on
                        ? new TextBlock
                        {
                            Text = "✓", FontWeight = FontWeights.Bold, FontSize = 13,
                            Foreground = Brushes.White,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 1, 5, 0),
                        }
                        : null,
                };
                grid.Children.Add(MkTile(swatch, c.Name,
                                         c.Hex + " · " + c.Code, on, null,
                                         () => Pick("col", cc.Id)));
            }
            host.Children.Add(grid);

            // The note matches the mode: a mix says the spread is set per area, and a single
            // colour says it covers every tile.
            host.Children.Add(Note(_draft.Mix
                ? "Each tile is one of these. How many of each, and how they spread, is set per area in the Lay window."
                : "Every tile is this colour."));
        }
    }
}
