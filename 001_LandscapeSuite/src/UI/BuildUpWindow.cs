/*
 * Edits one variant's build-ups in a modal WPF window and writes them only on Save. Open makes the
 * window and can fill a caller's perf record. The constructor reads the THK, the build-ups, the
 * Section slot and the materials through Load, then Build draws the build-up strip, the section
 * picture and the layer rows from the working list _now. Each gesture changes _now, _secNow or the
 * spread sets in memory and then calls Build or Light to redraw. Save_Click compares _now with the
 * copy _was taken at load, writes through Db, and reloads so the saved state becomes the new
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.Perf;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // ---------------------------------------------------------------------
    // --- The Build-Up window ---------------------------------------------
    //
    // A variant's build-ups, top first. Layer 1 is the piece itself, tied
    // to the size: its thickness is the variant's THK where the size says
    // one, its section hatch is the variant's Section slot (its plan hatch
    // stays the Background Hatch). The layers below are each a BAND of a
    // named material with a thickness, or a MEMBRANE drawn as a line.
    //
    // This window NEVER touches a drawing. Save writes the variant's
    // build-ups and its section hatch; Cancel writes nothing.
    // ---------------------------------------------------------------------
    public partial class BuildUpWindow : Window
    {
        /// <summary>
        /// The item whose variant is edited: its Id keys each Db read and write here, and its Name
        /// titles the window and names layer 1.
        /// </summary>
        private readonly BlockDef             _def;
        /// <summary>
        /// The variant key, made non-null in the constructor (null becomes empty); it picks the
        /// variant in each Db call and is split into words by VariantWords.
        /// </summary>
        private readonly string               _vk;
        /// <summary>
        /// Empty when the key has no usable parts or cannot be split, which is why Build tests its
        /// Length before adding it to the title.
        /// </summary>
        private readonly string               _variantWords; // "4\" · Concrete"
        /// <summary>
        /// Stays 0 when the Db read throws. It is handed to EnsurePiece and PieceLayer for layer 1,
        /// and a value above 0 makes LayerRow show layer 1's thickness as fixed text rather than an
        /// editable box.
        /// </summary>
        private readonly double               _thk;          // the variant's THK, 0 = none
        /// <summary>
        /// Layers store a picked hatch scale multiplied by this, and the picker is handed the
        /// stored scale divided by it; with 25.4 mm per unit, a picked scale of 2 is stored as
        /// 50.8.
        /// </summary>
        private readonly double               _mmu;          // one of this drawing's length units, in mm
        /// <summary>
        /// Built by Load from a Copy of each build-up, so edits to _now's layers leave it as read;
        /// ChangeWords, ChangeNames and PickHatch's saved hatch all compare against it.
        /// </summary>
        private List<VariantBuildUp>          _was;          // on disk (for "changed")
        /// <summary>
        /// The working list the window shows and edits; Load leaves it with at least one build-up
        /// and an id on every layer, and Save writes it as it stands.
        /// </summary>
        private List<VariantBuildUp>          _now;
        /// <summary>
        /// The slot-2 hatch as read, or null when no slot-2 entry had a pattern; SecChanged
        /// compares against it.
        /// </summary>
        private AllocatedHatch                _secWas;
        /// <summary>
        /// Layer 1's section hatch as edited. Null means cleared, and Save then writes an empty
        /// pattern to slot 2.
        /// </summary>
        private AllocatedHatch                _secNow;
        /// <summary>
        /// Index into _now; Cur clamps it, so a stale value still names a real build-up.
        /// </summary>
        private int                           _cur;          // the build-up now shown
        /// <summary>
        /// True only while Build runs. Filling boxes and combos during a rebuild raises their
        /// change events, and each handler returns early on this flag so those events do not write
        /// old values back into the layers.
        /// </summary>
        private bool _building;                              // guard against writing to the list we're emptying

        /// <summary>
        /// Set by the first successful Save and never cleared, so Open returns true even if later
        /// edits were cancelled.
        /// </summary>
        public bool Saved { get; private set; }

        // How long the window took to read and to build, said to the
        // caller's perf record.
        private long _readMs;                                // the tables and the section slot
        private long _buildMs;                               // the first Build

        // The section picture's size and the stack's place in it.
        internal const double PicW    = 374, PicH = 342;
        /// <summary>
        /// The stack's left edge and width in the picture; each label's dot sits at 60% of the
        /// width, 48 + 124 × 0.6 = 122.4 px.
        /// </summary>
        internal const double StackX  = 48, StackW = 124;
        /// <summary>
        /// StackTop is the gap above the first band. GroundH is the earth band's height and also
        /// RowGrid's MinHeight for the layer rows.
        /// </summary>
        internal const double StackTop = 14, GroundH = 26;
        /// <summary>
        /// The x of each label's text; the leader runs from the dot to 6 px past the stack's right
        /// edge, then level to 4 px short of this.
        /// </summary>
        internal const double LabelX  = 192;

        /// <summary>
        /// Added to a layer's name in its material list when MaterialOf finds no match, so the
        /// stored name still shows rather than a different material.
        /// </summary>
        private const string NotInList = " (not in the list)";
        /// <summary>
        /// The last entry of each material list. The selection handler tests that entry's Tag
        /// "lists", not this text.
        /// </summary>
        private const string EditLists = "Edit the Lists…";

        /// <summary>
        /// Opens the window modally without a perf record and returns whether any Save succeeded.
        /// </summary>
        public static bool Open(Window owner, BlockDef def, string variantKey)
        {
            return Open(owner, def, variantKey, null, null);
        }

        // The measured entry: the caller hands over its perf record, and the
        // build-up's own numbers are written into it.
        internal static bool Open(Window owner, BlockDef def, string variantKey,
            Scope perf, string before)
        {
            // A null item opens no window; the record is still disposed so the caller's
            // measurement ends.
            if (def == null)
            {
                if (perf != null) perf.Dispose();
                return false;
            }

            // One clock times construction and first paint, and the .pat counter is noted first so
            // the difference counts the files read for this window.
            var clock  = Stopwatch.StartNew();
            int pat0   = PatHatch.FilesRead;

            BuildUpWindow w;
            // If the constructor throws, the record is disposed before the exception goes on, so
            // it is not left open.
            try { w = new BuildUpWindow(def, variantKey); }
            catch { if (perf != null) perf.Dispose(); throw; }
            // The time spent in the constructor, which includes both _readMs and _buildMs.
            long made = clock.ElapsedMilliseconds;

            // A failure to set Owner is ignored; the window still opens, with the native owner the
            // constructor tried to set.
            if (owner != null) { try { w.Owner = owner; } catch { } }

            // With a record, it says what the window did: the read and the
            // build apart, when it painted, and the .pat files read.
            if (perf != null)
            {
                // said lets say run once: ContentRendered and Closed both call it, and only the
                // first call fills and disposes the record.
                bool said = false;
                Action say = () =>
                {
                    if (said) return;
                    said = true;
                    try
                    {
                        // Items is the number of layers over every build-up in _now, or 0 when
                        // _now is null.
                        perf.Items = w._now == null
                            ? 0
                            : w._now.Sum(b => b.Layers == null ? 0 : b.Layers.Count);
                        // With before "x", the note reads like "x · read 12 ms · built 30 ms ·
                        // window made 45 ms · painted at 80 ms · 3 .pat read"; with no before, the
                        // leading "x · " is left out.
                        perf.Note = (string.IsNullOrEmpty(before) ? "" : before + " · ")
                                  + "read " + w._readMs + " ms · built " + w._buildMs
                                  + " ms · window made " + made + " ms · painted at "
                                  + clock.ElapsedMilliseconds + " ms · "
                                  + (PatHatch.FilesRead - pat0) + " .pat read";
                    }
                    catch { }
                    // Disposed even when filling the fields threw, so the record is closed exactly
                    // once.
                    perf.Dispose();
                };
                // First paint — or the window closing without ever painting,
                // so the numbers are said exactly once either way.
                w.ContentRendered += (s, e) => say();
                w.Closed          += (s, e) => say();
            }

            // Blocks until the window closes; Save may have run several times by then.
            w.ShowDialog();
            return w.Saved;
        }

        // The materials list in use and the layer picked (-1 = none).
        private List<BuildUpMaterial>  _mats = new List<BuildUpMaterial>();
        /// <summary>
        /// Index into Cur.Layers of the picked row, -1 for none. The handlers that change the
        /// layers or the shown build-up reset or move it, and PickedGroup still range-checks it.
        /// </summary>
        private int                    _pick = -1;
        /// <summary>
        /// Keys of other variants whose lists in _others took a spread layer hatch; Save writes
        /// each of these lists from _others in full.
        /// </summary>
        private readonly HashSet<string> _spreadKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of the other variants taken when layer 1's hatch is spread; read only while
        /// _spreadSec is set.
        /// </summary>
        private List<string> _spreadSecKeys = new List<string>();
        /// <summary>
        /// Filled on first use by Others and cleared by Load. Save writes the lists under
        /// _spreadKeys from here.
        /// </summary>
        private Dictionary<string, List<VariantBuildUp>> _others;   // the item's other variants
        /// <summary>
        /// A Copy of _secNow taken at spread time, so later edits to layer 1's hatch do not change
        /// what the other variants get.
        /// </summary>
        private AllocatedHatch _spreadSec;                          // their section hatch too, or none

        // =================================================================
        // Load
        // =================================================================
        public BuildUpWindow(BlockDef def, string variantKey)
        {
            InitializeComponent();

            // The window opens as large as this screen allows.
            Hn.FitScreen(this);

            // Makes the host application's main window the native owner; any failure is ignored
            // and the window opens without it.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }

            _def    = def;
            // A null key becomes empty so each comparison with _vk and each Db call gets a string.
            _vk     = variantKey ?? "";
            _variantWords = VariantWords(_vk);
            // This clock times the read (THK, build-ups, Section slot, materials), then is
            // restarted for the first Build.
            var clock = Stopwatch.StartNew();
            // On a failed read _thk stays 0, the same as a size that says no THK.
            try { _thk = Db.ThicknessOfVariant(def.Id, _vk); }
            catch (Exception e) { Fault.Note("BuildUpWindow — the variant's THK is unknown", e); }
            _mmu    = BuildUps.MmPerUnit();

            // Load has to run before Build, which reads _now through Cur.
            Load();
            _readMs = clock.ElapsedMilliseconds;
            // The close guard gets ChangeNames to list what would be lost, and a save action that
            // runs Save_Click and reports success only when nothing is dirty afterwards, as when
            // Save refuses a layer with no material and writes nothing.
            Hn.GuardClose(this, "The Build-Up", ChangeNames,
                          () => { Save_Click(null, null); return !Dirty(); });

            clock.Restart();
            Build();
            _buildMs = clock.ElapsedMilliseconds;
        }

        /// <summary>
        /// Reads the variant's state again and resets all that the window derives from it;
        /// Save_Click calls it after writing so the saved state becomes the baseline.
        /// </summary>
        private void Load()
        {
            List<VariantBuildUp> all;
            // A failed read leaves an empty list and a message in _said, which the next Foot shows
            // instead of its usual text.
            try { all = Db.GetVariantBuildUps(_def.Id, _vk); }
            catch (Exception e) { Fault.Note("BuildUpWindow — the build-ups were not read", e); all = new List<VariantBuildUp>(); _said = "The build-ups could not be read: " + e.Message; }
            // An empty read still gives one build-up named On Grade, so _now starts with at least
            // one entry for Cur to return.
            if (all.Count == 0)
                all.Add(new VariantBuildUp { Name = "On Grade" });
            // Each build-up is passed to EnsurePiece with the item's name and THK before any ids
            // are given.
            foreach (var b in all) BuildUps.EnsurePiece(b, _def.Name, _thk);
            // Every layer without an id is given one here, before anything
            // hangs off it: the section hatch and Use for All Variants both
            // match layers by id.
            foreach (var b in all)
                foreach (var l in b.Layers)
                    if (string.IsNullOrEmpty(l.Id)) l.Id = Guid.NewGuid().ToString("N");
            // _now keeps the read objects, while _was gets copies, so edits to _now leave _was as
            // read.
            _now  = all;
            _was  = all.Select(b => b.Copy()).ToList();
            // The variant's SECTION HATCH — slot 2 of its hatches.
            _secWas = null;
            try
            {
                // When several slot-2 entries have a pattern, the last one read is kept.
                foreach (var h in Db.GetBlockHatches(_def.Id, _vk))
                    if (h != null && h.Slot == 2
                        && !string.IsNullOrEmpty(h.Pattern)) _secWas = h;
            }
            catch (Exception e) { Fault.Note("BuildUpWindow — the variant's Section slot was not read", e); }
            // A separate copy, so editing _secNow never alters _secWas.
            _secNow = _secWas == null ? null : Copy(_secWas);
            ReloadMaterials();
            // The picks and the spread state are reset with the lists, since old indices and
            // spread keys may not match what was just read.
            _cur  = 0;
            _pick = -1;
            // Dropping the cache makes Others read the other variants from disk again on its next
            // use.
            _others = null;
            _spreadKeys.Clear();
            _spreadSec = null;
            _spreadSecKeys = new List<string>();
        }

        // A material may have been put in while this window was not: read the
        // list again (its read is guarded, like every other one).
        private void ReloadMaterials()
        {
            // On a failed read the list is empty, so the material boxes offer only a layer's own
            // unmatched name and Edit the Lists….
            try { _mats = Db.GetBuildUpMaterials(); }
            catch (Exception e) { Fault.Note("BuildUpWindow — the Build-Up Materials list was not read", e); _mats = new List<BuildUpMaterial>(); }
        }

        /// <summary>
        /// A field-by-field copy of slot, pattern, scale, angle, colour and transparency, so
        /// _secWas, _secNow and _spreadSec never share one object.
        /// </summary>
        private static AllocatedHatch Copy(AllocatedHatch a)
        {
            return a == null ? null : new AllocatedHatch { Slot = a.Slot, Pattern = a.Pattern,
                Scale = a.Scale, Angle = a.Angle, Color = a.Color, Transparency = a.Transparency };
        }

        /// <summary>
        /// Joins the first, third and fourth parts of the split key with " · ", skipping blank
        /// ones, and returns empty if the split throws; with parts "", "Concrete", "4\"", "Broom"
        /// the words are "4\" · Broom".
        /// </summary>
        private static string VariantWords(string vk)
        {
            try
            {
                string isy, mat, th, fin;
                CountEngine.SplitVariantKey(vk, out isy, out mat, out th, out fin);
                return string.Join(" · ", new[] { isy, th, fin }.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Clamps _cur into range: with _cur 5 and three build-ups it returns _now[2], and with -1
        /// it returns _now[0]. It needs _now to hold at least one build-up.
        /// </summary>
        private VariantBuildUp Cur
        {
            get { return _now[Math.Max(0, Math.Min(_cur, _now.Count - 1))]; }
        }

        // =================================================================
        // The layer's MATERIAL — looked up by id first, then by name, so a
        // material that was renamed is still recognised.
        // =================================================================
        private BuildUpMaterial MaterialOf(BuildUpLayer l)
        {
            // Null and layer 1 have no material.
            if (l == null || l.IsItem) return null;
            // A match on id wins even when the name differs.
            if (!string.IsNullOrEmpty(l.MaterialId))
                foreach (var m in _mats) if (m.Id == l.MaterialId) return m;
            // The name fallback trims both names and ignores case, so " gravel " finds "Gravel";
            // the first match in _mats is taken.
            string nm = (l.Name ?? "").Trim();
            foreach (var m in _mats)
                if (string.Equals((m.Name ?? "").Trim(), nm, StringComparison.OrdinalIgnoreCase)) return m;
            return null;
        }

        // What this layer's section hatch IS — its own, the material's
        // usual, or none — in ONE place (BuildUps.SectionOf).
        private BuildUps.Section SectionOf(BuildUpLayer l)
        {
            // Hands over _secNow, so layer 1 can take the variant's slot, with this layer's
            // material as the lookup.
            return BuildUps.SectionOf(l, _secNow, (id, name) => MaterialOf(l), _mmu);
        }

        // Did the variant's Section slot change since it was read? Compared by
        // pattern, scale and angle, so a hatch steered back the way it was is
        // not a change.
        private bool SecChanged()
        {
            // A missing hatch and one without a pattern both count as none; if either side is
            // none, it is a change only when the other side is not.
            bool a = _secWas == null || string.IsNullOrEmpty(_secWas.Pattern);
            bool b = _secNow == null || string.IsNullOrEmpty(_secNow.Pattern);
            if (a || b) return a != b;
            // The pattern is compared ignoring case and the numbers within 1e-9, so an angle of 45
            // against 45.0000000001 is not a change; colour and transparency are not compared.
            return !string.Equals(_secWas.Pattern, _secNow.Pattern, StringComparison.OrdinalIgnoreCase)
                || Math.Abs(_secWas.Scale - _secNow.Scale) > 1e-9
                || Math.Abs(_secWas.Angle - _secNow.Angle) > 1e-9;
        }

        // The change, word by word — in one place (BuildUps.PlainChanges).
        internal List<string> ChangeWords()
        {
            // PlainChanges gives one sentence per change in the build-ups, and SecChanged adds
            // whether the Section slot differs.
            var o = BuildUps.PlainChanges(_was, _now, SecChanged());
            int n = SpreadCount();
            // With two spread keys on an item named Pavers, this adds "Save also sets this section
            // hatch on 2 other variants of Pavers."
            if (n > 0) o.Add("Save also sets this section hatch on "
                + (n == 1 ? "1 other variant" : n + " other variants") + " of " + (_def.Name ?? "this item") + ".");
            return o;
        }

        // What the close guard says would be lost: the build-ups that
        // changed, the Section Hatch, the other variants.
        private bool Dirty() { return ChangeWords().Count > 0; }
        /// <summary>
        /// Short names for the close guard. Build-ups are matched to their saved form by name,
        /// ignoring case, so a renamed one is listed under its new name as changed and under its
        /// old one as removed.
        /// </summary>
        internal List<string> ChangeNames()
        {
            var o = new List<string>();
            if (!Dirty()) return o;
            Action<string> add = n =>
            {
                // A blank name is listed as "A Build-Up", and a name already in the list is not
                // added again.
                n = string.IsNullOrWhiteSpace(n) ? "A Build-Up" : n.Trim();
                if (!o.Contains(n)) o.Add(n);
            };
            foreach (var now in _now)
            {
                var was = _was.Find(b => b != null
                    && string.Equals(b.Name, now.Name, StringComparison.OrdinalIgnoreCase));
                // A build-up with no change against its saved namesake is skipped; the Section
                // slot is left out of this comparison and is named on its own below.
                if (was != null && BuildUps.PlainChanges(new List<VariantBuildUp> { was }, new List<VariantBuildUp> { now }, false).Count == 0)
                    continue;
                add(now.Name);
            }
            // A saved build-up whose name is no longer in _now is listed as removed.
            foreach (var was in _was)
                if (was != null && !_now.Exists(n => string.Equals(n.Name, was.Name, StringComparison.OrdinalIgnoreCase)))
                    add(was.Name);
            if (SecChanged()) add("Section Hatch");
            int n2 = SpreadCount();
            if (n2 > 0) add(n2 == 1 ? "1 Other Variant" : n2 + " Other Variants");
            // When changes exist but none of the checks above named one, the change is given as
            // Build-Up Order, as after Make It the First moves an otherwise unchanged build-up.
            if (o.Count == 0) add("Build-Up Order");
            return o;
        }

        // =================================================================
        // Build — the whole window, from _now. Cheap enough to run on every
        // change: a stack is a handful of layers.
        // =================================================================
        private void Build()
        {
            // The flag covers the whole rebuild and is cleared in finally, so an exception while
            // building does not leave the handlers silenced.
            _building = true;
            try
            {
                Title = "Build-Up  ·  " + _def.Name + (_variantWords.Length > 0 ? " " + _variantWords : "");
                NameText.Text = _def.Name + (_variantWords.Length > 0 ? "  " + _variantWords : "");
                NameText.ToolTip = NameText.Text;
                BuildStrip();
                BuildLeft();
                BuildRight();
                Foot();
            }
            finally { _building = false; }
        }

        // A gesture that needs only the picture and the foot redrawn.
        private void Light() { BuildLeft(); Foot(); }

        /// <summary>
        /// One pill per build-up with the shown one lit, then the pill that adds one, then the
        /// shown build-up's depth.
        /// </summary>
        private void BuildStrip()
        {
            LaidOnStrip.Children.Clear();
            for (int i = 0; i < _now.Count; i++)
            {
                // k copies i so each pill's handlers keep their own index rather than the loop's
                // final value.
                int k = i;
                // Showing another build-up clears the pick, since a row index from one stack does
                // not name the same layer in another.
                var p = Hn.Pill(this, _now[i].Name, i == _cur, () => { _cur = k; _pick = -1; Build(); });
                p.Margin = new Thickness(0, 0, 4, 4);
                p.ToolTip = (i == 0 ? "The first build-up: what the Lay window's Laid On starts on. " : "") +
                            "Right-click to rename, make it the first, or remove it.";
                var m = new ContextMenu();
                m.Items.Add(Item("Rename…", () => RenameBuildUp(k)));
                // The first build-up gets no Make It the First entry.
                if (k > 0)
                    m.Items.Add(Item("Make It the First", () => MakeFirst(k)));
                // With a single build-up, Remove is shown disabled with its reason as the tooltip.
                m.Items.Add(Item("Remove…", () => RemoveBuildUp(k),
                    _now.Count < 2 ? "A variant's only build-up stays; clear its layers instead." : null));
                p.ContextMenu = m;
                LaidOnStrip.Children.Add(p);
            }
            // The add pill stays in the strip but is disabled, with the reason, once CanAdd
            // refuses.
            bool cap = BuildUps.CanAdd(_now);
            var add = Hn.Pill(this, "＋ Laid On…", false, AddBuildUp);
            add.BorderThickness = new Thickness(1);
            add.IsEnabled = cap;
            add.ToolTip = cap
                ? "A second way this variant is laid (Over Slab, Vehicular …): it starts with layer 1, the piece"
                : "A variant holds three build-ups at most";
            ToolTipService.SetShowOnDisabled(add, true);
            LaidOnStrip.Children.Add(add);
            // The depth is the shown build-up's TotalMm; Foot sets the same text again.
            DepthText.Text = MadeUnits.Said(Cur.TotalMm) + " deep";
        }

        /// <summary>
        /// off is the reason an entry is disabled, and null leaves it enabled. An exception from
        /// the action is noted and not passed on.
        /// </summary>
        private static MenuItem Item(string text, Action act, string off = null)
        {
            var m = new MenuItem { Header = text, IsEnabled = off == null };
            if (off != null) { m.ToolTip = off; ToolTipService.SetShowOnDisabled(m, true); }
            m.Click += (s, e) => { try { act(); } catch (Exception ex) { Fault.Note("BuildUpWindow — " + text, ex); } };
            return m;
        }

        // ---- LEFT: the section and its bands ------------------------------
        private void BuildLeft()
        {
            LeftHost.Children.Clear();
            var frame = new Border { Background = B("HnShot"), Height = PicH + 8, Padding = new Thickness(2, 4, 2, 4),
                Child = Section() };
            LeftHost.Children.Add(Hn.Group(this, "Section",
                "drawn to read · every number true", null, frame));
            var t = Hn.Table(this, 96);
            // The stack's depth at 1:10: a 300 mm stack reads "1:10 → 30.0 mm deep, true".
            double k = Cur.TotalMm / 10.0;
            Hn.Row(this, t, "Scale", "1:10 → " + k.ToString("0.0", CultureInfo.InvariantCulture) + " mm deep, true");
            Hn.Row(this, t, "Labels", "text 2.5 mm · fanned 4 mm apart");
            LeftHost.Children.Add(Hn.Group(this, "On Paper", "when a section is drawn (Details, owed)", null, t));
        }

        // The whole stack: each band with its hatch (the picked one lit), each
        // membrane a dashed line on its boundary, the ground below it all, and
        // the labels kept apart on the right.
        internal Canvas Section()
        {
            // ClipToBounds keeps a long stack of labels inside the picture.
            var cv = new Canvas { Width = PicW, Height = PicH, ClipToBounds = true };
            var layers = Cur.Layers;
            // The height the bands share: 342 − 14 − 26 − 6 = 296 px, split by PictureDepths.
            double avail = PicH - StackTop - GroundH - 6;
            var heights  = BuildUps.PictureDepths(layers, avail);

            // The sum is 0 when no band got any height, which brings up the hint below.
            double total = heights.Sum();
            double yTop  = StackTop;
            var labels = new List<Tuple<double, string>>();
            var lines  = new List<Tuple<double, BuildUpLayer>>();
            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                // A membrane takes no height: it is a line at the current top, and yTop does not
                // move, so it lies on the boundary with the next band.
                if (l.IsMembrane)
                {
                    lines.Add(Tuple.Create(yTop, l));
                    labels.Add(Tuple.Create(yTop, l.Name + "  (a line)"));
                }
                else
                {
                    double h = heights[i];
                    var s = SectionOf(l);
                    // The band at _pick is drawn with the lit edge.
                    Band(cv, StackX, yTop, StackW, h, s.Pattern, s.Angle, i == _pick, false);
                    // The label is anchored at the band's middle: a band from 14 to 74 px anchors
                    // at 44.
                    labels.Add(Tuple.Create(yTop + h / 2.0, MadeUnits.Plain(l.ThicknessMm) + "  " + l.Name));
                    yTop += h;
                }
            }
            // The ground the stack lies on: drawn, tied to nothing.
            Band(cv, StackX, yTop, StackW, GroundH, Pat("EARTH"), 0, false, true);

            // Each membrane where its boundary is.
            foreach (var m in lines)
                cv.Children.Add(new Line { X1 = StackX, X2 = StackX + StackW, Y1 = m.Item1, Y2 = m.Item1,
                    Stroke = new SolidColorBrush(Color.FromRgb(0xE8, 0xE2, 0xC8)), StrokeThickness = 3,
                    StrokeDashArray = new DoubleCollection { 2.3, 1 } });

            // The labels, top down, each at least 12 px below the one before.
            double last = -100;
            // Labels are sorted by anchor. A membrane anchors at a band's top edge, above that
            // band's middle, so it is listed first.
            foreach (var t in labels.OrderBy(x => x.Item1))
            {
                // Crowded labels are pushed down: anchors at 40, 44 and 47 end at 40, 52 and 64.
                double y = Math.Max(t.Item1, last + 12);
                last = y;
                // The dot stays on the true anchor; only the text moves, and the polyline joins
                // the two.
                double dotX = StackX + StackW * 0.6;
                var dot = new Ellipse { Width = 4, Height = 4, Fill = B("HnInk2") };
                Canvas.SetLeft(dot, dotX - 2);
                Canvas.SetTop(dot, t.Item1 - 2);
                cv.Children.Add(dot);
                cv.Children.Add(new Polyline { Points = new PointCollection {
                        new Point(dotX, t.Item1), new Point(StackX + StackW + 6, y), new Point(LabelX - 4, y) },
                    Stroke = B("HnInk2"), StrokeThickness = 0.8 });
                var word = new TextBlock { Text = t.Item2, FontSize = 10, Foreground = B("HnInk"),
                    MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis };
                Canvas.SetLeft(word, LabelX);
                // The text is raised by 7 px so the 10 pt line sits about level with its leader.
                Canvas.SetTop(word, y - 7);
                cv.Children.Add(word);
            }
            // Shown only when the bands took no height at all.
            if (total <= 0)
            {
                var alone = new TextBlock { Text = "Layer 1 alone so far — Add a Layer below.",
                    FontSize = 10.5, Foreground = B("HnInk3") };
                Canvas.SetLeft(alone, LabelX);
                Canvas.SetTop(alone, StackTop);
                cv.Children.Add(alone);
            }
            return cv;
        }

        /// <summary>
        /// Returns the pattern only when PatHatch gives it a period above 0; otherwise null, which
        /// draws no hatch.
        /// </summary>
        private static string Pat(string p)
        {
            return PatHatch.PeriodOf(p) > 0 ? p : null;
        }

        // One band of the stack: its ground colour, its hatch, its edge
        // (lit when picked, dashed for the ground).
        private void Band(Canvas cv, double x, double y, double w, double h, string pattern, double angle, bool picked, bool ground)
        {
            // The height is at least 1 px, so a band of zero height still shows as a line.
            var fill = new Rectangle { Width = w, Height = Math.Max(1, h),
                Fill = new SolidColorBrush(Color.FromRgb(0x25, 0x27, 0x27)) };
            Canvas.SetLeft(fill, x);
            Canvas.SetTop(fill, y);
            cv.Children.Add(fill);
            // The big picture repeats the hatch about every 10 px; the tiles use 6.
            var ink = HatchInk(pattern, angle, w, h, 10);
            if (ink != null)
            {
                Canvas.SetLeft(ink, x);
                Canvas.SetTop(ink, y);
                cv.Children.Add(ink);
            }
            var edge = new Rectangle { Width = w, Height = Math.Max(1, h),
                Stroke = picked ? B("HnSelEdge") : new SolidColorBrush(Color.FromRgb(0x8E, 0x91, 0x8C)),
                StrokeThickness = picked ? 2 : 0.8 };
            if (ground) edge.StrokeDashArray = new DoubleCollection { 3, 3 };
            Canvas.SetLeft(edge, x);
            Canvas.SetTop(edge, y);
            cv.Children.Add(edge);
        }

        // A pattern drawn into a w × h box, one period about repeatPx wide;
        // null when there is nothing to draw.
        internal static Canvas HatchInk(string pattern, double angle, double w, double h, double repeatPx)
        {
            // Nothing is drawn for an empty pattern or a box under 2 px either way.
            if (string.IsNullOrEmpty(pattern) || w < 2 || h < 2) return null;
            double period;
            // A pattern whose period cannot be read counts as period 0 and draws nothing.
            try { period = PatHatch.PeriodOf(pattern); }
            catch { period = 0; }
            if (period <= 0) return null;
            List<PatHatch.Drawn> drawn;
            // The last argument is pattern units per pixel, with the repeat taken as at least 2
            // px: a period of 20 at repeatPx 10 gives 2, so one period spans about 10 px.
            try { drawn = PatHatch.Build(pattern, 1.0, angle, w, h, period / Math.Max(2, repeatPx)); }
            catch (Exception e) { Fault.Note("BuildUpWindow — a band's pattern was not drawn", e); return null; }
            if (drawn == null) return null;
            // IsHitTestVisible false lets clicks pass through to the tile button or the row
            // underneath.
            var cv = new Canvas { Width = w, Height = h, ClipToBounds = true, IsHitTestVisible = false };
            foreach (var d in drawn)
                cv.Children.Add(new System.Windows.Shapes.Path { Data = d.Geometry,
                    Stroke = new SolidColorBrush(Color.FromArgb(0xD0, 0xDA, 0xDA, 0xD6)),
                    StrokeThickness = 0.8, StrokeDashArray = d.Dashes });
            return cv;
        }

        // ---- the TILES: a layer's hatch, or a membrane's line, in small ---
        private UIElement Tile(BuildUpLayer l, bool lit)
        {
            var cv = new Canvas { Width = 34, Height = 16 };
            // A membrane's tile is only its line, dashed by its linetype, with no background or
            // hatch.
            if (l.IsMembrane)
            {
                cv.Children.Add(new Line { X1 = 1, Y1 = 8, X2 = 33, Y2 = 8,
                    Stroke = new SolidColorBrush(Color.FromRgb(0xE8, 0xE2, 0xC8)), StrokeThickness = 2.4,
                    StrokeDashArray = LinetypeDash(l.Linetype) });
                return cv;
            }
            var s = SectionOf(l);
            var bg = new Rectangle { Width = 34, Height = 16, Fill = new SolidColorBrush(Color.FromRgb(0x25,0x27,0x27)) };
            cv.Children.Add(bg);
            var ink = HatchInk(s.Pattern, s.Angle, 34, 16, 6);
            if (ink != null) cv.Children.Add(ink);
            else if (!s.IsSet)
            {
                // "none" is shown only when SectionOf reports no hatch set; a set pattern that
                // cannot be drawn leaves the tile blank.
                var none = new TextBlock { Text = "none", FontSize = 9, Foreground = B("HnAmber") };
                Canvas.SetLeft(none, 5);
                Canvas.SetTop(none, 2);
                cv.Children.Add(none);
            }
            cv.Children.Add(new Rectangle { Width = 34, Height = 16,
                Stroke = lit ? B("HnSelEdge") : new SolidColorBrush(Color.FromRgb(0x8E,0x91,0x8C)),
                StrokeThickness = lit ? 2 : 0.8 });
            return cv;
        }

        /// <summary>
        /// The linetypes the membrane list offers; a stored name outside this list is put at the
        /// top of the list when that layer is picked.
        /// </summary>
        public static readonly string[] Linetypes = { "DASHED", "DASHED2", "HIDDEN", "HIDDEN2", "DASHDOT", "DOT", "CONTINUOUS" };

        /// <summary>
        /// CONTINUOUS gives null, a solid line; DASHED, DASHED2 and any other name fall to the
        /// default dash. The arrays are in multiples of the stroke width.
        /// </summary>
        private static DoubleCollection LinetypeDash(string lt)
        {
            switch ((lt ?? "").ToUpperInvariant())
            {
                case "CONTINUOUS": return null;
                case "DOT":        return new DoubleCollection { 0.6, 1.4 };
                case "HIDDEN":
                case "HIDDEN2":    return new DoubleCollection { 1.6, 1.0 };
                case "DASHDOT":    return new DoubleCollection { 2.4, 0.8, 0.5, 0.8 };
                default:           return new DoubleCollection { 2.5, 1.2 };
            }
        }

        // ---- RIGHT: the layers themselves ---------------------------------
        private void BuildRight()
        {
            RightHost.Children.Clear();
            var rows = new StackPanel();
            rows.Children.Add(HeadRow());
            var layers = Cur.Layers;
            // ord numbers the bands only: for band, membrane, band the rows read 1, blank, 2,
            // since a membrane is passed 0.
            int ord = 0;
            for (int i = 0; i < layers.Count; i++)
            {
                if (!layers[i].IsMembrane) ord++;
                rows.Children.Add(LayerRow(i, layers[i].IsMembrane ? 0 : ord));
            }
            rows.Children.Add(GroundRow());
            var add = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            var btn = Hn.BtnSmall(this, "＋ Add a Layer", () => AddLayer(false));
            btn.ToolTip = "A band under the last one: pick its material from the list, its thickness in " + MadeUnits.Word();
            var btn2 = Hn.BtnSmall(this, "＋ Add a Membrane", () => AddLayer(true));
            btn2.ToolTip = "A line on a boundary (a DPM, a geotextile): its linetype and its width on paper";
            btn2.Margin = new Thickness(8, 0, 0, 0);
            add.Children.Add(btn); add.Children.Add(btn2);
            rows.Children.Add(add);
            RightHost.Children.Add(Hn.Group(this, "Layers",
                "top first · a click on a hatch opens Pick a Hatch", null, rows));

            // Added under the table; with no valid pick, PickedGroup gives a hint group.
            var pickd = PickedGroup();
            if (pickd != null) RightHost.Children.Add(pickd);
        }

        // The shared columns: number · tile · material/name · thickness · moves.
        private static readonly double[] W = { 16, 40, 0, 56, 72 };

        /// <summary>
        /// A 0 in W becomes a star column taking the rest of the width, which is the material
        /// column.
        /// </summary>
        private Grid RowGrid()
        {
            var g = new Grid { MinHeight = GroundH };
            foreach (double w in W)
                g.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
            return g;
        }

        private static void Put(Grid g, UIElement e, int col)
        {
            Grid.SetColumn(e, col);
            g.Children.Add(e);
        }

        /// <summary>
        /// The thickness caption is right-aligned with a 6 px right margin, like the numbers and
        /// boxes under it.
        /// </summary>
        private UIElement HeadRow()
        {
            var g = RowGrid(); g.MinHeight = 20;
            string[] cap = { "", "Hatch", "Material", MadeUnits.Word(), "" };
            for (int i = 0; i < cap.Length; i++)
                Put(g, new TextBlock { Text = cap[i], FontSize = 10.5, Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = i == 3 ? TextAlignment.Right : TextAlignment.Left,
                    Margin = new Thickness(i == 3 ? 0 : 2, 0, i == 3 ? 6 : 0, 0) }, i);
            return new Border { Child = g, Background = B("HnKeyCell"),
                BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        private UIElement LayerRow(int i, int number)
        {
            var l   = Cur.Layers[i];
            var g   = RowGrid();
            bool pk = i == _pick;

            // A membrane is passed 0 and shows no number.
            Put(g, Hn.Number(new TextBlock { Text = number > 0 ? number.ToString(CultureInfo.InvariantCulture) : "",
                FontSize = 11, Foreground = B("HnInk3"),
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center }), 0);

            var tile = new Button { Content = Tile(l, pk), Padding = new Thickness(0), Margin = new Thickness(2, 0, 2, 0),
                Height = 20, Width = 36, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                ToolTip = l.IsMembrane ? "A membrane is a line: its linetype and width are in the picked row below"
                        : l.IsItem ? "Layer 1's Section hatch — opens Pick a Hatch (its plan hatch stays the Background Hatch)"
                        : "Its section hatch — opens Pick a Hatch" };
            // A band's tile picks the row and opens Pick a Hatch, which rebuilds when it returns;
            // a membrane has no hatch, so its tile only picks the row and rebuilds.
            if (!l.IsMembrane) tile.Click += (s, e) => { _pick = i; PickHatch(i); };
            else               tile.Click += (s, e) => { _pick = i; Build(); };
            Put(g, tile, 1);

            // Layer one's name IS the item's name: shown, not picked from a list.
            if (l.IsItem)
            {
                var piece = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 4, 2) };
                piece.Children.Add(new TextBlock { Text = l.Name ?? "", FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                    Foreground = B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
                piece.Children.Add(new TextBlock { Text = "the piece itself · its THK", FontSize = 10, Foreground = B("HnInk3") });
                Put(g, piece, 2);
            }
            else Put(g, MaterialBox(l), 2);

            // A membrane has no thickness to edit.
            if (l.IsMembrane)
                Put(g, new TextBlock { Text = "a line", FontSize = 10.5, Foreground = B("HnInk3"),
                    TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0) }, 3);
            else if (l.IsItem && _thk > 0)
                // The piece's thickness is the variant's THK: shown, not edited.
                Put(g, Hn.Number(new TextBlock { Text = MadeUnits.Plain(l.ThicknessMm), FontSize = 11.5,
                    Foreground = B("HnInk2"), TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "The variant's THK, from its size — change the size to change it" }), 3);
            else
            {
                // A layer's one thickness, typed in any unit and kept in mm.
                var box = Hn.Box(this, MadeUnits.Box(l.ThicknessMm), s =>
                {
                    // Text changes raised while the row is being built are ignored.
                    if (_building) return;
                    // Any unit MadeUnits can read is kept as mm; a negative or unreadable entry
                    // leaves the layer as it was and says why in the foot. Only the strip, the
                    // picture and the foot are redrawn, so the box being typed in is not replaced.
                    double mm; if (MadeUnits.Parse(s, out mm) && mm >= 0)
                    { l.ThicknessMm = mm; BuildStrip(); Light(); }
                    else Say("A thickness is a size in " + MadeUnits.Word() + " — " + s + " is not.", true);
                });
                box.Width = 48; box.HorizontalContentAlignment = HorizontalAlignment.Right;
                box.Margin = new Thickness(0, 2, 6, 2);
                box.ToolTip = l.IsItem ? "The piece's THK (its size does not say one)"
                             : "One fixed thickness, " + MadeUnits.Word() + " (any unit may be typed)";
                Put(g, box, 3);
            }

            var moves = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Layer 1 blocks all three moves with one reason.
            string blocked = l.IsItem ? "Layer 1 is the piece: nothing goes above it and it stays" : null;
            // Up is blocked for layer 1 and for the row at index 1, which would swap with layer 1.
            moves.Children.Add(Hn.RowAct(this, "↑", "Move it up",
                l.IsItem || i <= 1 ? (blocked ?? "Nothing goes above layer 1") : null,
                () => Move(i, -1)));
            // Down is blocked for layer 1 and for the last row.
            moves.Children.Add(Hn.RowAct(this, "↓", "Move it down",
                !l.IsItem && i < Cur.Layers.Count - 1 ? null : (blocked ?? "It is the last"),
                () => Move(i, +1)));
            moves.Children.Add(Hn.RowAct(this, "✕", "Take it out of this build-up", blocked, () => Remove(i)));
            Put(g, moves, 4);

            var row = new Border { Child = g, BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = pk ? B("HnSel") : Brushes.Transparent, Cursor = Cursors.Hand };
            // A click on the row picks it unless it landed in one of its controls; a click on the
            // row already picked does nothing, so no rebuild runs.
            row.MouseLeftButtonUp += (s, e) =>
            {
                if (InControl(row, e)) return;
                if (_pick == i) return;
                _pick = i; Build();
            };
            return row;
        }

        // True when the click landed on a control in the clicked row — a
        // TextBox, a ComboBox, a button — so the gesture is the control's own.
        private static bool InControl(FrameworkElement row, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to the row, through the visual parent for visuals
            // and the logical parent for anything else (a text run, for one), and stops at the
            // row.
            var d = e == null ? null : e.OriginalSource as DependencyObject;
            while (d != null && !ReferenceEquals(d, row))
            {
                if (d is System.Windows.Controls.TextBox || d is System.Windows.Controls.ComboBox
                    || d is ButtonBase || d is ComboBoxItem) return true;
                d = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>
        /// The list holds only materials of the layer's own kind, band or membrane.
        /// </summary>
        private UIElement MaterialBox(BuildUpLayer l)
        {
            var cb = new ComboBox { FontSize = 11.5, Height = 20, Margin = new Thickness(4,2,4,2),
                VerticalAlignment = VerticalAlignment.Center };
            var m = MaterialOf(l);
            // A name with no match goes first, in amber and with a null Tag, so the layer shows as
            // it stands.
            if (m == null && !string.IsNullOrWhiteSpace(l.Name))
                cb.Items.Add(new ComboBoxItem { Content = l.Name + NotInList, Tag = null, Foreground = B("HnAmber") });
            foreach (var x in _mats)
                if (x.IsMembrane == l.IsMembrane)
                    cb.Items.Add(new ComboBoxItem { Content = x.Name, Tag = x });
            cb.Items.Add(new ComboBoxItem { Content = EditLists, Tag = "lists", FontStyle = FontStyles.Italic });
            // Selects the matched material, or else the unmatched-name entry, the only item with a
            // null Tag; a layer with no name and no match gets no selection.
            foreach (ComboBoxItem it in cb.Items)
                if ((m != null && ReferenceEquals(it.Tag, m)) || (m == null && it.Tag == null))
                { cb.SelectedItem = it; break; }
            if (cb.SelectedItem == null && cb.Items.Count > 1 && string.IsNullOrWhiteSpace(l.Name))
                cb.Text = "";
            cb.ToolTip = m == null
                ? (string.IsNullOrWhiteSpace(l.Name) ? "Pick its material"
                   : l.Name + " is not in Build-Up Materials — pick one, or add it in Edit the Lists")
                : (m.Words ?? m.Name);
            // Edit the Lists… opens the lists and rebuilds. A material is copied into the layer by
            // TakeMaterial, and the layer is picked again by reference, since _pick may have
            // pointed at another row.
            cb.SelectionChanged += (s, e) =>
            {
                if (_building) return;
                var it = cb.SelectedItem as ComboBoxItem; if (it == null) return;
                if ("lists".Equals(it.Tag)) { OpenLists(); return; }
                // The unmatched-name entry carries no material and changes nothing.
                var picked = it.Tag as BuildUpMaterial; if (picked == null) return;
                BuildUps.TakeMaterial(l, picked, _mmu);
                _pick = Cur.Layers.IndexOf(l);
                Build();
            };
            return cb;
        }

        private UIElement GroundRow()
        {
            // Drawn like the picture's ground, with the EARTH hatch and a dashed edge; its text
            // spans the material, thickness and move columns, and it has no controls.
            var g = RowGrid();
            var tile = new Canvas { Width = 34, Height = 16, Margin = new Thickness(2, 0, 2, 0) };
            tile.Children.Add(new Rectangle { Width = 34, Height = 16,
                Fill = new SolidColorBrush(Color.FromRgb(0x25,0x27,0x27)) });
            var gi = HatchInk(Pat("EARTH"), 0, 34, 16, 6);
            if (gi != null) tile.Children.Add(gi);
            tile.Children.Add(new Rectangle { Width = 34, Height = 16,
                Stroke = new SolidColorBrush(Color.FromRgb(0x8E,0x91,0x8C)), StrokeThickness = 0.8,
                StrokeDashArray = new DoubleCollection { 3, 3 } });
            Put(g, tile, 1);
            var t = new TextBlock { Text = "Ground · closes the stack, drawn, not a layer", FontSize = 11, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,0,0,0) };
            Grid.SetColumnSpan(t, 3);
            Put(g, t, 2);
            return new Border { Child = g, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0,0,0,1) };
        }

        // ---- the picked row: its section hatch, or a membrane's linetype and
        // width, and the words its section label says ---------------------
        private UIElement PickedGroup()
        {
            var layers = Cur.Layers;
            // No pick, or a pick left out of range, shows a hint instead.
            if (_pick < 0 || _pick >= layers.Count)
                return Hn.Group(this, "The Picked Row", null, null,
                    Hn.Hint(this, "Click a row to see its section hatch and its words. " +
                        "Layer 1 is the piece: its section hatch is its own, its plan hatch stays the Background Hatch."));
            var l = layers[_pick];
            var t = Hn.Table(this, 96);
            if (!l.IsMembrane)
            {
                var s = SectionOf(l); var m = MaterialOf(l);
                // Layer 1 names the Section slot. Another band says the material's usual when
                // SectionOf took it from the material or when the layer still matches that
                // material, this layer's own when it has a hatch of its own, and nothing when none
                // is set.
                string from = l.IsItem ? "· the variant's Section slot"
                    : (s.From == BuildUps.SectionFrom.Material ? "· the material's usual"
                       : (m != null && BuildUps.IsUsual(l, m, _mmu)) ? "· the material's usual"
                       : (s.IsSet ? "· this layer's own" : ""));
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(Tile(l, false));
                panel.Children.Add(new TextBlock { Text = s.IsSet ? s.Pattern : "none",
                    FontFamily = new FontFamily("Consolas"), Margin = new Thickness(6,0,4,0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = s.IsSet ? B("HnInk") : B("HnAmber") });
                panel.Children.Add(new TextBlock { Text = from, FontSize = 10.5, Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center });
                var pick = Hn.BtnSmall(this, "Pick a Hatch…", () => PickHatch(_pick));
                pick.Margin = new Thickness(8,0,0,0);
                panel.Children.Add(pick);
                // The reset is offered only on a band with a known material whose hatch no longer
                // matches that material.
                if (!l.IsItem && m != null && !BuildUps.IsUsual(l, m, _mmu))
                {
                    var usual = Hn.BtnSmall(this, "↺ The Material's", () =>
                    {
                        // Back to the material's usual hatch, keeping the
                        // layer's own thickness.
                        double keep = l.ThicknessMm;
                        BuildUps.TakeMaterial(l, m, _mmu);
                        l.ThicknessMm = keep;
                        Build();
                    });
                    usual.ToolTip = "Back to " + m.Name + "'s usual section hatch (" + (m.Pattern ?? "none") + ")";
                    usual.Margin = new Thickness(4,0,0,0);
                    panel.Children.Add(usual);
                }
                Hn.RowCell(this, t, "Section Hatch", panel);
                // The item's plan hatch, shown beside its section hatch.
                if (l.IsItem)
                {
                    // The plan hatch is read from slot 0 on each rebuild while layer 1 is picked;
                    // the last slot-0 entry with a pattern wins, and a failed read leaves "none".
                    string plan = "none";
                    try
                    {
                        foreach (var h in Db.GetBlockHatches(_def.Id, _vk))
                            if (h != null && h.Slot == 0
                                && !string.IsNullOrEmpty(h.Pattern)) plan = h.Pattern;
                    }
                    catch (Exception e) { Fault.Note("BuildUpWindow — the Background Hatch was not read", e); }
                    Hn.Row(this, t, "Plan", plan + " — the Background Hatch, never drawn in a section", true);
                }
            }
            else
            {
                var lt = new ComboBox { FontSize = 11.5, Height = 20,
                    Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
                foreach (var x in Linetypes) lt.Items.Add(x);
                // A membrane with no linetype shows as DASHED, which also gets the default dash; a
                // stored name outside Linetypes is inserted at the top so it can be selected.
                string cur = string.IsNullOrEmpty(l.Linetype) ? "DASHED" : l.Linetype;
                if (!Linetypes.Contains(cur, StringComparer.OrdinalIgnoreCase)) lt.Items.Insert(0, cur);
                lt.SelectedItem = lt.Items.Cast<object>()
                    .FirstOrDefault(x => string.Equals(x as string, cur, StringComparison.OrdinalIgnoreCase));
                lt.SelectionChanged += (s, e) =>
                {
                    if (_building) return;
                    // The name is stored as the list has it, so a pick from the list is upper
                    // case.
                    l.Linetype = lt.SelectedItem as string; Build();
                };
                Hn.RowCell(this, t, "Linetype", lt);
                // Its width on paper, in millimetres, more than 0 and at most 5.
                var pm = Hn.Box(this, BuildUps.PaperMm(l.PaperMm > 0 ? l.PaperMm : 0.35),
                    s =>
                    {
                        if (_building) return;
                        double mm;
                        // Read with the invariant culture, so "0.5" takes a dot on any system; 0
                        // or 6 are refused with a message, and the width stays as it was.
                        if (double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out mm)
                            && mm > 0 && mm <= 5) { l.PaperMm = mm; Light(); }
                        else Say("A line's width is millimetres on paper, more than 0 and at most 5.", true);
                    });
                pm.Width = 64; pm.HorizontalAlignment = HorizontalAlignment.Left;
                pm.ToolTip = "Its width on paper, mm — the same at every scale (Ink law)";
                var pr = new StackPanel { Orientation = Orientation.Horizontal };
                pr.Children.Add(pm);
                pr.Children.Add(new TextBlock { Text = "mm on paper", Margin = new Thickness(6,0,0,0),
                    Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
                Hn.RowCell(this, t, "Width", pr);
            }
            // A layer other than layer 1 with no name gets this amber row, and Save refuses to
            // write while one remains.
            if (!l.IsItem && string.IsNullOrWhiteSpace(l.Name))
                Hn.Row(this, t, "Material", "none yet — pick it in the row above; its last entry, Edit the Lists…, adds one", false, "amber");
            // The words a section label says for this layer.
            var dsc = Hn.Box(this, l.Description ?? "", s => { if (_building) return; l.Description = s; Foot(); });
            dsc.ToolTip = "What a section label says for this layer";
            Hn.RowCell(this, t, "Words", dsc);
            return Hn.Group(this, l.IsItem ? (l.Name ?? "Layer 1") : (string.IsNullOrWhiteSpace(l.Name) ? "A New Layer" : l.Name),
                "the picked row", null, t);
        }

        // =================================================================
        // Behaviour
        // =================================================================
        private void AddLayer(bool membrane)
        {
            // A membrane starts DASHED at 0.35 mm on paper; a band starts with no linetype and no
            // paper width.
            var l = new BuildUpLayer { Kind = membrane ? "membrane" : "band",
                Function = membrane ? "Membrane" : "",
                Linetype = membrane ? "DASHED" : null, PaperMm = membrane ? 0.35 : 0 };
            // The first material of the right kind not yet used in this
            // build-up; with none, a band starts 50 mm thick.
            var m = _mats.FirstOrDefault(x => x.IsMembrane == membrane
                && !Cur.Layers.Any(y => y.MaterialId == x.Id));
            // The material taken is the first of the right kind whose id is not on any layer here:
            // with Gravel used and Sand not, a new band takes Sand.
            if (m != null) BuildUps.TakeMaterial(l, m, _mmu);
            else if (!membrane) l.ThicknessMm = 50;
            // The new layer goes at the bottom, just above the ground, and becomes the pick.
            Cur.Layers.Add(l);
            _pick = Cur.Layers.Count - 1;
            Build();
            // Scrolls the layers to the new row; a failure here loses only the scroll.
            try { RightScroll.ScrollToEnd(); } catch { }
        }

        private void Move(int i, int by)
        {
            var layers = Cur.Layers; int j = i + by;
            // Both indices must be at least 1, so layer 1 neither moves nor is swapped into:
            // Move(2, -1) swaps rows 2 and 1, while Move(1, -1) does nothing.
            if (j < 1 || j >= layers.Count || i < 1) return;     // layer 1 stays first
            var t = layers[i]; layers[i] = layers[j]; layers[j] = t;
            // The pick follows the moved layer.
            _pick = j; Build();
        }

        private void Remove(int i)
        {
            var layers = Cur.Layers;
            if (i < 1 || i >= layers.Count) return;              // layer 1 is the piece: it is not removed
            layers.RemoveAt(i);
            _pick = -1; Build();
        }

        private void PickHatch(int i)
        {
            var layers = Cur.Layers; if (i < 0 || i >= layers.Count || layers[i].IsMembrane) return;
            var l = layers[i];
            int ord = 0;
            // ord is the band number shown in the table: membranes up to and including i are not
            // counted.
            for (int k = 0; k <= i; k++) if (!layers[k].IsMembrane) ord++;
            AllocatedHatch cur, was;
            // Layer 1 works on the variant's Section slot; any other band on its own hatch.
            if (l.IsItem) { cur = _secNow; was = _secWas; }
            else
            {
                var s = SectionOf(l);
                // The picker is handed the layer's scale divided by _mmu, the reverse of the
                // multiply applied when a pick is stored.
                cur = s.IsSet ? new AllocatedHatch { Slot = 2, Pattern = s.Pattern,
                    Scale = s.Scale / _mmu, Angle = s.Angle } : null;
                // The saved hatch is found by layer id across all saved build-ups; a layer added
                // since the load has no saved match and gets none.
                var old = _was.SelectMany(b => b.Layers)
                             .FirstOrDefault(x => !string.IsNullOrEmpty(l.Id) && x.Id == l.Id);
                was = old != null && !string.IsNullOrEmpty(old.Pattern)
                    ? new AllocatedHatch { Slot = 2, Pattern = old.Pattern,
                        Scale = old.Scale / _mmu, Angle = old.Angle } : null;
            }
            // "For All Variants" here spreads THIS layer's section hatch and
            // nothing else.
            HatchPickWindow pw;
            try
            {
                pw = new HatchPickWindow("Section", "Layer " + ord, l.IsItem
                      ? "Layer 1 is the piece: pick its SECTION hatch. Its plan hatch stays the Background Hatch."
                      : "Pick " + (l.Name ?? "this layer") + "'s section hatch.",
                    cur == null ? null : cur.Pattern).ForCardSlot(cur, was).OfferAllVariants(_def.Name, AllCount(l));
                pw.Title = "Pick a Hatch  ·  Layer " + ord + ", Section";
                pw.Owner = this;
            }
            catch (Exception e) { Fault.Note("BuildUpWindow — Pick a Hatch did not open", e);
                    Say("Pick a Hatch did not open: " + e.Message, true); return; }
            // Closing the picker without a choice changes nothing but keeps the row picked.
            if (!pw.ShowDialog().GetValueOrDefault())
            {
                _pick = i; Build(); return;
            }
            // Cleared empties the Section slot for layer 1, or the layer's own pattern for any
            // other band.
            if (pw.Cleared)
            {
                if (l.IsItem)      _secNow = null;
                else             { l.Pattern = null; }
            }
            else if (pw.Chosen != null && !string.IsNullOrEmpty(pw.Chosen.HatchPattern))
            {
                // A picked scale of 0 or less counts as 1; only layer 1's pick carries
                // transparency.
                if (l.IsItem)
                    _secNow = new AllocatedHatch { Slot = 2, Pattern = pw.Chosen.HatchPattern,
                        Scale = pw.PickScale > 0 ? pw.PickScale : 1.0, Angle = pw.PickAngle,
                        Transparency = pw.PickTransparency };
                else
                {
                    l.Pattern = pw.Chosen.HatchPattern;
                    // The same rule for a band, then times _mmu: a pick of 2 at 25.4 mm per unit
                    // is stored as 50.8.
                    l.Scale   = (pw.PickScale > 0 ? pw.PickScale : 1.0) * _mmu; l.Angle = pw.PickAngle; l.Shapes = 0;
                }
                // Spreading follows only a chosen pattern, never a clear.
                if (pw.ForAllVariants) SpreadToAll(l);
            }
            _pick = i; Build();
        }

        // Every OTHER variant of this item, read once.
        private Dictionary<string, List<VariantBuildUp>> Others()
        {
            // Read once per load; Load sets the cache back to null.
            if (_others != null) return _others;
            _others = new Dictionary<string, List<VariantBuildUp>>(StringComparer.Ordinal);
            try
            {
                foreach (var v in Db.GetDeclaredVariants(_def.Id))
                {
                    // This variant itself is skipped, and a null key is stored as empty.
                    if (string.Equals(v ?? "", _vk, StringComparison.Ordinal)) continue;
                    // A key listed twice is read only once.
                    if (!_others.ContainsKey(v ?? "")) _others[v ?? ""] = Db.GetVariantBuildUps(_def.Id, v ?? "");
                }
            }
            catch (Exception e) { Fault.Note("BuildUpWindow — the item's other variants were not read; Use for All Variants offers none", e); }
            return _others;
        }

        // The "All Variants" count: this one, and the others that have the
        // layer being changed (every other variant for layer 1).
        private int AllCount(BuildUpLayer l)
        {
            // Layer 1 with three other variants gives 4; any other layer counts this variant plus
            // those VariantsWithLayer finds.
            var o = Others();
            return 1 + (l.IsItem ? o.Count : BuildUps.VariantsWithLayer(o, l));
        }

        // Remember to write this pick into the other variants as well: layer
        // 1's section hatch onto every other variant, any other layer's onto
        // the variants that have that layer (BuildUps.SpreadSection).
        internal void SpreadToAll(BuildUpLayer l)
        {
            if (l.IsItem)
            {
                // With no section pattern on layer 1 there is nothing to spread, and the earlier
                // spread state stays.
                if (_secNow == null || string.IsNullOrEmpty(_secNow.Pattern)) return;
                _spreadSec = Copy(_secNow);
                // The keys are copied now, so the set is fixed at the time of the spread.
                _spreadSecKeys = Others().Keys.ToList();
                return;
            }
            // Keys returned by SpreadSection join the set; a key spread twice counts once.
            foreach (var key in BuildUps.SpreadSection(Others(), l, l.Pattern, l.Scale, l.Angle))
                _spreadKeys.Add(key);
        }
        internal int SpreadCount()
        {
            // Counts distinct variants over both kinds of spread, so a variant that got both
            // counts once.
            var keys = new HashSet<string>(_spreadKeys, StringComparer.Ordinal);
            if (_spreadSec != null) foreach (var k in _spreadSecKeys) keys.Add(k);
            return keys.Count;
        }

        // Another way this variant is laid: it starts with layer 1, the
        // piece; a name this variant already lays is refused while typed.
        private void AddBuildUp()
        {
            // Refused with a message when CanAdd says no.
            if (!BuildUps.CanAdd(_now))
            { Say("A variant holds three build-ups at most.", true); return; }
            string proposed = BuildUps.NextName(_now);
            // The prompt checks each typed name with NameProblem; -1 exempts no build-up from the
            // duplicate check.
            var tb = new TextPromptWindow("Add a Build-Up",
                "What is it laid on? (Over Slab, Vehicular …)", proposed,
                "It starts with layer 1, the piece itself; Copy From… can fill it.")
                .Checking(s => NameProblem(s, -1)).Act("Add the Build-Up");
            try { tb.Owner = this; } catch { }
            // Cancel or a blank name adds nothing.
            if (!tb.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(tb.Value)) return;
            var b = new VariantBuildUp { Name = tb.Value.Trim() };
            var piece = Cur.Layers.FirstOrDefault(x => x.IsItem);
            // The new build-up starts with a copy of the shown build-up's layer 1 with its id
            // cleared, or else a new piece layer made from the item's name and THK.
            b.Layers.Add(piece != null ? Fresh(piece) : BuildUps.PieceLayer(_def.Name, _thk));
            // It becomes the shown build-up with nothing picked.
            _now.Add(b);
            _cur  = _now.Count - 1;
            _pick = -1;
            Build();
        }

        // A copy of the item's own layer, with no id of its own yet.
        private static BuildUpLayer Fresh(BuildUpLayer l)
        {
            var c = l.Copy(); c.Id = null; return c;
        }

        // The naming law: a name with letters, and no other build-up of this
        // variant by the same name. null when the text may be used.
        private string NameProblem(string s, int except)
        {
            // Trimmed and compared ignoring case: with " over slab " typed while "Over Slab"
            // exists, the name is refused.
            string n = (s ?? "").Trim();
            if (n.Length == 0) return "A build-up needs a name.";
            for (int i = 0; i < _now.Count; i++)
                if (i != except && string.Equals(_now[i].Name, n, StringComparison.OrdinalIgnoreCase))
                    return n + " is already one of this variant's build-ups.";
            return null;
        }

        /// <summary>
        /// The build-up being renamed is exempt from the duplicate check, so keeping its own name
        /// passes.
        /// </summary>
        private void RenameBuildUp(int k)
        {
            var tb = new TextPromptWindow("Rename the Build-Up", "Its new name", _now[k].Name, null)
                .Checking(s => NameProblem(s, k)).Act("Rename");
            try { tb.Owner = this; } catch { }
            if (!tb.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(tb.Value)) return;
            _now[k].Name = tb.Value.Trim(); Build();
        }

        private void MakeFirst(int k)
        {
            // Index 0 and out-of-range indices do nothing.
            if (k <= 0 || k >= _now.Count) return;
            // With [A, B, C] and k 2 the order becomes [C, A, B].
            var b = _now[k]; _now.RemoveAt(k); _now.Insert(0, b);
            _cur = 0; Build();
        }

        private void RemoveBuildUp(int k)
        {
            // The last remaining build-up is not removed.
            if (_now.Count < 2) return;
            int n = _now[k].Layers.Count;
            // Asks first; Keep It leaves the list as it is.
            if (!BuildUpAsk.Ask(this, "Remove " + _now[k].Name + "?",
                    "This variant would no longer be laid " + _now[k].Name + ": its " + (n == 1 ? "1 layer goes" : n + " layers go")
                    + " with it. Nothing is kept until you Save Build-Up.", "Remove " + _now[k].Name, "Keep It")) return;
            // The first build-up is shown after a removal.
            _now.RemoveAt(k); _cur = 0; _pick = -1; Build();
        }

        private void CopyFrom_Click(object sender, RoutedEventArgs e)
        {
            List<Db.BuildUpSource> all;
            try { all = Db.BuildUpSources(); }
            catch (Exception ex) { Fault.Note("BuildUpWindow — Copy From… could not list the build-ups", ex); Say("The build-ups could not be listed: " + ex.Message, true); return; }
            // Never this very variant of this project.
            all = all.Where(s => !s.ThisJob
                || s.BlockId != _def.Id || s.VariantKey != _vk).ToList();
            var w = new BuildUpCopyFromWindow(all, _def.Name + (_variantWords.Length > 0 ? " " + _variantWords : ""));
            try { w.Owner = this; } catch { }
            if (!w.ShowDialog().GetValueOrDefault() || w.Chosen == null) return;
            // Layer 1 is taken from the first build-up, or made fresh from the item's name and
            // THK, and handed to CopyFrom as this variant's piece.
            var piece = _now.Count > 0 ? _now[0].Layers.FirstOrDefault(x => x.IsItem) : null;
            var got = BuildUps.CopyFrom(w.Chosen.BuildUps, piece ?? BuildUps.PieceLayer(_def.Name, _thk));
            foreach (var b in got) BuildUps.EnsurePiece(b, _def.Name, _thk);
            // A source with nothing to copy leaves _now as it was.
            if (got.Count == 0) { Say(w.Chosen.ItemName + " has no build-up to copy.", true); return; }
            // Every build-up is replaced, while _was is not, so the foot reports the change until
            // Save or Cancel.
            _now = got; _cur = 0; _pick = -1; Build();
            Say("Copied from " + w.Chosen.ItemName + (w.Chosen.ThisJob ? "" : " (" + w.Chosen.ProjectName + ")")
                + ": " + string.Join(" · ", _now.Select(b => b.Name))
                + ". Layer 1 stays this variant's. Save Build-Up keeps it.", false);
        }

        /// <summary>
        /// Opens the lists window modally, then reloads the materials and rebuilds, even when the
        /// window did not open.
        /// </summary>
        private void OpenLists()
        {
            try
            {
                var w = new EditListsWindow();
                try { w.Owner = this; } catch { }
                w.ShowDialog();
            }
            catch (Exception ex)
            {
                Fault.Note("BuildUpWindow — Edit the Lists did not open", ex);
                Say("Edit the Lists did not open: " + ex.Message, true);
            }
            // A material may have been added while this window was open.
            ReloadMaterials();
            Build();
        }

        // =================================================================
        // The foot, the state strip, and Save / Cancel
        // =================================================================
        private string _said;

        /// <summary>
        /// bad chooses the amber dot; otherwise the dot takes the ok colour.
        /// </summary>
        private void Say(string s, bool bad)
        {
            FootLine.Text = s ?? "";
            FootLine.ToolTip = FootLine.Text;
            StateDot.Fill = B(bad ? "HnAmber" : "HnOk");
        }

        private void Foot()
        {
            DepthText.Text = MadeUnits.Said(Cur.TotalMm) + " deep";
            var ch = ChangeWords();
            bool diff = ch.Count > 0;
            // Save is enabled only while ChangeWords reports a change.
            SaveBtn.IsEnabled = diff;
            SaveBtn.ToolTip = diff ? "Writes the build-ups to this project's file" + (SecChanged() ? " and layer 1's section hatch to the variant" : "") + ". No drawing is touched. Cancel is the undo." : "Nothing changed yet";
            ToolTipService.SetShowOnDisabled(SaveBtn, true);
            // A message left by Load is shown once in amber, then cleared so later calls show the
            // usual text.
            if (_said != null) { Say(_said, true); _said = null; return; }
            if (diff) { Say("Not saved yet. " + string.Join(" ", ch) + " No drawing is touched.", true); return; }
            Say(_now.Count + (_now.Count == 1 ? " build-up" : " build-ups") + ": "
                + string.Join(" · ", _now.Select(b => b.Name + " " + MadeUnits.Said(b.TotalMm))) + ". Nothing to save.", false);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var ch = ChangeWords();
            // With nothing changed, nothing is written and Saved stays as it was.
            if (ch.Count == 0) return;
            try
            {
                // A layer other than layer 1 with no name stops the whole save before any write.
                if (_now.SelectMany(b => b.Layers).FirstOrDefault(l => !l.IsItem && string.IsNullOrWhiteSpace(l.Name)) != null)
                { Say("A layer has no material yet — pick one in its row, or take it out.", true); return; }
                // The build-ups are written before the Section slot and the spreads; if a later
                // write throws, the earlier writes stay and the foot says Not saved.
                Db.SaveVariantBuildUps(_def.Id, _vk, _now);
                if (SecChanged())
                {
                    // The variant's Section slot: an empty pattern clears it.
                    if (_secNow == null || string.IsNullOrEmpty(_secNow.Pattern))
                        Db.SetBlockHatch(_def.Id, _vk, 2, "", 1, 0, null, 0);
                    else Db.SetBlockHatch(_def.Id, _vk, 2, _secNow.Pattern,
                        _secNow.Scale > 0 ? _secNow.Scale : 1, _secNow.Angle, _secNow.Color, _secNow.Transparency);
                }
                // Each other variant a hatch was spread to, written in full.
                foreach (var key in _spreadKeys)
                    if (_others != null && _others.ContainsKey(key))
                        Db.SaveVariantBuildUps(_def.Id, key, _others[key]);
                // Layer 1's spread writes the copied hatch to slot 2 of each other variant taken,
                // with a scale of 0 or less written as 1.
                if (_spreadSec != null)
                    foreach (var key in _spreadSecKeys)
                        Db.SetBlockHatch(_def.Id, key, 2, _spreadSec.Pattern,
                            _spreadSec.Scale > 0 ? _spreadSec.Scale : 1, _spreadSec.Angle,
                            _spreadSec.Color, _spreadSec.Transparency);
            }
            catch (Exception ex) { Fault.Note("BuildUpWindow — the build-up was not saved", ex); Say("Not saved: " + ex.Message, true); return; }
            Saved = true;
            // The reload makes the saved state the new _was and clears the spreads and the pick;
            // the shown build-up index is kept when it still fits, so index 2 of three stays 2.
            int was = _cur; Load(); _cur = Math.Min(was, _now.Count - 1); Build();
            Say("Saved. " + string.Join(" ", ch) + " No drawing was touched.", false);
        }

        /// <summary>
        /// Cancel writes nothing; it only closes the window.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }

        // The app's own colours.
        private Brush B(string key) { return Hn.Br(this, key); }
    }
}
