/*
 * Builds the parts step of the assembler window: the shelf choice, one row per slot with its kinds
 * and member sizes, and the switches for curves, corners and tables. The parts live only as text
 * in Sel().Cons. Each edit parses that text into a fresh Construction, changes the copy and writes
 * it back through SetCons, which marks the step changed and then rebuilds the screen or just
 * repaints the preview. Member fields are the exception: they write the text directly and repaint
 * only when focus leaves. LayOf turns a size's parts into a layout, and SwitchRows uses it to
 * decide which switches make sense.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.AssemblerDoors;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The assembler's window: one object edited step by step. This part holds the parts step:
    /// the shelf first, then every slot with its own kinds and its own member sizes.
    /// </summary>
    public partial class AssemblerWindow : Window
    {
        /// <summary>
        /// Created again on every build of the parts screen and filled by PaintParts, so PaintParts
        /// must run only after PartsScreen has assigned it.
        /// </summary>
        private Border _partPv;
        private StackPanel _partLines;
        private List<SwapCandidate> _swap;
        private PartCheckRules _partRules;
        private TextBlock _cntText;
        private TextBlock _nameCheck;
        private TextBlock _varLine;
        private TextBlock _varLine2;
        private Border _bigPv;
        private StackPanel _notesBox;
        private StackPanel _compBox;
        private Button _runGo;
        private readonly List<Category> _cats;
        private readonly Door _door;
        private readonly BlockDef _def;
        private string _shelfId;
        /// <summary>
        /// Holds the key of the open picker panel: "pshelf" opens the shelf picker and null closes
        /// it before the next Render.
        /// </summary>
        private int _sel;
        private string _unit;
        private string _sec;
        private string _picker;
        private string _said;
        private bool _saidBad;
        public const string YourOwn = "Your Own";
        private Dictionary<string, List<string>> _makerFins;
        private List<string> _shelfNames;
        private List<AsmTwin> _twins;
        private Border _shotBox;
        private StackPanel _namesBox;
        private StackPanel _railBox;
        private string _shownKey;
        private string _sticky;
        private CloseGuard _guard;
        private BlockDef _made;

        /// <summary>The parts count: pieces when there are no parts, otherwise the slots that have a kind.</summary>
        private string PartsCount()
        {
            // When there are no sizes there is nothing to count, so the label is blank.
            if (_sizes.Count == 0)
                return "";
            var c = Construction.Parse(Sel().Cons);
            // A construction without a shelf counts its loose pieces instead: three kids give "3
            // pieces", one gives "1 piece".
            if (c.IsEmpty)
            {
                if (c.Kids.Count <= 0)
                    return "no parts yet";
                return c.Kids.Count + (c.Kids.Count == 1 ? " piece" : " pieces");
            }
            var shelf = c.ShelfDef;
            if (shelf == null)
                return "parts";
            // Descriptor slots are left out of both counts. On a shelf with five slots, one of
            // them a descriptor, and three of the other four holding a real kind, the result is "3
            // of 4 slots".
            var slots = shelf.Slots.Where(s => !s.Descriptor).ToList();
            var filled = slots.Count(s =>
            {
                var k = c.KindOf(s.Id);
                // A slot set to the none kind counts as empty, the same as a slot with no kind at
                // all.
                return k != null && !k.IsNone;
            });
            return filled + " of " + slots.Count + " slots";
        }

        /// <summary>
        /// Parses the stored text again on each call, so changing the returned object does nothing
        /// until it goes back through SetCons.
        /// </summary>
        private Construction Cons()
        {
            return Construction.Parse(Sel().Cons);
        }

        private void SetCons(Construction c, bool render)
        {
            // A null construction is stored as an empty string, which parses back as an empty
            // construction.
            Sel().Cons = c == null ? "" : c.ToText();
            Changed("parts");
            // Callers pass true when the set of rows can change, for example after a new kind or
            // shelf, because only Render rebuilds the rows. Otherwise only the preview and the
            // live state are refreshed.
            if (render)
                Render(false);
            else
            {
                PaintParts();
                Live();
            }
        }

        private PartLayout LayOf(AsmSize z)
        {
            // Any exception is noted through Fault.Note and gives null, so every caller must treat
            // a null layout as "no layout" rather than an error.
            try
            {
                var pl = PartRoles.Layout(Construction.Parse(z.Cons), z.Spec, z.HeightMm, z.SeatHeightMm);
                // the set's pieces are added from the library's own block sizes
                if (pl != null && pl.Geom != null && !pl.Geom.Empty)
                    PartSets.AddChildren(pl.Geom, z.Cons,
                        id => Db.LibraryBlockSizes(id) ?? new List<BlockSize>());
                return pl;
            }
            catch (Exception ex)
            {
                Fault.Note("AssemblerWindow.LayOf — the parts were not laid out", ex);
                return null;
            }
        }

        /// <summary>The parts screen: shelf first, then each slot with its own parts and sizes,
        /// the switches, the pieces, the views, the level and the picture.</summary>
        private UIElement PartsScreen()
        {
            var root = new StackPanel();
            SetG(root, "parts");
            var z = Sel();
            var c = Construction.Parse(z.Cons);
            var g = Table();
            // With no shelf stored yet, the shelf suggested for the current category is shown and
            // offered, so an empty object can get parts in one click.
            var shelf = c.ShelfDef ?? PartCatalog.ForCategory(ShelfName());
            var shelfRow = Line(new UIElement[]
            {
                Answer(null, shelf == null ? "Pick a shelf" : shelf.Name),
                ChangeBtn("pshelf", "Change…")
            });
            Row(g, "pshelf", "Part Shelf", shelfRow, "pshelf", () => PickerPanel("Part Shelf", false, ShelfPicker(c)));
            if (c.IsEmpty)
            {
                // Without any shelf the button cannot start parts. It opens the shelf picker
                // instead and then guides the eye to that row.
                var go = Small(shelf == null ? "Give It Parts…" : "Give It Parts (" + shelf.Name + ")", () =>
                {
                    if (shelf == null)
                    {
                        _picker = "pshelf";
                        Render(false);
                        Guide("pshelf");
                        return;
                    }
                    var r = Construction.Fresh(shelf.Id);
                    // the pieces and views ride across to the fresh parts
                    r.Kids = c.Kids;
                    r.Views = c.Views;
                    SetCons(r, true);
                }, true);
                Row(g, "pstart", "No Parts Yet", Line(new UIElement[]
                {
                    go,
                    new TextBlock
                    {
                        Text = "the outline with its heights until it has parts",
                        FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
                    }
                }), null, null);
            }
            else if (shelf != null)
            {
                // A shelf's Thin note, when it has one, appears above the table in amber.
                if (!string.IsNullOrEmpty(shelf.Thin))
                    root.Children.Add(new TextBlock
                    {
                        Text = shelf.Thin, FontSize = 11, Foreground = B("HnAmber"),
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 8, 6)
                    });
                // Slot rows and switches appear only once the object has parts. Pieces and views,
                // below, appear either way.
                foreach (var slot in shelf.Slots)
                    SlotRow(g, c, shelf, slot);
                SwitchRows(g, c, z);
            }
            KidRows(g, c);
            ViewRows(g, c, z);
            root.Children.Add(g);
            var lvl = new WrapPanel { Margin = new Thickness(8, 2, 8, 4) };
            lvl.Children.Add(new TextBlock
            {
                Text = "Level", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            // The level is held in _partLevel and only repaints the preview. It never goes into
            // the stored parts text and does not mark the step changed.
            foreach (var lv in new[] { PartLevel.Coarse, PartLevel.Medium, PartLevel.Fine })
            {
                var lvv = lv;
                lvl.Children.Add(Opt(lvv.ToString(), _partLevel == lvv, () =>
                {
                    _partLevel = lvv;
                    PaintParts();
                }));
            }
            lvl.Children.Add(new TextBlock
            {
                Text = "the drawing's plot scale picks the plan's level later (slice 8)",
                FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)
            });
            SetG(lvl, "plevel");
            root.Children.Add(lvl);
            // The preview border has a fixed height of 230, and the text lines go below it. Both
            // are filled by PaintParts at the end of the build.
            _partPv = new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(8, 0, 8, 6), Height = 230 };
            SetG(_partPv, "pviews");
            root.Children.Add(_partPv);
            _partLines = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
            SetG(_partLines, "plines");
            root.Children.Add(_partLines);
            PaintParts();
            // The swap group appears only once the object has parts.
            if (!c.IsEmpty)
                root.Children.Add(SwapGroup(c));
            return root;
        }

        private UIElement ShelfPicker(Construction c)
        {
            var inner = new StackPanel();
            // Builds two groups in order: shelves with FirstEight set come first, then the rest.
            foreach (var first in new[] { true, false })
            {
                inner.Children.Add(new TextBlock
                {
                    Text = first ? "The First Eight" : "The Twelve", FontSize = 10.5, Foreground = B("HnInk3"),
                    Margin = new Thickness(0, first ? 0 : 6, 0, 2)
                });
                var wp = new WrapPanel();
                foreach (var s in PartCatalog.All.Where(x => x.FirstEight == first))
                {
                    var sh = s;
                    wp.Children.Add(Opt(s.Name, c.Shelf == s.Id, () =>
                    {
                        // switching shelves rebuilds the parts (slots differ per shelf) and SAYS it
                        if (c.Shelf == sh.Id)
                        {
                            // Picking the shelf already in use changes nothing. It only closes the
                            // picker.
                            _picker = null;
                            Render(false);
                            return;
                        }
                        var r = Construction.Fresh(sh.Id);
                        r.Kids = c.Kids;
                        r.Views = c.Views;
                        // The picker is cleared before SetCons so that the rebuild it triggers
                        // draws the screen without the open panel.
                        _picker = null;
                        SetCons(r, true);
                        // The message is chosen from the old construction: an empty one reports
                        // new parts, and a filled one warns that its slots have been reset.
                        Refuse(c.IsEmpty
                            ? "Parts from " + sh.Name + ", each slot at its first kind."
                            : "Now on " + sh.Name + ": its slots start again at their first kinds.", "pshelf", !c.IsEmpty);
                    }));
                }
                inner.Children.Add(wp);
            }
            return inner;
        }

        /// <summary>One slot: its part kinds, the add for a drawn part, its member sizes and
        /// whether it is bought on its own.</summary>
        private void SlotRow(Grid g, Construction c, PartShelf shelf, PartSlot slot)
        {
            // The row key is stable across rebuilds. Guide and CommitText use it to find this
            // slot's row again after a Render.
            var gkey = "pslot:" + slot.Id;
            var content = new StackPanel();
            // the kinds this slot accepts; drawn kinds are marked
            var kinds = PartCatalog.KindsOf(shelf, slot);
            // Null when the slot has no kind yet, so no kind option is highlighted and no member
            // fields are shown.
            var kind = c.KindOf(slot.Id);
            var kopts = new WrapPanel();
            foreach (var kk in kinds)
            {
                var k = kk;
                kopts.Children.Add(Opt(kk.Name, kind != null && kind.Id == kk.Id, () =>
                {
                    var r = Cons();
                    // Changing the kind can change which member and bought rows exist, so the
                    // whole screen is rebuilt before the row is guided to.
                    r.Pick(slot.Id, k.Id);
                    SetCons(r, true);
                    Guide(gkey);
                }, !string.IsNullOrEmpty(kk.Drawn)));
            }
            if (!slot.Descriptor) // a descriptor slot holds its one form
            {
                var addkind = Small("＋ Draw a Part…", () => DrawAPart(shelf, slot));
                addkind.Margin = new Thickness(2, 2, 0, 2);
                kopts.Children.Add(addkind);
            }
            content.Children.Add(kopts);
            // the member sizes, each with its label and unit; a typed one reads amber
            if (kind != null && !kind.IsNone && !slot.Descriptor && slot.Nums.Count > 0)
            {
                var members = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
                foreach (var member in slot.Nums)
                {
                    var mn = member;
                    // Counts have no unit and angles show "°". Every other member is a length in
                    // the current unit.
                    var unit = member.Count ? "" : member.Angle ? "°" : _unit;
                    var field = Box(ShowNum(c, slot, member), 64, null);
                    // The commit callback returns an empty string on success, or the error text to
                    // show. It writes Sel().Cons itself instead of calling SetCons, so typing
                    // never rebuilds the screen under the field.
                    CommitText(field, gkey, raw =>
                    {
                        double val;
                        string err;
                        // a plain number where the member is a count or an angle
                        if (!(mn.Count || mn.Angle ? FurnitureShapes.ParsePlain(raw, out val, out err)
                                : FurnitureShapes.ParseLength(raw, _unit, out val, out err)))
                            return err;
                        var r = Cons();
                        // SetNum gives its own error text for a value the slot refuses, and an
                        // empty string means the value was kept.
                        err = r.SetNum(slot.Id, mn.Key, val);
                        if (err.Length > 0)
                            return err;
                        Sel().Cons = r.ToText();
                        Changed("parts");
                        return "";
                    }, () => ShowNum(Cons(), slot, mn));
                    // The preview repaints only when the field loses focus, because commits inside
                    // the field skip the repaint.
                    field.LostFocus += (s, e) => PaintParts();
                    var lbl = new TextBlock
                    {
                        Text = member.Label, FontSize = 10.5,
                        Foreground = c.Typed(slot.Id, member.Key) ? B("HnAmber") : B("HnInk3"),
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
                    };
                    var cell = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 10, 2)
                    };
                    cell.Children.Add(lbl);
                    cell.Children.Add(field);
                    if (unit.Length > 0)
                        cell.Children.Add(new TextBlock
                        {
                            Text = unit, FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(3, 0, 0, 0)
                        });
                    members.Children.Add(cell);
                }
                content.Children.Add(members);
            }
            // The bought switch is offered only for a real kind on a slot that is not a
            // descriptor, the same condition as the member fields minus the need for members.
            if (kind != null && !kind.IsNone && !slot.Descriptor)
            {
                // inside the size is the default; bought on its own is a line under the size in the schedule
                var bought = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
                // The label names the current state: "Bought on Its Own" when the slot is bought,
                // "Inside Its Size" when it is not.
                bought.Children.Add(Opt(c.IsBought(slot.Id) ? "Bought on Its Own" : "Inside Its Size", c.IsBought(slot.Id), () =>
                {
                    var r = Cons();
                    r.ToggleBought(slot.Id);
                    SetCons(r, true);
                    // The message reads the toggled copy, so it describes the new state.
                    Refuse(r.IsBought(slot.Id)
                        ? slot.Name + " is bought on its own: a line under the size in the schedule."
                        : slot.Name + " stays inside its size.", gkey, true);
                }));
                if (!string.IsNullOrEmpty(slot.Source))
                    bought.Children.Add(new TextBlock
                    {
                        Text = slot.Source, FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Margin = new Thickness(6, 0, 0, 0)
                    });
                content.Children.Add(bought);
            }
            Row(g, gkey, slot.Name, content, null, null);
        }

        private string ShowNum(Construction c, PartSlot slot, PartNum num)
        {
            var v = c.Num(slot.Id, num.Key);
            // A bare member number reads bare (no decimals never typed, no unit it implies)
            return (num.Count || num.Angle) ? v.ToString("0.###", PInv) : FurnitureShapes.Show(v, _unit);
        }

        /// <summary>
        /// The switches, each asked only where it means something: the slats' taper (a curve),
        /// the corners (when there are corners), the wheelchair place and child height (a table).
        /// </summary>
        private void SwitchRows(Grid g, Construction c, AsmSize z)
        {
            // The layout can be null, so every switch that depends on it checks for null first.
            var pl = LayOf(z);
            // the slats' taper only means something when a slat slot is on a curve
            if (c.ShelfDef != null
                && c.ShelfDef.Slots.Any(s =>
                {
                    var pk = c.KindOf(s.Id);
                    return pk != null && pk.Form == PartForm.SlatsAcross;
                })
                && pl != null && pl.Path != null && !pl.Path.IsStraight)
            {
                var taper = new WrapPanel();
                // Each pair holds the value stored in Taper and the label shown. The highlighted
                // option is the one whose value matches the stored string.
                foreach (var o in new[] { new[] { "auto", "The Unit Decides" }, new[] { "whole", "Whole" }, new[] { "tapered", "Tapered" } })
                {
                    var tt = o[0];
                    taper.Children.Add(Opt(o[1], c.Taper == tt, () =>
                    {
                        var r = Cons();
                        r.Taper = tt;
                        SetCons(r, true);
                    }));
                }
                // The gap note from the layout is shown only when the layout gives one.
                if (pl.GapLine.Length > 0)
                    taper.Children.Add(new TextBlock
                    {
                        Text = pl.GapLine, FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 0, 0)
                    });
                Row(g, "ptaper", "Slats on a Curve", taper, null, null);
            }
            // One option per corner of the path. A corner listed in CornerRun reads "Runs to the
            // End", and any other reads "Mitred". Clicking one toggles its number.
            if (pl != null && pl.Path != null && pl.Path.Corners.Count > 0)
            {
                var crow = new WrapPanel();
                foreach (var corner in pl.Path.Corners)
                {
                    var cnr = corner.Number;
                    var cont = c.CornerRun.Contains(cnr);
                    crow.Children.Add(Opt("Corner " + cnr + (cont ? " · Runs to the End" : " · Mitred"), cont, () =>
                    {
                        var r = Cons();
                        r.ToggleCorner(cnr);
                        SetCons(r, true);
                    }));
                }
                Row(g, "pcorner", "Corners", crow, null, null);
            }
            // These switches appear only when the shelf id is exactly "table".
            if (c.Shelf == "table")
            {
                var carts = new WrapPanel();
                carts.Children.Add(Opt("A Wheelchair Place", c.Wheelchair, () =>
                {
                    var r = Cons();
                    r.Wheelchair = !r.Wheelchair;
                    SetCons(r, true);
                }));
                carts.Children.Add(Opt("Child Height", c.Child, () =>
                {
                    var r = Cons();
                    r.Child = !r.Child;
                    SetCons(r, true);
                }));
                // The note follows the Child switch only, not the wheelchair switch.
                carts.Children.Add(new TextBlock
                {
                    Text = c.Child ? "top 600, seat 330" : "760 × 1220, the top 500 past the frame",
                    FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                });
                Row(g, "ptable", "For Everyone", carts, null, null);
            }
        }
    }
}
