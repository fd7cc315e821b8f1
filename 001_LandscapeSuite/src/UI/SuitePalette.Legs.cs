using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// What the Δ rows are made of: their keys, each drawing's leg of a row, the drawings' scans,
    /// and the unit batch's state as the Health window is told it.
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>A Δ row's key: the item, the kind and the variant, so one (item, variant, kind) is one row.</summary>
        private static string DeltaKey(string defId, string kind, string variantKey)
        {
            string slug = string.IsNullOrEmpty(variantKey) ? "" : CountEngine.VariantSlug(variantKey);
            return "delta:" + (defId ?? "") + ":" + (kind ?? "") + (string.IsNullOrEmpty(slug) ? "" : ":" + slug);
        }

        /// <summary>The item's row in the last pass, the first by key; the item's own prefix when it has none now.</summary>
        private string DeltaKeyFor(string defId)
        {
            string head = "delta:" + (defId ?? "") + ":";
            string hit = _deltaKeysNow.Where(k => k.StartsWith(head, StringComparison.Ordinal))
                                      .OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault();
            return hit ?? head;
        }

        /// <summary>
        /// One leg per drawing the row is found in: its count, open or closed, the date of what it
        /// says, and whether Show, Fix or Open &amp; Fix may act there — a drawing not in the
        /// project's unit is set first, a stale note stops every fix.
        /// </summary>
        private List<DeltaLeg> LegsFor(Dictionary<string, int> files, Dictionary<string, DrawingScanInfo> scans,
            HashSet<string> unitPaths, string kind, BlockDef def, string staleNote, Func<int, bool, string> consequence)
        {
            var legs = new List<DeltaLeg>();
            if (files == null) return legs;
            foreach (var kv in files.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                string path = kv.Key;
                if (string.IsNullOrEmpty(path)) continue;
                bool open = false;
                try { open = DrawingFactsReader.OpenDocFor(path) != null; } catch { }
                DrawingScanInfo scan = null;
                if (scans != null) scans.TryGetValue(path, out scan);
                DateTime asOf = DateTime.Now;
                string changed = null;
                bool there = true;
                if (!open)
                {
                    try
                    {
                        var fi = new FileInfo(path);
                        there = fi.Exists;
                        if (scan != null)
                        {
                            long ticks;
                            if (long.TryParse(scan.ScannedUtc, out ticks) && ticks > 0) asOf = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
                            else { DateTime at; if (DateTime.TryParse(scan.ScannedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at)) asOf = at.ToLocalTime(); }
                            // The file written since it was read: what the leg says is history.
                            if (there && scan.Mtime != fi.LastWriteTimeUtc.Ticks.ToString())
                                changed = "written " + fi.LastWriteTime.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) + ", after it was read";
                        }
                    }
                    catch (Exception ex) { Fault.Note("SuitePalette.LegsFor — " + path, ex); }
                }
                bool unitFirst = unitPaths != null && unitPaths.Contains(path);
                string why = staleNote
                    ?? (unitFirst ? "the drawing is not in the project's unit — set its unit first"
                    : !there ? "the file is not there any more"
                    : consequence == null ? "nothing decided to redraw to" : null);
                legs.Add(new DeltaLeg
                {
                    Path = path, Count = kv.Value, IsOpen = open, AsOf = asOf, FileChangedSince = changed,
                    CanShow = open,
                    CanFix = open && why == null,
                    CanOpenFix = !open && why == null,
                    Why = why,
                    Consequence = consequence != null ? consequence(kv.Value, open) : (staleNote ?? ""),
                });
            }
            return legs;
        }

        /// <summary>The drawings' last reads, by path.</summary>
        private static Dictionary<string, DrawingScanInfo> ScanIndex()
        {
            var scans = new Dictionary<string, DrawingScanInfo>(StringComparer.OrdinalIgnoreCase);
            try { foreach (DrawingScanInfo s in Db.GetDrawingScans() ?? new List<DrawingScanInfo>()) if (s != null && !string.IsNullOrEmpty(s.Path)) scans[s.Path] = s; }
            catch (Exception ex) { Fault.Note("SuitePalette.ScanIndex — the drawings' reads were not read", ex); }
            return scans;
        }

        private static bool AnyDrawingOpen()
        {
            try
            {
                foreach (var d in AcApp.DocumentManager) if (d != null) return true;
            }
            catch { }
            return false;
        }

        /// <summary>The drawings' style rows of every registered drawing of the project.</summary>
        private static List<DrawingStyleRow> DeltaStyleRows()
        {
            var rows = new List<DrawingStyleRow>();
            Project p = Db.GetCurrentProject();
            if (p == null) return rows;
            foreach (var d in Db.GetProjectDrawings(p.Id))
            {
                if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                try { rows.AddRange(Db.GetDrawingStyles(d.Path) ?? new List<DrawingStyleRow>()); }
                catch (Exception ex) { Fault.Note("SuitePalette.DeltaStyleRows — " + d.Path, ex); }
            }
            return rows;
        }

        /// <summary>The pass's counts in one log line: the item rows, the code rows, the rows not read.</summary>
        private string DeltaCountsLine()
        {
            int notices = _conflicts.Count(c => c.Notice);
            return _deltaMap.Count + " item row(s) · " + _deltaCodeMap.Count + " code row(s) · "
                 + (_conflicts.Count - notices) + " to decide · " + notices + " notice(s)";
        }

        /// <summary>
        /// The light code a variant key names on the item, by the codes' own keys; read once per
        /// item into <paramref name="cache"/>. Null when the key names none of its codes.
        /// </summary>
        private static string LightIdForKey(BlockDef def, string variantKey, Dictionary<string, Dictionary<string, string>> cache)
        {
            if (def == null || string.IsNullOrEmpty(variantKey)) return null;
            Dictionary<string, string> byKey;
            if (cache == null || !cache.TryGetValue(def.Id, out byKey))
            {
                byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (LightVariant v in Db.GetLightVariants(def.Id) ?? new List<LightVariant>())
                {
                    if (v == null) continue;
                    string k = CountEngine.LightVariantKey(v);
                    if (!string.IsNullOrEmpty(k) && !byKey.ContainsKey(k)) byKey[k] = v.Id;
                    if (!string.IsNullOrEmpty(v.Code) && !byKey.ContainsKey(v.Code)) byKey[v.Code] = v.Id;
                }
                if (cache != null) cache[def.Id] = byKey;
            }
            string id;
            if (byKey.TryGetValue(variantKey, out id)) return id;
            // A key that carries more than the code answers by its bare code.
            string pn, pc, pa, plm;
            CountEngine.SplitVariantKey(variantKey, out pn, out pc, out pa, out plm);
            return !string.IsNullOrEmpty(pn) && byKey.TryGetValue(pn, out id) ? id : null;
        }

        /// <summary>True while the unit batch walks its drawings.</summary>
        private bool UnitBatchRunning { get { return _unitBatch != null; } }

        /// <summary>The batch in words: what it does and where it is.</summary>
        private string UnitBatchState
        {
            get
            {
                if (_unitBatch == null) return null;
                int at = Math.Min(_unitBatchAt + 1, _unitBatch.Count);
                return (_unitBatchWhat ?? "Open & Fix All") + " is running — drawing " + at + " of " + _unitBatch.Count + (_unitBatchCancel ? " (stopping)" : "");
            }
        }

        /// <summary>The Health window, when open, greys its reads while the batch runs and says where it is.</summary>
        private void TellHealthBatch()
        {
            try { if (_health != null && Hn.IsOpen(_health)) _health.SetBatch(UnitBatchRunning ? UnitBatchState : null); }
            catch (Exception ex) { Fault.Note("SuitePalette.TellHealthBatch", ex); }
        }

        /// <summary>A line said in the Health window's foot when it is open, and in the log.</summary>
        internal void TellHealthFoot(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            try { if (_health != null && Hn.IsOpen(_health)) _health.ShowSaid(line); }
            catch (Exception ex) { Fault.Note("SuitePalette.TellHealthFoot", ex); }
            Log(line);
        }
    }
}
