using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Laying;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Laid Area tab follows the picked laid areas' own laying instruction and closes on a pick that
    /// is no laid area. A hatch that names no paving block, a border band or a read that fails counts as
    /// "other", and such a pick closes the tab rather than guessing.
    /// </summary>
    internal static class LaidAreaWatch
    {
        /// <summary>The most areas one pick may hold; past it the pick reads as other.</summary>
        internal const int MaxAreas = 60;
        /// <summary>How long one <see cref="Check"/> may keep AutoCAD before `HatchTagLog` names it.</summary>
        internal const long SlowMs = 250;
        /// <summary>The most read areas (and undo-touched ids) kept at once.</summary>
        internal const int MaxKnown = 2000;
        private static readonly HashSet<Document> _hooked = new HashSet<Document>();
        private static bool _owed;
        private static bool _installed;
        private static int _again;
        private static bool _undoing;
        private static Document _doc;
        private static LaidAreaPick _pick;
        private static List<ObjectId> _ids = new List<ObjectId>();
        private static string _sig;
        private static LayingTabHost _host;
        /// <summary>This block's paving answer, cached so the idle ticks that follow a selection only read the
        /// block catalogue once. Keyed by blockId alone; the cache is bounded below.</summary>
        private static readonly Dictionary<string, bool> _paving = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>The friendly name each laid block's tab title reads. Keyed by blockId alone, like
        /// <see cref="_paving"/>'s answer.</summary>
        private static readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Each laid block's variant's own job code, cached so a re-check resolves it once.</summary>
        private static readonly Dictionary<string, string> _codes = new Dictionary<string, string>(StringComparer.Ordinal);
        private static DateTime _codeAt = DateTime.MinValue;
        private static DateTime _catsAt = DateTime.MinValue;
        // The project catalogue, already flattened to leaves, that a block's family is read from.
        private static List<LandscapeSuite.Data.Category> _cats;
        /// <summary>What each read hatch turned out to be, so a redo can reuse it without a read.</summary>
        private static readonly Dictionary<ObjectId, Known> _known = new Dictionary<ObjectId, Known>();
        /// <summary>The hatches an undo-family command touched, read again once it ends.</summary>
        private static readonly HashSet<ObjectId> _touched = new HashSet<ObjectId>();

        /// <summary>One read hatch: the laid area it stands for, or <see cref="Other"/> when it is none.</summary>
        internal sealed class Known
        {
            public ObjectId Area;
            public LaidAreaInfo Info;
            public bool Other;
        }

        internal static bool IsUndoFamily(string globalCommandName)
        {
            // Leading '_' and '.' prefixes are stripped and case folded, so "_.undo" and "Undo"
            // both compare as "UNDO".
            var name = (globalCommandName ?? "").Trim().TrimStart('_', '.').ToUpperInvariant();
            return name == "U" || name == "UNDO" || name == "REDO" || name == "MREDO";
        }

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            try
            {
                var docs = AcApp.DocumentManager;
                docs.DocumentActivated += (s, e) => { Hook(e.Document); Hide(); };
                docs.DocumentToBeDestroyed += (s, e) =>
                {
                    // Only the document the tab describes closes it; destroying some other
                    // document leaves the tab alone.
                    if (ReferenceEquals(e.Document, _doc)) Hide();
                    _hooked.Remove(e.Document);
                };
                foreach (Document d in docs) Hook(d);
                PickFirst.Install();
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("LaidAreaWatch.Install — a laid area's tab does not follow picks", ex);
            }
        }

        private static void Hook(Document d)
        {
            // HashSet.Add returns false for a document already hooked, so each document's events
            // are subscribed only once however often it is activated.
            if (d == null || !_hooked.Add(d)) return;
            try
            {
                // A fresh selection restarts the retry count that PickFirst.Again is given.
                d.ImpliedSelectionChanged += (s, e) => { _again = 0; CheckOnIdle(); };
                d.CommandWillStart += (s, e) => { if (ReferenceEquals(d, _doc)) Hide(); };
                d.CommandEnded += (s, e) => { _again = 0; CheckOnIdle(); };
                d.CommandWillStart += (s, e) =>
                {
                    if (IsUndoFamily(e.GlobalCommandName)) { _undoing = true; _touched.Clear(); }
                };
                // The touched ids are read at the end of the same undo-family command that
                // gathered them; cancel or failure drops them unread.
                d.CommandEnded += (s, e) => { if (IsUndoFamily(e.GlobalCommandName)) ReadTouched(d); };
                d.CommandCancelled += (s, e) => { _undoing = false; _touched.Clear(); };
                d.CommandFailed += (s, e) => { _undoing = false; _touched.Clear(); };
                var db = d.Database;
                db.ObjectModified += OnTouched;
                db.ObjectAppended += OnTouched;
                db.ObjectUnappended += OnTouched;
                db.ObjectReappended += OnTouched;
                db.ObjectErased += OnErased;
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("LaidAreaWatch.Hook", ex);
            }
        }

        private static void CheckOnIdle()
        {
            // Many events in one burst collapse into a single idle check; the flag stays set until
            // that check runs.
            if (_owed) return;
            _owed = true;
            EventHandler handler = null;
            handler = (s, e) =>
            {
                // The handler unsubscribes itself first, so each scheduled check runs once only.
                try { AcApp.Idle -= handler; } catch { }
                _owed = false;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try { Check(); }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("LaidAreaWatch.Check", ex); }
                if (watch.ElapsedMilliseconds > SlowMs)
                {
                    try
                    {
                        HatchTagLog.Line("perf › the Laid Area tab's pick check held AutoCAD " + watch.ElapsedMilliseconds
                            + " ms (" + _ids.Count + " areas)");
                    }
                    catch { }
                }
            };
            // If the subscription fails the flag is reset, so a later event can schedule a check
            // again.
            try { AcApp.Idle += handler; }
            catch { _owed = false; }
        }

        private static void Check()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            // The tab is never shown while a command or a laying run is in progress.
            if (doc == null || !string.IsNullOrEmpty(doc.CommandInProgress) || LayRun.Now != null) { Hide(); return; }
            if (Db.GetCurrentProject() == null) { Hide(); return; }
            var gate = PickFirst.ReadImplied(doc, out ObjectId[] picked, false);
            if (gate == PickFirst.Gate.Busy) { Hide(); return; }
            // A pick not ready yet is retried on a later idle, passing how many tries have come
            // before.
            if (gate == PickFirst.Gate.Wait) { PickFirst.Again(CheckOnIdle, _again++); return; }
            _again = 0;
            if (picked == null || picked.Length == 0 || picked.Length > 120) { Hide(); return; }
            if (picked.Any(id => id.ObjectClass == null || id.ObjectClass.DxfName != "HATCH")) { Hide(); return; }
            List<ObjectId> taken;
            // While RedoGuard is armed the pick comes only from earlier reads, with no
            // transaction; an id never read hides the tab.
            var pick = RedoGuard.Armed ? FromKnown(picked, out taken) : ReadPick(doc, picked, out taken);
            if (pick == null || !pick.Any) { Hide(); return; }
            Show(doc, pick, taken);
        }

        private static LaidAreaPick ReadPick(Document doc, ObjectId[] picked, out List<ObjectId> taken)
            => Assemble(Read(doc, picked, true), out taken);

        /// <summary>The pick from what earlier reads kept, or null when any picked id was not kept.</summary>
        private static LaidAreaPick FromKnown(ObjectId[] picked, out List<ObjectId> taken)
        {
            taken = new List<ObjectId>();
            var got = new List<Known>();
            foreach (var id in picked)
            {
                // One picked id that was never kept makes the whole pick unknown, and the tab then
                // hides.
                if (!_known.TryGetValue(id, out var k)) return null;
                got.Add(k);
                // The walk stops at the first "other", as Read does when stopAtOther is set;
                // Assemble then marks the pick other.
                if (k.Other) break;
            }
            return Assemble(got, out taken);
        }

        internal static LaidAreaPick Assemble(IList<Known> got, out List<ObjectId> taken)
        {
            var pick = new LaidAreaPick();
            var areas = new List<ObjectId>();
            foreach (var k in got)
            {
                // A null entry, an "other" or one with no info ends the walk and marks the whole
                // pick other.
                if (k == null || k.Other || k.Info == null) { pick.Other = true; break; }
                // Two picked hatches can resolve to the same area through a sibling; that area is
                // listed once.
                if (areas.Contains(k.Area)) continue;
                areas.Add(k.Area);
                // The check follows the add, so the 61st distinct area marks the pick other and is
                // never put into Areas.
                if (areas.Count > MaxAreas) { pick.Other = true; break; }
                pick.Areas.Add(k.Info);
            }
            taken = areas;
            return pick;
        }

        private static List<Known> Read(Document doc, IEnumerable<ObjectId> picked, bool stopAtOther)
        {
            var got = new List<Known>();
            var db = doc.Database;
            double mmPerU = 1;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); }
            catch { mmPerU = 1; }
            // The negated test also catches NaN, so a zero, negative or NaN scale falls back to 1.
            if (!(mmPerU > 0)) mmPerU = 1;
            using (UndoGroup.ReadLock(doc))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in picked)
                {
                    Known k;
                    try { k = ReadOne(tr, db, id, mmPerU); }
                    catch { k = new Known { Other = true }; }
                    Keep(id, k);
                    got.Add(k);
                    if (k.Other && stopAtOther) break;
                }
                tr.Commit();
            }
            return got;
        }

        private static Known ReadOne(Transaction tr, Database db, ObjectId id0, double mmPerU)
        {
            var hatch = tr.GetObject(id0, OpenMode.ForRead) as Hatch;
            // Kind 2 is always other; kind 1 is read through its sibling hatch below.
            if (hatch == null || hatch.IsErased || BorderDraw.IsBand(hatch)
                || !HatchPlacer.ReadHatchIdentity(hatch, out string blockId, out int kind) || kind == 2)
                return new Known { Other = true };
            if (kind == 1)
            {
                hatch = LayPlacer.Sibling(tr, db, hatch, blockId, 0);
                if (hatch == null) return new Known { Other = true };
            }
            // A missing variant key becomes "", so Key and the cache keys never hold a null part.
            var vk = CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? "";
            if (!IsPaving(blockId, vk)) return new Known { Other = true };
            bool laid = LayHatch.IsLaid(hatch, out LayRecord rec);
            var info = new LaidAreaInfo
            {
                Handle = hatch.Handle.ToString(),
                Key = blockId + "|" + vk,
                Name = NameOf(blockId),
                Code = CodeOf(blockId, vk),
                TrueSize = laid && rec != null
            };
            // Laying settings are filled only for a hatch with a laying record; otherwise they
            // keep their defaults and TrueSize is false.
            if (laid && rec != null)
            {
                // Missing record fields fall back to direction "0", start "edge" and an empty
                // floor.
                info.Dir = rec.Dir ?? "0";
                info.DirValue = rec.DirValue;
                info.Start = rec.Start ?? "edge";
                info.Floor = rec.Floor ?? "";
                info.FollowPattern = rec.Follow == null ? "" : rec.Follow.Pattern ?? "";
                if (rec.Spec != null)
                {
                    info.Joint = rec.Spec.Joint;
                    info.Gap = rec.Spec.Gap;
                    info.Bond = rec.Spec.Bond;
                    info.L = rec.Spec.L;
                    info.W = rec.Spec.W;
                }
                if (rec.Mix != null && rec.Mix.Shares != null) info.MixColours = rec.Mix.Shares.Count;
            }
            // Drawing units squared to m². With 1000 mm per unit, an area of 12 gives 12 × 1000 ×
            // 1000 / 1e6 = 12 m²; with 1 mm per unit, 12,000,000 gives 12 m².
            try { info.AreaM2 = hatch.Area * mmPerU * mmPerU / 1e6; }
            catch { info.AreaM2 = 0; }
            return new Known { Area = hatch.ObjectId, Info = info };
        }

        private static void Keep(ObjectId id, Known k)
        {
            if (id.IsNull || k == null) return;
            // When the cache is full and the id is new, everything is dropped at once rather than
            // evicted one by one, so it never holds more than MaxKnown entries.
            if (_known.Count >= MaxKnown && !_known.ContainsKey(id)) _known.Clear();
            _known[id] = k;
        }

        /// <summary>Drops what was kept for this hatch, and for every pick that read as its area.</summary>
        internal static void Forget(ObjectId id)
        {
            if (id.IsNull) return;
            _known.Remove(id);
            if (_known.Count == 0) return;
            List<ObjectId> stale = null;
            foreach (var kv in _known)
            {
                // Picks that resolved through a sibling are stored under their own id but point to
                // this area, so they go stale with it.
                if (kv.Value.Area == id)
                {
                    if (stale == null) stale = new List<ObjectId>();
                    stale.Add(kv.Key);
                }
            }
            if (stale != null)
                foreach (var s in stale) _known.Remove(s);
        }

        private static void Touch(DBObject o)
        {
            try
            {
                // Changes made while SuiteReading is active, and any non-hatch object, are
                // ignored.
                if (SuiteReading.Active || !(o is Hatch)) return;
                var s = o.ObjectId;
                Forget(s);
                // Each undone id is held only long enough for that same Undo's `CommandEnded` to read it.
                if (_undoing && _touched.Count <= MaxKnown) _touched.Add(s);
            }
            catch { }
        }

        private static void OnTouched(object s, ObjectEventArgs e) => Touch(e?.DBObject);
        private static void OnErased(object s, ObjectErasedEventArgs e) => Touch(e?.DBObject);

        /// <summary>Reads the laid areas a just-finished undo or redo touched so the Laid Area tab names what
        /// the drawing is of now, not of before it. An erased or foreign id is skipped, and nothing is read
        /// while the drawing is mid-command or its lock mode says not to.</summary>
        private static void ReadTouched(Document d)
        {
            // The undo flag is cleared and the touched set copied before reading, so changes made
            // by the read itself are not gathered again.
            _undoing = false;
            var ids = new List<ObjectId>(_touched);
            _touched.Clear();
            try
            {
                if (d == null || ids.Count == 0 || ids.Count > MaxKnown) return;
                if (!Quiescence.Usable(d)) return;
                if (Db.GetCurrentProject() == null) return;
                var lockMode = d.LockMode();
                // Reading needs a write lock; with no lock or only a read lock it is skipped.
                if (lockMode == DocumentLockMode.NotLocked || lockMode == DocumentLockMode.Read) return;
                // Ids erased by the undo, or belonging to another database, cannot be opened and
                // are removed first.
                ids.RemoveAll(id => id.IsNull || id.IsErased || id.Database != d.Database);
                if (ids.Count > 0) Read(d, ids, stopAtOther: false);
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("LaidAreaWatch.ReadTouched — the areas a Ctrl+Z touched were not read again", ex);
            }
        }

        /// <summary>Whether the hatch reading this block is a paving a piece is laid in — a laid block whose
        /// catalogue family is hard landscaping.</summary>
        private static bool IsPaving(string blockId, string vk)
        {
            // A block that is not a laid kind is never cached here; only laid blocks reach the
            // catalogue lookup.
            if (string.IsNullOrEmpty(blockId) || !HardKind.IsLaid(blockId, vk)) return false;
            if (_paving.TryGetValue(blockId, out var known)) return known;
            try
            {
                // The flattened catalogue is read again once it is older than 30 seconds.
                if (_cats == null || (DateTime.Now - _catsAt).TotalSeconds > 30) { _cats = Db.GetCategoriesFlat(); _catsAt = DateTime.Now; }
                var piece = Db.BlockJobFirst(blockId);
                known = piece != null && Domain.Of(piece, _cats) == "hard";
                // The name is cached only on the first lookup, and only when the catalogue has a
                // piece for the block.
                if (piece != null && !_names.ContainsKey(blockId)) _names[blockId] = piece.Name;
            }
            catch { known = false; }
            // Past 256 entries the cache is emptied whole, bounding it without any ordering.
            if (_paving.Count > 256) _paving.Clear();
            _paving[blockId] = known;
            return known;
        }

        /// <summary>The block's friendly name, or "" when none read.</summary>
        private static string NameOf(string blockId) => _names.TryGetValue(blockId ?? "", out var n) ? n : "";

        /// <summary>The variant's own job code, or null when none is set. Cached for a few seconds.</summary>
        private static string CodeOf(string blockId, string vk)
        {
            var key = blockId + "|" + vk;
            // Codes and their context live for 5 seconds at most; the clock starts when the
            // context loads.
            if ((DateTime.Now - _codeAt).TotalSeconds > 5) { _codes.Clear(); _codeCtx = null; }
            if (_codes.TryGetValue(key, out var hit)) return hit;
            try
            {
                if (_codeCtx == null) { _codeCtx = CalloutPlacer.LoadCodeCtx(); _codeAt = DateTime.Now; }
                hit = CalloutPlacer.ResolveJobCode(_codeCtx, blockId, CountEngine.VariantSlug(vk ?? ""));
            }
            catch { hit = null; }
            // A null result is cached as well, so an unresolved code is not retried within the
            // window.
            _codes[key] = hit;
            return hit;
        }

        /// <summary>The catalogue the code resolver reads — loaded once per cache window. A code that fails
        /// to resolve is null, never a guessed one.</summary>
        private static object _codeCtx;

        #region Ribbon

        private static void Show(Document doc, LaidAreaPick pick, List<ObjectId> ids)
        {
            // The pick and its areas are stored here because Press reads them later, outside this
            // call.
            _doc = doc; _pick = pick; _ids = ids ?? new List<ObjectId>();
            var sig = pick.Sig;
            if (_host == null)
            {
                _host = new LayingTabHost
                {
                    TabId = "LS_LAIDAREA_TAB", KeyTip = "LA",
                    Sticky = false, Press = Press,
                    ListFor = _ => null, Picked = (_, __) => { }
                };
            }
            _host.Title = LaidAreaTab.TitleOf(pick);
            _host.PictureFor = title =>
            {
                // The picture appears only on the "What" panel, and only when the pick is a single
                // paving.
                if (title != "What" || _pick == null || _pick.Areas.Count == 0 || !_pick.OnePaving) return null;
                var key = _pick.Areas[0].Key;
                // Key is blockId + "|" + variant key, so the first bar splits the two.
                int bar = key.IndexOf('|');
                return bar >= 0 ? LayingPictures.Of(key.Substring(0, bar), key.Substring(bar + 1), true) : null;
            };
            _host.Panels = LaidAreaTab.Panels(pick, LayPart.Field);
            // Only show the tab again when the pick's signature or the shown tab actually changes.
            bool changed = sig != _sig || LayingRibbon.Shown != "LS_LAIDAREA_TAB";
            _sig = sig;
            if (changed) LayingRibbon.Show(_host);
        }

        private static void Hide()
        {
            // Clearing the pick and ids makes any later press a no-op until the tab is shown
            // again.
            _sig = null; _pick = null; _ids = new List<ObjectId>();
            try { if (LayingRibbon.Shown == "LS_LAIDAREA_TAB") LayingRibbon.Hide(); }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("LaidAreaWatch.Hide", ex); }
        }

        /// <summary>Dispatches one ribbon press. Every action names exactly the areas the tab reads.</summary>
        private static void Press(string act, double? number, double step)
        {
            try
            {
                var doc = _doc; var pick = _pick;
                // The ids are copied because Hide below replaces _ids, and the action must still
                // get the areas the tab showed.
                var ids = new List<ObjectId>(_ids);
                if (doc == null || pick == null || !pick.OnePaving || ids.Count == 0 || string.IsNullOrEmpty(act)) return;
                // A document switch between one edit and the next would act on a document the tab no longer
                // describes — so it refuses rather than retargets.
                if (!ReferenceEquals(doc, AcApp.DocumentManager.MdiActiveDocument)) return;
                // These two only change the tab's slide-outs and keep the tab open.
                if (act == "More") { LayingRibbon.PinSlide("Field", true); return; }
                if (act == "TheMix") { LayingRibbon.ToggleSlide("Field"); return; }
                // The tab closes before the edit runs; the next pick check shows it again with
                // fresh values.
                Hide();
                if (act == "LaidBorder") LayRun.BorderOn(doc.Database, ids);
                else if (act == "LaidExplode") LandscapeSuite.Core.ActCommands.Run("LSLAYPIECES",
                    () => LayPieces.ExplodeThese(ids));
                else LayRun.OnLaidAreas(doc.Database, ids, LaidAreaTab.PressOf(act, number, step));
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("LaidAreaWatch.Press " + act, ex); }
        }
        #endregion
    }
}
