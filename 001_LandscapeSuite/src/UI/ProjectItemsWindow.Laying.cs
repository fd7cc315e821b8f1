using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow
    {
        /// <summary>
        /// The Project in Flower: the twelve months as one row of cells, each with how
        /// many of the project's plants flower then, the plants named in its tip, and a
        /// hint for plants whose card has no bloom months.
        /// </summary>
        internal UIElement InFlowerGroup(List<LandscapeSuite.Core.Placing.Bloomer> plants)
        {
            var counts = LandscapeSuite.Core.Placing.InFlower.Counts(plants);
            StackPanel body = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };

            UniformGrid cal = new UniformGrid
            {
                Columns = 12,
                Rows = 1,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            for (int m = 1; m <= 12; m++)
            {
                // Month m runs 1 to 12 and reads counts and the short and long month names at m -
                // 1, so each of those must hold twelve entries in calendar order.
                bool any = counts[m - 1] > 0;
                var inThis = plants.Where(p => p.Months.Contains(m)).Select(p => p.Name).ToArray();
                // The brush is read as a SolidColorBrush only so its colour can be tinted. If the
                // resource is another kind of brush, tick is null and a flowering cell falls back
                // to the sunken background.
                SolidColorBrush tick = Hn.Br(this, "HnOk") as SolidColorBrush;

                StackPanel cell = new StackPanel();
                cell.Children.Add(new TextBlock
                {
                    Text = LandscapeSuite.Core.Placing.InFlower.Short[m - 1],
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = Hn.Br(this, "HnInk3")
                });
                cell.Children.Add(new Border
                {
                    Height = 16,
                    Margin = new Thickness(1, 2, 1, 0),
                    BorderThickness = new Thickness(1),
                    BorderBrush = any ? Hn.Br(this, "HnOk") : Hn.Br(this, "HnEdge"),
                    Background = any && tick != null
                        ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(64, tick.Color.R, tick.Color.G, tick.Color.B))
                        : Hn.Br(this, "HnSunken"),
                    ToolTip = LandscapeSuite.Core.Placing.InFlower.Long[m - 1] + (inThis.Length > 0
                        ? " — in flower: " + string.Join(", ", inThis)
                        : " — nothing in flower"),
                    Child = new TextBlock
                    {
                        Text = LandscapeSuite.Core.Placing.InFlower.Cell(counts, m),
                        FontSize = 10,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = any ? Hn.Br(this, "HnOk") : Hn.Br(this, "HnInk3")
                    }
                });
                cal.Children.Add(cell);
            }
            body.Children.Add(cal);
            body.Children.Add(Hn.Hint(this, LandscapeSuite.Core.Placing.InFlower.ProjectWords(counts)));

            // A plant with no bloom months is counted in no month cell, so it is named here.
            // Otherwise it would drop out of the calendar without a trace.
            int nh = plants.Count(p => p.Months.Count == 0);
            if (nh > 0)
                body.Children.Add(Hn.Hint(this, nh + (nh == 1 ? " plant has" : " plants have") +
                                       " no bloom months on the card: set them there, and they count."));

            // The folded state is kept under the fixed key "c:~inflower" in _folded. A rebuilt
            // group then opens as the designer left it.
            return Hn.Group(this, "The Project in Flower",
                "Softscape · " + plants.Count + (plants.Count == 1 ? " plant" : " plants"),
                null, body, false, _folded.Contains("c:~inflower"),
                shut => { if (shut) _folded.Add("c:~inflower"); else _folded.Remove("c:~inflower"); });
        }

        // --- the kerb's families ------------------------------------------------
        // When the kerb's three pieces are among the things this Area could be, the
        // ground tells the Area; the tiles follow, because a rule runs the three and a
        // tile picks one of them.

        /// <summary>
        /// The kerb's variants gathered into families, each as a labelled row; the keys
        /// in no family come back as loose.
        /// False where there is nothing to gather -not the kerb's rule, or the catalog
        /// is old there: the tiles stand as they did.
        /// </summary>
        private bool KerbFamilies(BlockDef def, List<string> keys, StackPanel body,
                                  out List<string> loose)
        {
            loose = new List<string>();
            // On every false return, loose is left empty and the caller lays the tiles out as it
            // did before. At least one key must be a run of the kerb's rule for any family to be
            // gathered.
            if (def == null || keys == null || keys.Count == 0
                || !keys.Any(k => PlacingRoads.IsRun(def.Id, k)))
                return false;

            List<KerbFamily> families;
            try
            {
                families = KerbFamily.All(keys.Select(k =>
                {
                    string str; var vals = Db.VariantValsOf(def.Id, k, out str);
                    string code;
                    // A failing code lookup becomes a null code rather than an error, so one stale
                    // key cannot stop the whole family read.
                    try { code = Core.VariantCode.Of(def, k); }
                    catch { code = null; }   // a key once placed in a job may no longer be in the catalog: the member is then simply loose
                    return KerbMember.Of(def.Id, k, str, code, vals);
                }).ToList());
            }
            catch (Exception ex)
            {
                // Any other failure while reading members drops back to the plain tiles rather
                // than showing half-built families.
                Core.Fault.Note("ProjectItemsWindow — the kerb's families were not read; the tiles stand alone", ex);
                return false;
            }
            if (families.Count == 0) return false;

            // The comparison is ordinal, so keys that differ only in case are different members. A
            // key counts as in a family only on an exact match.
            var inFamily = new HashSet<string>(families.SelectMany(f => f.Members).Select(m => m.VariantKey),
                                               StringComparer.Ordinal);
            // Loose keys keep the order they arrived in, so the tiles after the families read as
            // before.
            loose = keys.Where(k => !inFamily.Contains(k)).ToList();

            foreach (var fam in families)
            {
                body.Children.Add(FamilyHeading(fam));
                var row = new WrapPanel { Margin = new Thickness(6, 2, 0, 2) };
                foreach (var m in fam.Members)
                    row.Children.Add(TileHard(def, m.VariantKey));
                body.Children.Add(row);
            }
            return true;
        }

        private TextBlock FamilyHeading(KerbFamily fam)
        {
            string facts = FamilyFacts(fam);
            return new TextBlock
            {
                Margin = new Thickness(8, 6, 8, 2),
                FontSize = 10.5,
                Foreground = B("HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = fam.Title() + "\n" + facts,
                Inlines =
                {
                    new System.Windows.Documents.Run(fam.Title()) { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk") },
                    new System.Windows.Documents.Run("  ·  " + facts)
                }
            };
        }

        /// <summary>The kerb's Words about a family plus what it lacks, as one reading line.</summary>
        internal static string FamilyFacts(KerbFamily fam)
        {
            string lacks = fam.Lacks();
            // When Lacks() is empty, only the Words remain. Otherwise the line ends with the
            // lacking pieces, e.g. "...  ·  Corner: cut from the Straight".
            return fam.Words() + (lacks.Length > 0 ? "  ·  " + lacks + ": cut from the Straight" : "");
        }

        // --- picking for the laying run ----------------------------------------
        // The laying run reads the catalog from a desk of its own; a paver or a plant
        // the designer just added here is not in that desk. So the shelf the laying
        // run reads is this window, and picking for a run is picking in this window: a
        // pick in the lit desk becomes the run's pick and hands itself back. Only while
        // a run is reading -idle, it is a desk like any other.

        /// <summary>The laying run's pick line, by what is asked: the plant's own wording, or the part's.</summary>
        private string LayPickLine()
        {
            // Without a part ask, the laying wording is used, told whether the run wants a plant
            // (the soft domain) or a hard item.
            if (_partFor == null) return LandscapeSuite.Core.Laying.LayingPick.Line(_layFor, LayDrawingName(), _layKeeps, _layDomain == Soft);
            return LandscapeSuite.Core.Kerbs.PartPick.Line(_partFor, _partWhom);
        }

        /// <summary>
        /// The Kerb Studio's ask: this desk picks the FAMILY's part -the hard item drawn
        /// to close the FAMILY's section at a Special piece or a Terminal (the crossing
        /// the designer chose on the Functions card) -pick and Place eased. It is the
        /// laying pick by construction, with the part's wording, the part's item's
        /// variants, and its one standing example: the example the part was drawn from,
        /// or the part already in place to replace. A model that will hold no hard item
        /// reads Volume; an idle desk is a desk like any other.
        /// </summary>
        internal void PickForPart(string roleWord, string forWhom, Action<string, string, string> take)
        {
            // A blank role word still asks for something, under the word "Part". Otherwise
            // _partFor is trimmed.
            _partFor = string.IsNullOrWhiteSpace(roleWord) ? "Part" : roleWord.Trim();
            _partWhom = forWhom;
            // The shared laying pick sets its own title and line first. The part's title and line
            // are written after it, so the part wording is the one that stays.
            PickForLaying(_partFor, take, Hard, null, null);
            try { if (_partFor != null) { Title = LandscapeSuite.Core.Kerbs.PartPick.Title(_partFor); Say(LayPickLine()); } }
            catch { /* the desk is told to ask for a part already: the line stands */ }
        }

        private static string LayDrawingName()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active drawing, or on any failure reading it, the name is null.
                return doc == null ? null : System.IO.Path.GetFileNameWithoutExtension(doc.Name);
            }
            catch { return null; }
        }

        internal bool PickingForLaying { get { return _layFor != null; } }

        /// <summary>
        /// A run is about to read the catalog from its own desk: this desk lets go -it
        /// stands aside while the run reads (picking for a run is picking here: the lit
        /// desk hands its pick to the run until it does)-
        /// and is brought straight back when it is not picking for the run.
        /// </summary>
        internal void LayRunStarted()
        {
            _layOn = true;
            // The desk hides only if it is showing and not already shrunk. _layHid records that
            // this run did the hiding, so only that hiding is undone when the run ends.
            if (IsVisible && !_shrunk) { _layHid = true; Shrink(); }
        }

        /// <summary>A run has let go of the desk: whatever a pick did not end with gives the screen back.</summary>
        internal void LayRunEnded()
        {
            _layOn = false;
            if (_layHid)
            {
                _layHid = false;
                // Only a desk this run hid is grown back. A desk that was shrunk for other reasons
                // is just resized below.
                Grow();   // a pick that did not end with itself is still being asked for: back to the top, where it stands
            }
            else if (_shrunk)
            {
                _shrunk = false;
                ApplySize();
            }
        }

        /// <summary>
        /// Picking a paver for a laying run: the hard tab.
        /// </summary>
        internal void PickForLaying(string forWhat, Action<string, string, string> take)
        {
            // _partFor decides the wording, button and foot of the pick, so a plain paver pick
            // must clear any part ask left standing.
            _partFor = null;   // a part: see PickForPart
            PickForLaying(forWhat, take, Hard);
        }

        /// <summary>Picking a plant for a laying run's Plants: the soft tab, with its size tiles.</summary>
        internal void PickPlantForLaying(string forWhat, Action<string, string, string> take)
        {
            _partFor = null;
            PickForLaying(forWhat, take, Soft);
        }

        /// <summary>
        /// The Area's own item: the hard tab -a paving, a fitting set, set on the Area
        /// as what it is, with no children expected of it (the bill carries what it
        /// makes, and that is the whole of its detail). Opened with this set's item
        /// standing chosen, and it keeps "Using for" -the one keeper that reads: the
        /// item the Area is; the desk's own giving-back is set there too.
        /// </summary>
        internal void PickAreaItemForLaying(string forWhat, BlockDef current, string currentVk,
                                            Action<string, string, string> take)
        {
            _partFor = null;   // the Area's item is a hard item: a part travels by PickForPart
            PickForLaying(forWhat ?? "the Area", take, Hard, current, currentVk);
        }

        private void PickForLaying(string forWhat, Action<string, string, string> take, string domain)
            => PickForLaying(forWhat, take, domain, null, null);

        /// <summary>
        /// The Band's item: the hard tab -a kerb (a paving carried along too; a plant
        /// is not a Band), no children expected, "Using for" kept. The run waits with
        /// the Band's own treatment standing.
        /// </summary>
        internal void PickBandForLaying(string forWhat, BlockDef current, string currentVk,
                                        Action<string, string, string> take)
        {
            _partFor = null;
            PickForLaying(forWhat ?? "the Band", take, Hard, current, currentVk, true);
        }

        private void PickForLaying(string forWhat, Action<string, string, string> take,
                                   string domain, BlockDef current, string currentVk)
            => PickForLaying(forWhat, take, domain, current, currentVk,
                             !string.Equals(forWhat, "the Area", StringComparison.OrdinalIgnoreCase));

        /// <summary>Keeps what the desk was showing before it picks for a laying run, put back when the run ends.</summary>
        private void KeepOwnPick()
        {
            // A second pick opened while one is standing must not overwrite the saved state with
            // the run's own pick, so only the first call keeps it.
            if (_ownKept) return;
            _ownKept = true;
            _ownTab = _tab; _ownPickId = _pickId; _ownPickVk = _pickVk; _ownLightId = _pickLightId;
            _ownPicks = _picks.Ids.ToList();
            // The current tab's place is stored before the places are copied, so the copy holds
            // where the designer actually was.
            KeepTabPlace();
            _ownPlaces = new Dictionary<string, LandscapeSuite.Core.ItemsLaw.TabPlace>(_tabPlace, _tabPlace.Comparer);
        }

        private void PutOwnPickBack()
        {
            if (!_ownKept) return;
            _ownKept = false;
            try
            {
                // The tab is switched back first, then the saved places overwrite whatever the
                // switch left in _tabPlace.
                if (_ownTab != null && _ownTab != _tab) SwitchTab(_ownTab);
                _tabPlace.Clear();
                foreach (var kv in _ownPlaces) _tabPlace[kv.Key] = kv.Value;
                _pickId = _ownPickId; _pickVk = _ownPickVk; _pickLightId = _ownLightId;
                _picks.Clear();
                // The saved selection is replayed one by one. The main pick is then added if the
                // replay did not include it.
                foreach (var id in _ownPicks) _picks.Click(id, true, false, null);
                if (_pickId != null && !_picks.Contains(_pickId)) _picks.Set(_pickId);
                _scrollToPick = _pickId != null;
            }
            catch (Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — its own pick was not put back after the laying run's pick", ex);
            }
            // The saved fields are cleared even after a fault, so the next KeepOwnPick stores
            // fresh state and does not reuse stale state.
            _ownTab = _ownPickId = _ownPickVk = _ownLightId = null;
            _ownPicks = null; _ownPlaces = null;
        }

        private void PickForLaying(string forWhat, Action<string, string, string> take,
                                   string domain, BlockDef current, string currentVk, bool waits)
        {
            try
            {
                // The title is kept only when no pick is open. A repeated open must not store the
                // pick's own title as the one to restore.
                if (_layFor == null) _layTitle = Title;
                KeepOwnPick();
                _layFor = forWhat ?? "the Band";
                _layTake = take;
                _layDomain = domain ?? Hard;
                _layWaits = waits;
                Grow();   // a pick is wanted now: the drawing is the screen's, until it is done
                try { if (IsLoaded && !IsVisible) Show(); }
                catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — it did not show for the laying run", ex); }
                string show = current != null
                    ? TabOf(current)
                    : Roots().Where(r => Core.Domain.FromRoot(r.Name) == _layDomain).Select(r => r.Id).FirstOrDefault();
                if (show != null && show != _tab) SwitchTab(show);
                if (current != null)
                {
                    PickItem(current.Id);
                    _pickVk = string.IsNullOrEmpty(currentVk) ? null : currentVk;
                    _scrollToPick = true;
                }
                else
                {
                    _pickVk = null;
                }

                // the run's keepers this desk reads with: Using for, named from the catalog
                _layOpenItem = current != null ? current.Id : null;
                // An empty string means an item stands with no variant. Null means no item stands
                // at all. UseLive gets the difference.
                _layOpenVk = current != null ? currentVk ?? "" : null;
                _layKeeps = current != null ? current.Name : null;
                Title = LandscapeSuite.Core.Laying.LayingPick.Title(_layFor);
                Say(LayPickLine());
                Repaint();
                BuildActs();
                Activate();
            }
            catch (Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — picking for the laying run did not open", ex);
                // Clearing _layFor makes PickingForLaying false again, so a failed open leaves the
                // desk in its ordinary state.
                _layFor = null; _layTake = null;
                PutOwnPickBack();
            }
        }

        // --- the pick's keepers & Cancel -------------------------------------------

        /// <summary>
        /// Pick for the laying run's own Cancel and Use the current pick line: Cancel hands
        /// back Skipped; the other hands the picked set back as the catalog picked it.
        /// A band that is not asking of the desk -the Standard, the Road- is left
        /// with nothing to choose: Pick is eased until an item and a line stand.
        /// </summary>
        private void BuildLayActs()
        {
            var picked = _pickId != null ? ById(_pickId) : null;
            bool soft = _layDomain == Soft;
            bool eligible = picked != null
                && (soft ? DomainOf(picked) == Soft
                         : DomainOf(picked) == Hard && !string.IsNullOrEmpty(_pickVk));
            bool chosen = LandscapeSuite.Core.Laying.LayingPick.UseLive(eligible, _layWaits && !soft,
                                             picked != null ? picked.Id : null, _pickVk,
                                             _layOpenItem, _layOpenVk);

            var cancel = Hn.Btn(this, "Cancel", () => EndLayPick(false));
            cancel.MinWidth = 80;
            cancel.Margin = new Thickness(0, 0, 6, 0);
            ActHost.Children.Add(cancel);
            var use = Hn.Primary(this, _partFor != null ? LandscapeSuite.Core.Kerbs.PartPick.Button(_partFor) : LandscapeSuite.Core.Laying.LayingPick.Button(_layFor), () => EndLayPick(true));
            use.MinWidth = 140;
            use.IsEnabled = chosen;
            if (chosen)
                Say(_partFor != null
                    ? LandscapeSuite.Core.Kerbs.PartPick.Foot(picked.Name + " " + VariantWords(_pickVk), _partFor)
                    : LandscapeSuite.Core.Laying.LayingPick.Foot(picked.Name + (soft ? "" : " " + VariantWords(_pickVk)), _layFor, LayDrawingName()));
            use.ToolTip = chosen ? null
                : soft ? "Pick a plant"
                : _partFor != null ? "Pick an item and one of its variants (a size)"
                : "Pick a paving and one of its variants (a size)";
            if (!chosen && _partFor == null)
            {
                string line = eligible
                    ? LandscapeSuite.Core.Laying.LayingPick.AlreadyIt(picked.Name + (soft ? "" : " " + VariantWords(_pickVk)), _layFor)
                    : LandscapeSuite.Core.Laying.LayingPick.PickFirst(_layFor, soft);
                use.ToolTip = line; Say(line);
            }
            ActHost.Children.Add(use);
        }

        private void EndLayPick(bool use)
        {
            // The callback is copied before the run's fields are cleared below, since it is called
            // only after the desk is restored.
            var take = _layTake;
            // On Cancel, pickedDef stays null and take is never called.
            BlockDef pickedDef = use && _pickId != null ? ById(_pickId) : null;
            string vk = _pickVk;   // the key as the catalog read it; a plant hands back its picked size
            if (_layDomain == Soft && pickedDef != null)
            {
                string size;
                _sizePick.TryGetValue(pickedDef.Id, out size);
                // A plant hands back its chosen size instead of a variant key. With no size
                // chosen, it hands back "".
                vk = size ?? "";
            }
            bool part = _partFor != null;
            _partFor = null; _partWhom = null;

            _layFor = null; _layTake = null; _layDomain = Hard; _layWaits = false; _layOpenItem = null; _layOpenVk = null;
            try { if (_layTitle != null) Title = _layTitle; } catch { /* the title string is kept regardless */ }
            _layTitle = null;
            PutOwnPickBack();
            BuildActs();
            Repaint();

            // take runs last, after the desk's own state is back. A callback that opens a new pick
            // then starts from a clean desk.
            if (pickedDef != null && take != null)
                try { take(pickedDef.Id, vk ?? "", pickedDef.Name); }
                catch (Exception ex) { Core.Fault.Note("ProjectItemsWindow — the pick did not reach the laying run", ex); }

            // If a run is still reading, the desk shrinks again after handing back its pick.
            if (_layOn) Shrink();   // while a run is reading, the desk holds off
            if (!part) WayPane.DrawingFocus();   // a pick done on the catalog belongs to the drawing: a Part drawn by the Kerb Studio leaves the new part to Ctrl+Z, where the designer is
        }

        // --- the placed counts of a fitting's and a plant size's variants -------

        private static string LightWords(LightVariant lv)
        {
            // Label, wattage, CCT, beam and IP — what is on a fitting's label
            var parts = new List<string>();
            foreach (var p in new[] { lv.Label, lv.Wattage, lv.Cct, lv.Beam, lv.Ip })
                if (!string.IsNullOrWhiteSpace(p)) parts.Add(p.Trim());
            return parts.Count > 0 ? string.Join(" · ", parts) : "(no specification)";
        }

        private void PlacedOfLight(BlockDef def, LightVariant lv, out double qty, out string unit)
        {
            qty = 0; unit = "no.";
            // A variant with no code, or no variant at all, is looked up with a null key.
            string key = string.IsNullOrEmpty(lv == null ? null : lv.Code) ? null
                       : LandscapeSuite.Core.CountEngine.LightVariantKey(lv);
            var measured = PlacedCell(def, key);
            qty = measured.Total;
            // The unit stays "no." unless something was measured.
            if (measured.Kinds > 0) unit = measured.Unit;
        }

        /// <summary>What a plant SIZE is placed as, within this plant's measured rows, and as what unit.</summary>
        private void PlacedOfSize(BlockDef def, string sizeLabel, out double qty, out string unit)
        {
            qty = 0; unit = "no.";
            try
            {
                string seen = null;   // the placed unit of what this size covers, when every piece of it reads one way; "" when it mixes
                foreach (var r in JobOrDrawingRows())
                {
                    if (r == null || !r.Registered || !LandscapeSuite.Core.CountEngine.RowIs(r, def)) continue;
                    string vk = LandscapeSuite.Core.CountEngine.VariantKey(r.Variant) ?? "";
                    if (vk.Length == 0) continue;
                    bool same = false;
                    // The variant key holds several values joined by '\x0001'. The row belongs to
                    // this size if any one value equals the size label, ignoring case.
                    foreach (string s in vk.Split('\x0001'))
                        if (string.Equals(s ?? "", sizeLabel, StringComparison.OrdinalIgnoreCase)) { same = true; break; }
                    if (!same) continue;
                    // Area wins over length, and length wins over a plain count. A row with both
                    // area and length counts as area.
                    double m = r.AreaM2 > 0 ? Core.BillUnits.Area(r.AreaM2) : r.LengthM > 0 ? Core.BillUnits.Len(r.LengthM) : r.Qty;
                    string placedUnit = r.AreaM2 > 0 ? Core.BillUnits.AreaWord() : r.LengthM > 0 ? Core.BillUnits.LenWord() : "no.";
                    qty += m;
                    if (seen == null) seen = placedUnit; else if (seen != placedUnit) seen = "";
                }
                // With mixed units, seen is "" and the unit stays "no." although qty sums them.
                // For example, 3 m² and 2 m give 5 "no.".
                if (!string.IsNullOrEmpty(seen)) unit = seen;
            }
            catch (Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — a size's placed count is not known", ex);
            }
        }

        // --- one Place AutoCAD card per VARIANT KIND, where a single item has more than one --------

        /// <summary>
        /// The item's variants in the kinds it carries among them (see
        /// LandscapeSuite.Core.HardKind): one list per kind. Empty where the item is not
        /// a hard one or its variants cannot be read.
        /// </summary>
        private List<KeyValuePair<string, List<string>>> KindGroups(BlockDef def)
        {
            var groups = new List<KeyValuePair<string, List<string>>>();
            if (def == null || DomainOf(def) != Hard) return groups;
            List<string> keys;
            try { keys = VariantsOf(def); }
            catch { return groups; }

            var kindOf = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each key's kind is read once and reused, both for the ordering of kinds and for
            // splitting the keys.
            foreach (string k in keys) kindOf[k] = LandscapeSuite.Core.HardKind.OfVariant(def.Id, k);
            foreach (string kind in LandscapeSuite.Core.HardKind.KindsOfVariants(keys, k => kindOf[k]))
            {
                string k2 = kind;
                // Each kind's list keeps the keys in their catalog order.
                groups.Add(new KeyValuePair<string, List<string>>(k2, keys.Where(k => kindOf[k] == k2).ToList()));
            }
            return groups;
        }

        private string UseOf(BlockDef def, string kind, List<string> keys)
        {
            // what the group places as, read from its first variant
            string placedAs = keys.Count > 0 ? LandscapeSuite.Core.HardKind.PlacedAs(def.Id, keys[0]) : "";
            return LandscapeSuite.Core.HardKind.UseWord(kind, placedAs);
        }

        /// <summary>The uses of an item whose variants fall in more than one kind, joined into one line. Null where there is only one kind.</summary>
        private string MixedUses(BlockDef def)
        {
            var groups = KindGroups(def);
            if (groups.Count < 2) return null;
            return string.Join(" · ", groups.Select(kv => UseOf(def, kv.Key, kv.Value)).ToArray());
        }

        /// <summary>
        /// The placed count as one figure PER KIND where the variants fall in more than one
        /// (each figure with the unit it is placed in, a dash where nothing of that kind is
        /// placed), or null where there is only one kind.
        /// </summary>
        private TextBlock MixedQtyCell(BlockDef def)
        {
            var groups = KindGroups(def);
            if (groups.Count < 2) return null;
            var block = Hn.Number(new TextBlock
            {
                FontSize = 11,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = B("HnInk")
            });
            var tips = new List<string>();
            bool first = true;
            foreach (var kv in groups)
            {
                double t = 0; string unit = "no.";
                foreach (string k in kv.Value)
                {
                    double q; string u;
                    PlacedOf(def, k, out q, out u);
                    // The unit shown is the one from the last variant that has anything placed.
                    // Variants with nothing placed leave both the total and the unit alone.
                    if (q > 0) { t += q; unit = u; }
                }
                // Kinds are stacked one per line, in the same order as the strips.
                if (!first) block.Inlines.Add(new System.Windows.Documents.LineBreak());
                first = false;
                if (t <= 0)
                {
                    block.Inlines.Add(new System.Windows.Documents.Run("—") { Foreground = B("HnInk3") });
                    tips.Add(UseOf(def, kv.Key, kv.Value) + " —");
                }
                else
                {
                    block.Inlines.Add(new System.Windows.Documents.Run(Num(t)) { FontWeight = FontWeights.SemiBold });
                    block.Inlines.Add(new System.Windows.Documents.Run(" " + unit) { FontSize = 9.5, Foreground = B("HnInk3") });
                    tips.Add(UseOf(def, kv.Key, kv.Value) + " " + Num(t) + " " + unit);
                }
            }
            block.ToolTip = string.Join(" · ", tips.ToArray());
            return block;
        }

        /// <summary>
        /// One Place AutoCAD strip per variant kind for an item whose variants span more
        /// than one (see LandscapeSuite.Core.HardKind) - the item's variants gathered in
        /// the kind they place as, each with its row of tiles and its ways;
        /// a single-kind (or unreadable) item builds no strips and the caller keeps the one strip's
        /// ordinary row of tiles. The kind's use (Run / Flight) is the strip's HEADLINE.
        /// </summary>
        private bool MixedParts(BlockDef def, StackPanel body)
        {
            var groups = KindGroups(def);
            if (groups.Count < 2) return false;

            foreach (var kv in groups)
            {
                string kind = kv.Key; List<string> subset = kv.Value;
                string use = UseOf(def, kind, subset);
                int n = subset.Count;
                // Only the kind names "Runs" and "Flights" get their own wording. Any other kind
                // reads as variants opening a Variant Card.
                string count = kind == "Runs" ? n + (n == 1 ? " piece" : " pieces") + " · a double-click opens its card as a " + use
                    : kind == "Flights" ? n + (n == 1 ? " flight" : " flights") + " · a double-click opens its card as " + use
                    : n + (n == 1 ? " variant" : " variants") + " · a double-click opens its Variant Card";

                body.Children.Add(MixedStrip(use, count));

                var row = new WrapPanel { Margin = new Thickness(6, 6, 0, 2) };
                foreach (string k in subset) row.Children.Add(TileHard(def, k));
                body.Children.Add(row);

                body.Children.Add(MixedWays(def, kind, use, subset));
            }
            return true;
        }

        private UIElement MixedStrip(string use, string count)
        {
            var bar = new DockPanel { LastChildFill = true };
            var number = new TextBlock
            {
                Text = count, FontSize = 10.5, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 0, 0, 0)
            };
            var word = new TextBlock
            {
                Text = use, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The use word is docked left before it is added. LastChildFill then gives the rest of
            // the bar to the count, which trims with an ellipsis.
            DockPanel.SetDock(word, Dock.Left);
            bar.Children.Add(word);
            bar.Children.Add(number);
            return new Border
            {
                Background = B("HnSunken"), BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 8, 0, 0),
                Child = bar
            };
        }
    }
}
