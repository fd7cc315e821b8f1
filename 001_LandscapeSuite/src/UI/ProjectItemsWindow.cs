/*
 * Backs the project-items window: the action bar, opening an item's card, and removing items,
 * variants and light codes with a single-step Put It Back. Every removal follows the same path. It
 * refuses if anything is still drawn with the target, asks to confirm, keeps a Db snapshot or a
 * flag to undo, writes through Db, and hands a Removal to Removed. Removed stores it in _undo,
 * tells the owner through Changed and rebuilds. PutBack_Click reads _undo and reverses it
 * according to its Kind. Scroll offsets are captured before a rebuild and restored after layout,
 * and a count line the drawing has overtaken is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Data;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;
using System.Windows.Documents;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        /// <summary>
        /// Only one removal can be undone at a time. Removed and TakeOffMany overwrite this,
        /// PutBack_Click clears it on success, and SyncPutBack shows the button only while it is
        /// set.
        /// </summary>
        private ProjectItemsWindow.Removal _undo;
        internal const string ChangeEveryOneWord = "⇆  Change Every One To…";
        /// <summary>The count the tab line quoted, against the drawing as it was
        /// then — so a drawing that changed since is told about, not believed.</summary>
        private ProjectItemsWindow.SaidCount _saidCount;
        private ProjectItemsWindow.DrawNews _news;
        public Action<List<BlockDef>> MixRequested;
        /// <summary>The domain of an item — how the door a press takes is decided.</summary>
        internal const string Hard = "hard"; internal const string Soft = "soft"; internal const string Light = "light"; internal const string Furn = "furn";
        private Dictionary<string, int> _offCache;
        private string _pickLightId;
        public Func<BlockDef, string> KindOf;
        internal const string PlanterWayKey = "pn:";
        private Point? _dragFrom;
        private TileRef _dragTile;
        private bool _dragStarted;
        private bool _openedByDouble;
        private List<BlockDef> _tabBlocks;
        /// <summary>How long the word sits still before the list follows it: 0.25s.</summary>
        internal const int FindPauseMs = 250;
        private DispatcherTimer _findTimer;
        public Action<BlockDef, BlockSize> SizeCardRequested;
        private string _fzPicksOf;
        private Dictionary<string, FurnitureList.Split> _fzSplitCache;
        /// <summary>
        /// Static, so every instance of the window shares one value.
        /// </summary>
        private static string _unitCache;
        private bool _rightClick;
        private bool _dwgOk;
        private string _dwgWhy;
        private bool _dwgCanAdd;
        public Action AddDrawingRequested;
        private string _layFor;
        private Action<string, string, string> _layTake;
        private string _layTitle;
        private string _layKeeps;
        private string _partFor;
        private string _partWhom;
        private bool _layOn;
        private bool _layHid;
        private bool _ownKept;
        private string _ownTab;
        private string _ownPickId;
        private string _ownPickVk;
        private string _ownLightId;
        private List<string> _ownPicks;
        private Dictionary<string, ItemsLaw.TabPlace> _ownPlaces;
        private string _layOpenItem;
        private string _layOpenVk;
        private bool _layWaits;
        internal const double MixedRowHeight = 52;
        internal const string FlightWay = "mixed:flight";
        private Popup _peek;
        private DispatcherTimer _peekDwell;
        private FrameworkElement _peekOver;
        private Func<PeekContent> _peekMake;
        private Dictionary<string, Dictionary<string, Placed>> _placedCache;
        private Dictionary<string, List<LightVariant>> _codesCache;
        private List<CountRow> _rowsCache;
        private object _codeCtx;
        private bool _codeCtxRead;
        private Dictionary<string, string> _picCache;
        private Dictionary<string, Dictionary<string, string>> _propsCache;
        private Dictionary<string, List<BlockSize>> _sizesCache;
        private Dictionary<string, string[]> _hayCache;
        private Dictionary<string, List<string>> _variantsCache;
        private Dictionary<string, List<CountRow>> _rowsById;
        private List<CountRow> _rowsNoId;
        private List<CountRow> _rowsIndexed;
        internal const double WayTileHeight = 30;
        private double _bedDepthPick;
        private bool _onPictures;
        private int _tileAt;
        internal const double TileW = 112, PicH = 62;
        private List<PatternFact> _patFacts;
        public Func<PlacingType, PlacingType> ResolveType;
        public Func<string> UnitNow;
        public Action<WayPane> PaneMade;
        public Action EndRunRequested;
        /// <summary>The screen a click is standing on, shrunk to keep the dock
        /// strip closed and content clear of the OSNAP tray.</summary>
        internal static Func<Rect, Rect> ScreenSeam = w => {
            // Finds the screen under the centre of the rectangle passed in, so a window straddling
            // two monitors belongs to the one holding most of it.
            var s = PlacingZone.OnScreen(new System.Windows.Point(w.Left + w.Width / 2, w.Top + w.Height / 2));
            // Cuts ZoneTrim off each edge. For example, a 1920×1080 screen at 0,0 with trims left
            // 10, right 10, top 0 and bottom 40 gives the rectangle 10,0 with size 1900×1040.
            return new Rect(s.Left + PlacingZone.ZoneTrim.Left, s.Top + PlacingZone.ZoneTrim.Top,
                s.Width - PlacingZone.ZoneTrim.Left - PlacingZone.ZoneTrim.Right,
                s.Height - PlacingZone.ZoneTrim.Top - PlacingZone.ZoneTrim.Bottom);
        };
        private WayPane _pane;
        private bool _shrunk;
        private bool _holdsRight;
        private bool _runSeen;
        private bool _handedSeen;
        private bool _tabSeen;
        private bool _opened;
        private string _wholeKey;
        private TextBlock _midRunAct;
        private CursorTag _tag;
        private DispatcherTimer _handedTimer;
        private DateTime _handedAt;
        private bool _handedSawBusy;
        private TextBlock _headPlaced;    // the placed sub-count under the title
        private string _headPlacedOf;     // which group it is counted for
        private string _mixFor;

        internal int CountRefreshes;

        private readonly List<Category> _cats;
        private string _tab;
        private string _pickId;
        private string _pickVk;
        /// <summary>The sentence the count line shows, kept as what it quoted.</summary>
        private string _said;
        public Action<BlockDef, string, string> DrawRequested;
        public Action<BlockDef> ShowCardRequested;
        public Action<string> OpenLibraryRequested; // open the library Items page on this tab
        public Action<BlockDef> ShowInLibraryRequested; // open the library Items page, with this item's variant highlighted
        public Action<BlockDef, string> ChangeEveryOneRequested;
        public Action WireRequested;
        public Func<BlockDef, string> ChangeLineStyleRequested;
        public Action<BlockDef> SelfArticleRequested;
        public Action<BlockDef, string> SheetRequested; // the variant's own tab on the sheet, for a wire menu
        public Action<BlockDef> NewVariantRequested;    // start a new variant from this item, on a NEW sheet
        public Action<BlockDef, string> SelectRequested;
        public Action<List<BlockDef>> SelectManyRequested;
        public Func<List<Problem>> DeltaFindings;
        public Action<string> ShowHealthRequested;
        public Action Changed;                          // something here wrote to the project; the owner refreshes whatever it shows
        private List<Problem> _delta;
        private bool _saidBad;
        private bool _undoWaitShown;
        private HashSet<string> _knownIds;       // project items present when the current CATALOG tab was first shown
        private string _knownFor;                // →tab, so a visit refreshes the baseline
        private string _addedId;                 // the item that just came to the project
        private DateTime _addedUntil;
        private bool _scrollToPick;
        private bool _stampPending;
        private bool _restoreTabScroll;
        private bool _tabLineBack;

        /// <summary>
        /// The Win32 call that turns a screen point into coordinates relative to the given window's
        /// client area.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
        private static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        /// <summary>
        /// Stores the vertical offset of each list under "left" and "right" in _scrollAt, so a
        /// rebuild can return the reader to the same place.
        /// </summary>
        internal void CaptureScrolls()
        {
            try
            {
                // While a tab scroll restore is pending, the stored offsets are left alone, so the
                // rebuild in between does not overwrite the positions still waiting to be applied.
                if (_restoreTabScroll) return;
                if (LeftScroll != null) _scrollAt["left"] = LeftScroll.VerticalOffset;
                if (RightScroll != null) _scrollAt["right"] = RightScroll.VerticalOffset;
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the scroll position was not kept", ex); }
        }

        internal void RestoreScrolls()
        {
            // The flag is cleared first, so CaptureScrolls records offsets again from here on.
            _restoreTabScroll = false;
            try
            {
                // Queued at Loaded priority, so it runs after the queued layout passes and the
                // viewers already measure the rebuilt content. A key never captured leaves that
                // viewer where it is.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    try
                    {
                        double at;
                        if (LeftScroll != null && _scrollAt.TryGetValue("left", out at)) LeftScroll.ScrollToVerticalOffset(at);
                        if (RightScroll != null && _scrollAt.TryGetValue("right", out at)) RightScroll.ScrollToVerticalOffset(at);
                    }
                    catch (Exception ex) { Fault.Note("ProjectItemsWindow — the scroll was not restored", ex); }
                }));
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the scroll restore was not queued", ex); }
        }

        /// <summary>
        /// Picks which card a press opens. ItemsLaw.Opens decides from the item's domain and
        /// whether the press came from a picture. Every branch reaches the owner through a callback
        /// that is null-checked, so an unwired owner makes the press do nothing rather than fail.
        /// </summary>
        private void OpenDoor(BlockDef def, string sub, bool picture)
        {
            if (def == null) return;
            // The hover peek is closed first, so it does not stay over the card that opens.
            HidePeek();
            try
            {
                // The switch routes each door differently. VariantCard opens a site card when
                // there is a sub, the sub has one, and that card has content; otherwise it opens
                // the variant's sheet. With no sub, nothing opens. CodeCard opens the item's own
                // article without a sub and the sheet with one. PlantCard opens the sheet with no
                // sub. Any other door opens the plain card.
                switch (ItemsLaw.Opens(picture, DomainOf(def)))
                {
                    case ItemsLaw.Door.VariantCard:
                        // A variant with no site card of its own falls back to its sheet.
                        if (!string.IsNullOrEmpty(sub)
                            && (LandscapeSuite.Core.SiteElements.GateDoor.OpensGateCard(sub) || SiteHeadOfItem(def) != null)
                            && TypePropertiesWindow.SiteCardOf(def, sub).Length > 0)
                            TypePropertiesWindow.Open(this, def, sub, null);
                        else if (!string.IsNullOrEmpty(sub) && SheetRequested != null)
                            SheetRequested(def, sub);
                        break;
                    case ItemsLaw.Door.CodeCard:
                        if (string.IsNullOrEmpty(sub))
                        {
                            if (SelfArticleRequested != null) SelfArticleRequested(def);
                        }
                        else if (SheetRequested != null)
                            SheetRequested(def, sub);
                        break;
                    case ItemsLaw.Door.PlantCard:
                        if (SheetRequested != null) SheetRequested(def, null);
                        break;
                    default:
                        if (ShowCardRequested != null) ShowCardRequested(def);
                        break;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the card did not open", ex);
                // Passing true to Say marks the line as an error.
                Say("The card did not open: " + ex.Message, true);
            }
        }

        private void SyncPutBack()
        {
            if (PutBackBtn == null) return;
            // The tooltip names what _undo holds, such as "Put Bench back on the project, as it
            // was".
            PutBackBtn.Visibility = _undo == null ? Visibility.Collapsed : Visibility.Visible;
            PutBackBtn.ToolTip = _undo == null ? null : "Put " + _undo.What + " back on the project, as it was";
        }

        /// <summary>
        /// Makes r the only removal that can be undone, says the removal line and rebuilds the
        /// list. A failing Changed handler is swallowed, so Build still runs.
        /// </summary>
        private void Removed(Removal r)
        {
            _undo = r;
            // The remembered count sentence is cleared, because it described the project before
            // the removal.
            _said = null;
            Say(ItemsLaw.RemovedLine(r.What));
            if (Changed != null) try { Changed(); } catch { }
            Build();
        }

        /// <summary>
        /// Reverses _undo by Kind. "sizes" and "hidden" clear the off or hidden flag on the size
        /// ids. "code" unhides the light code. "variant" and any other kind restore the Db snapshot
        /// in Kept.
        /// </summary>
        private void PutBack_Click(object sender, RoutedEventArgs e)
        {
            var r = _undo;
            if (r == null || r.Def == null) return;
            // Size removals are undone from their ids alone and need no snapshot.
            bool hasKept = r.Kind == "sizes" || r.Kind == "hidden";

            // Variant and item removals can only be undone from a snapshot. Without one the press
            // does nothing, and _undo is kept.
            if (r.Kind != "code" && !hasKept && r.Kept == null) return;
            try
            {
                if (hasKept)
                {
                    if (r.Kind == "hidden")
                        Db.SetFurnitureSizesHidden(r.Def.Id, r.SizeIds, false);
                    else
                        Db.SetFurnitureSizesOff(r.Def.Id, r.SizeIds, false);
                    PickItem(r.Def.Id);
                    // The first restored size becomes the furniture pick for the item, so the
                    // returned size is shown selected.
                    if (r.SizeIds != null && r.SizeIds.Count > 0)
                        _fzPick[r.Def.Id] = r.SizeIds[0];
                }
                else if (r.Kind == "variant")
                {
                    Db.RestoreSnapshot(r.Kept);
                    // The swatch is re-rendered because RemoveVariant deleted its cached overlay.
                    // A failure here is only noted; the variant is already back.
                    try { ThumbnailService.RefreshOverlayThumb(r.Def.Id, r.VariantKey); }
                    catch (Exception ex) { Fault.Note("ProjectItemsWindow — the variant's swatch was not re-rendered", ex); }
                    PickItem(r.Def.Id); _pickVk = r.VariantKey;
                }
                else if (r.Kind == "code")
                {
                    Db.SetLightCodeHidden(r.Def.Id, r.LightId, false);
                    PickItem(r.Def.Id); _pickLightId = r.LightId;
                }
                else
                {
                    Db.RestoreSnapshot(r.Kept);
                    // The returned item joins the baseline of items that were present when the tab
                    // was shown.
                    if (_knownIds != null) _knownIds.Add(r.Def.Id);
                    PickItem(r.Def.Id);
                }
                // _undo is cleared only after the restore succeeds. A failure keeps it, so the
                // button can be pressed again.
                _undo = null; _said = null;
                // For example, two hidden sizes give "… are shown again.", one gives "… is shown
                // again.", a code gives "X is back on the project." and an item gives "X is back
                // on the project, as it was.".
                Say(r.Kind == "hidden" ? r.What + (r.SizeIds != null && r.SizeIds.Count > 1 ? " are" : " is") + " shown again."
                    : r.What + " is back on the project" + (r.Kind == "code" ? "." : ", as it was."));
                if (Changed != null) try { Changed(); } catch { }
                Build();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — Put It Back did not run", ex);
                Say("Could not put it back: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Removes one variant from the item on this project, but only when nothing is placed with
        /// it.
        /// </summary>
        private void RemoveVariant(BlockDef def, string vk)
        {
            double qty; string unit;
            PlacedOf(def, vk, out qty, out unit);
            string code = VariantCode.Of(def, vk);
            // The variant is named by its code when it has one, otherwise by its variant words.
            string which = string.IsNullOrEmpty(code) ? VariantWords(vk) : code;
            // Any placed quantity blocks removal. For example, 12 m placed gives "… has 12 m
            // placed — it cannot be removed …".
            if (qty > 0)
            {
                Say(which + " has " + Num(qty) + " " + unit + " placed — it cannot be removed while anything wears it.", true);
                return;
            }
            // The variant's material tally — its own hatches, when it has made any.
            List<AllocatedHatch> wore = null;
            try { wore = Db.GetBlockHatches(def.Id, vk); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the allocation was not read", ex); }
            // If reading the hatches failed, driven stays false. The prompt then does not mention
            // hatches, but they are still cleared below.
            bool driven = wore != null && wore.Count > 0;

            if (!Ask.Act(this, "Remove This Variant", "Remove " + which + "  ·  " + VariantWords(vk) + " from this project?",
                "Nothing is drawn with it. The material stays on the project." + (driven ? " Its hatches go with it." : ""),
                "Remove the Variant", "Keep It", "Put It Back on the foot line brings " + (driven ? "both" : "it") + " back while this window is open.")) return;

            try
            {
                // Snapshotted FIRST so ↶ Put It Back brings it back.
                Db.JobSnapshot kept = Db.SnapshotVariant(def.Id, vk);
                Db.RemoveBlockVariant(def.Id, vk);

                // Its hatches go with it — never left behind a variant that no
                // longer exists, and a re-made one starts empty.
                try
                {
                    // A failure to clear the hatches is only noted; the variant stays removed.
                    Db.ClearBlockHatches(def.Id, vk);
                    try { ThumbnailService.DeleteOverlayCache(def.Id, vk); }
                    catch (Exception ex) { Fault.Note("ProjectItemsWindow — a stale overlay thumb is left", ex); }
                }
                catch (Exception ex) { Fault.Note("ProjectItemsWindow — the variant's allocation survived its removal", ex); }
                // A removed variant is dropped from the pick, so nothing stays selected that no
                // longer exists.
                if (_pickVk == vk) _pickVk = null;
                Removed(new Removal { Kind = "variant", Def = def, VariantKey = vk, What = which, Kept = kept });
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the variant was not removed", ex);
                Say("Could not remove it: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Hides a light code from this project. A code that is still drawn (q &gt; 0) cannot be
        /// hidden; the user is offered to select its rows in the drawing instead, and the method
        /// returns either way.
        /// </summary>
        private void HideCode(BlockDef def, LightVariant lv, double q, string u)
        {
            if (def == null || lv == null) return;
            if (q > 0)
            {
                if (Ask.Act(this, "Take This Code Off", (lv.Code ?? "That code") + " is drawn " + Num(q) + " " + u + " on this project, so it cannot be taken off.",
                    "The schedule and the bill read the same rows. Select them in the drawing now?", "Select Them", "Leave Them", null)
                    && SelectRequested != null)
                    SelectRequested(def, CountEngine.LightVariantKey(lv));
                return;
            }
            if (!Ask.Act(this, "Take This Code Off", "Take " + (lv.Code ?? "this code") + " off this project?",
                "The library keeps it.", "Take It Off", "Keep It", "Put It Back on the foot line brings it back.")) return;
            try
            {
                // Only the project's hidden flag is set, so the library entry is left in place.
                Db.SetLightCodeHidden(def.Id, lv.Id, true);
                // The pick is cleared only if it was this code, compared by ordinal id.
                if (string.Equals(_pickLightId, lv.Id, StringComparison.Ordinal)) _pickLightId = null;
                Removed(new Removal { Kind = "code", Def = def, LightId = lv.Id, What = lv.Code ?? def.Name });
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the code was not taken off the project", ex); Say("Could not take it off: " + ex.Message, true); }
        }

        /// <summary>
        /// Unhides a light code directly, without going through _undo, so any removal waiting to be
        /// put back is left as it is.
        /// </summary>
        private void RestoreCode(BlockDef def, LightVariant lv)
        {
            if (def == null || lv == null) return;
            try
            {
                Db.SetLightCodeHidden(def.Id, lv.Id, false);
                _said = null;
                Say((lv.Code ?? "That code") + " is back on this project.");
                if (Changed != null) Changed();
                Build();
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the code was not put back", ex); Say("Could not put it back: " + ex.Message, true); }
        }

        /// <summary>
        /// Takes a whole item off the project. It refuses if Db reports the item drawn on the job.
        /// </summary>
        private void TakeOff(BlockDef def)
        {
            if (def == null) { Say("Pick something first.", true); return; }
            if (Db.IsDrawnOnJob(def.Id))
            {
                double q; string u; PlacedOf(def, null, out q, out u);
                MessageBox.Show(this,
                    "\"" + def.Name + "\" is used on this project" + (q > 0 ? " — " + Num(q) + " " + u + " drawn" : ", on one of its drawings") + ".\n\n"
                    + "It cannot be taken off the list while anything is drawn with it: the schedule and the bill carry it either way.\n\n"
                    + "Erase what is drawn with it first, then take it off.",
                    "It Is in Use", MessageBoxButton.OK, MessageBoxImage.Information);
                Say(def.Name + " is used on this project — it cannot be taken off the list.", true);
                return;
            }
            if (!Ask.Act(this, "Take Off the Project", "Take \"" + def.Name + "\" off this project?",
                (DomainOf(def) == Hard ? "Its variants stay declared, and the" : "The") + " library is untouched — it simply stops being one of the things this project draws with.",
                "Take It Off", "Keep It", "Put It Back on the foot line brings it back.")) return;

            Db.JobSnapshot kept;
            // The snapshot is taken before removal. If it fails, the method returns and nothing is
            // removed without a copy to put back.
            try { kept = Db.SnapshotJobItem(def.Id); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the item was not taken off: its copy could not be kept for Put It Back", ex); Say("Could not take it off: " + ex.Message, true); return; }
            try { Db.RemoveJobItem(def.Id); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the item was not taken off", ex); Say("Could not take it off: " + ex.Message, true); return; }
            // The single pick and the many-pick set are emptied, because they may point at the
            // removed item.
            _pickId = null; _pickVk = null; _pickLightId = null;
            _picks.Clear();

            Removed(new Removal { Kind = "item", Def = def, What = def.Name, Kept = kept });
        }

        /// <summary>Take the picked set off the project: a drawn one is kept,
        /// any other is taken off.</summary>
        private void TakeOffMany(List<BlockDef> defs, List<bool> drawn)
        {
            List<int> take;
            // ItemsLaw.TakeOffSplit returns the sentence to show and fills take with the indexes
            // of the defs to remove.
            string said = ItemsLaw.TakeOffSplit(defs.Select(d => d.Name).ToList(), drawn, out take);
            // When nothing can be taken, the sentence is shown as an error and no prompt appears.
            if (take.Count == 0) { Say(said, true); return; }
            if (!Ask.Act(this, "Take Off the Project", "Take off the project: " + said, "The library is untouched.",
                "Take Them Off", "Keep Them", null)) return;
            BlockDef lastDef = null; Db.JobSnapshot lastKept = null;
            foreach (int i in take)
            {
                // Each item is snapshotted and removed separately. A failure is noted and the loop
                // moves on to the next.
                try { Db.JobSnapshot snap = Db.SnapshotJobItem(defs[i].Id); Db.RemoveJobItem(defs[i].Id); lastDef = defs[i]; lastKept = snap; }
                catch (Exception ex) { Fault.Note("ProjectItemsWindow — an item was not taken off", ex); }
            }
            _pickId = null; _pickVk = null; _pickLightId = null;
            _picks.Clear();
            // Only the last item removed can be put back. For example, if A, B and C are taken
            // off, Put It Back restores C alone. If every removal failed, _undo is left alone and
            // nothing is rebuilt.
            if (lastDef != null)
            {
                // The undo holds the last item taken off.
                _undo = new Removal { Kind = "item", Def = lastDef, What = lastDef.Name, Kept = lastKept };
                _said = null;
                Say("Taken off the project: " + said);
                if (Changed != null) try { Changed(); } catch { }
                Build();
            }
        }

        /// <summary>Offer the picked set to the library update, then report how
        /// many were updated.</summary>
        private void UpdateMany(List<BlockDef> defs)
        {
            try
            {
                // Offer gets the ids along with a lookup from id to name, and returns how many
                // items were updated.
                int n = UpdateFromLibraryWindow.Offer(this,
                    defs.Select(d => d.Id),
                    id => { var d = defs.FirstOrDefault(x => x.Id == id); return d != null ? d.Name : null; });
                _said = null;
                // For example, n = 1 gives "1 item updated …" and n = 3 gives "3 items updated …".
                Say(n == 0
                    ? "Nothing was updated — they match the library, or you left them."
                    : n + (n == 1 ? " item" : " items") + " updated from the library — the project's variants, hatches and codes are as they were.");
                // The owner is told only when something changed, but the list is rebuilt either
                // way.
                if (n > 0 && Changed != null) try { Changed(); } catch { }
                Build();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — Update From the Library did not run", ex);
                Say("Could not update them: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Opens the item's tile menu at the anchor, with no sub or variant chosen, in the dark
        /// menu style.
        /// </summary>
        private void ItemMenu(FrameworkElement anchor, BlockDef def)
        {
            HidePeek();
            var m = TileMenu(def, null, null);
            m.PlacementTarget = anchor;
            DarkMenu.Apply(m, this);
            m.IsOpen = true;
        }

        /// <summary>The TOOLTIP of the ⇆ wire: the act the button takes.</summary>
        internal static string ChangeEveryOneTip(string name)
        {
            // An empty name reads "Every one of it …" and "opens on Every One". For example,
            // "Bench" gives "Every Bench in this drawing … opens on Every Bench".
            return "Every " + (string.IsNullOrEmpty(name) ? "one of it" : name)
                + " in this drawing becomes another item on this project: the Change To window opens on Every "
                + (string.IsNullOrEmpty(name) ? "One" : name)
                + ", What You Picked one press away.";
        }

        /// <summary>
        /// Rebuilds the action bar from scratch. Picking for a mix or picking for laying replaces
        /// the whole bar. Otherwise Close comes first, and a draw button follows unless a run is
        /// waiting.
        /// </summary>
        private void BuildActs()
        {
            ActHost.Children.Clear();

            if (PickingForMix)
            {
                BuildMixActs();
                return;
            }

            if (PickingForLaying)
            {
                BuildLayActs();
                return;
            }

            var close = Hn.Btn(this, "Close", Close);
            close.MinWidth = 80; close.Margin = new Thickness(0, 0, 6, 0);

            // While a run waits on this tab, the bar shows only the run's foot line and Close, so
            // no second draw can start.
            if (RunWaiting && RunOnTab)
            {
                _midRunAct = new TextBlock
                {
                    Text = PlacingTab.MidRunFoot(_pane.ActWords),
                    FontSize = 11, Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0)
                };
                ActHost.Children.Add(_midRunAct);
                close.Margin = new Thickness(0);
                ActHost.Children.Add(close);
                return;
            }

            ActHost.Children.Add(close);

            // A run waiting elsewhere leaves only Close.
            if (RunWaiting) return;

            if (_picks.Many)
            {
                string run;
                // With several picks, drawing is offered only as a fill mix of all of them at even
                // shares. Otherwise a disabled button says why.
                if (ManyMix(out run))
                {
                    var fill = Hn.Primary(this,
                        ItemsLaw.BlueLabel(PlacingWays.Of("fill").Name, MixWords.MixOf(_picks.Count), true),
                        DrawMany);
                    fill.MinWidth = 110; fill.MaxWidth = 340;
                    fill.ToolTip = "The Mix opens with the " + _picks.Count + " picked at even shares.";
                    ActHost.Children.Add(fill);
                }
                else
                {
                    // DISABLED, AND SAYING SO — the word and its tooltip tell why.
                    var one = Hn.Primary(this, "Pick One to Draw", null);
                    one.MinWidth = 150; one.IsEnabled = false;
                    one.ToolTip = "Drawing is one at a time: pick one to draw it.";
                    // Disabled WPF controls show no tooltip unless this is set.
                    ToolTipService.SetShowOnDisabled(one, true);
                    ActHost.Children.Add(one);
                }
            }
            else
            {
                var it = Picked();
                var verb = ArmedVerb(it);
                // No pick, or no way armed for it, leaves only Close.
                if (it == null || verb == null) return;
                // The armed way's NAME, in blue, with what it draws beside it;
                // it arms only when the drawing and the item are ready for it.
                bool armable = _dwgOk && ReadyToDraw(it, verb.Key);
                var go = Hn.Primary(this,
                    ItemsLaw.BlueLabel(verb.Name, DrawName(it), armable), () => Draw(it, verb));
                go.MinWidth = 110; go.MaxWidth = 340;
                go.IsEnabled = armable;
                go.ToolTip = armable ? verb.What : (!_dwgOk ? _dwgWhy : NotReadyWhy(it));
                ToolTipService.SetShowOnDisabled(go, true);
                ActHost.Children.Add(go);
            }
        }

        // ===== COUNTING =====================================================

        private bool CountLineStale()
        {
            var sc = _saidCount;
            if (sc == null) return false;
            var d = ById(sc.DefId);
            if (d == null) return true;          // the item left the project
            double q; string u;
            PlacedOf(d, sc.Sub, out q, out u);
            return ItemsLaw.CountLineStale(sc.Total, q);
        }
        /// <summary>A count line the drawing has overtaken is dropped.</summary>
        private void DropStaleCountLine()
        {
            if (!CountLineStale()) return;
            // ONLY what THIS tab said — the memory is keyed by tab, so clearing
            // the whole thing would erase another tab's remembered line.
            string she = _said;
            _saidCount = null; _said = null;
            KeyValuePair<string, bool> said;
            // The tab's remembered line is removed only if it is the same sentence that went
            // stale.
            if (!string.IsNullOrEmpty(_tab) && _tabSaid.TryGetValue(_tab, out said) && said.Key == she)
                _tabSaid.Remove(_tab);
            // A Put It Back wait line stays on screen. Otherwise the tab line is rebuilt from the
            // current blocks, or cleared when there are none.
            if (_undoWaitShown) return;
            if (_blocksNow != null) SayTabLine(_blocksNow);
            else Say("");
        }
    }
}
