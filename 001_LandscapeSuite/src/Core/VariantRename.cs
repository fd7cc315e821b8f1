using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;

namespace LandscapeSuite.Core {

    /// <summary>
    /// Renames a block VARIANT on its own: re-tags the placed instances, moves the stored variant rows and
    /// its allocation to the new key, and reports the drawings that still carry the old key.
    /// </summary>
    public static class VariantRename {
        /// <summary>Applies the rename and carries the allocation over. The old variant's hatches stay where
        /// the old key is still drawn; otherwise they are cleared from the old key.</summary>
        public static Outcome Run(string blockId, string blockName, string oldKey, string newKey) {
            Outcome o = new Outcome();
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(newKey)) return o;
            // Renaming a key to itself counts as done and changes nothing. A null old key compares
            // as empty.
            if (string.Equals(oldKey ?? "", newKey, StringComparison.Ordinal)) { o.Renamed = true; return o; }
            // Recorded BEFORE anything moves, and finished only if something did.
            RenameUndo.Snap undoSnap = RenameUndo.Take(blockId, oldKey, newKey);
            // read BEFORE the rename moves the row
            string ghead = Db.VariantIdFor(blockId, oldKey);
            bool moved = Db.RenameVariant(blockId, oldKey, newKey);
            o.Renamed = moved;
            int rDrawings;
            string rDiag;
            // the re-tags are held in one undo group, so one Ctrl+Z takes them all
            Document rDoc = Application.DocumentManager.MdiActiveDocument;
            // The lock wraps only the re-tag. Database moves done later in this method are not
            // part of this undo group.
            using (UndoGroup.ActLock(rDoc)) {
            o.Retagged = HardscapeRetag.RetagVariantEverywhere(blockName, Dict(oldKey), Dict(newKey), ghead, out rDrawings, out rDiag);
            }
            o.Drawings = rDrawings;
            o.RetagDiag = rDiag;
            // Drawings that counted the old key are re-read only if the row really moved, so the
            // counts catch up with the re-tag just written.
            if (moved) Reread(blockId, blockName, oldKey);

            // What still carries the OLD key after the move: closed drawings of the project and open drawings.
            foreach (var kv0 in StrandedClosedFiles(blockId, blockName, oldKey)) o.Closed[kv0.Key] = kv0.Value;
            foreach (var sv in HardscapeRetag.CountVariantInOpenDrawings(blockName, Dict(oldKey))) o.StillOpen[sv.Key] = sv.Value;
            // The old variant is kept if any drawing, open or closed, still carries it. This flag
            // decides whether its hatches are cleared.
            o.KeptOld = o.Closed.Count > 0 || o.StillOpen.Count > 0;
            MoveAllocation(blockId, blockName, oldKey, newKey, o.KeptOld);

            // The variant rows follow the work: the old one stays while it is still drawn.
            try {
                // A kept old key has its row re-added. When RenameVariant moved nothing, the old
                // row is removed. The new key's row is always ensured.
                if (o.KeptOld)
                    Db.AddBlockVariant(blockId, oldKey);
                else if (!moved)
                    Db.RemoveBlockVariant(blockId, oldKey);
                Db.AddBlockVariant(blockId, newKey);
            } catch (Exception ex) { Fault.Note("VariantRename.Run - the variant rows were not brought up to date", ex); }
            CountEngine.VariantMapChanged();
            try { LiveCount.MarkSuspect(); } catch (Exception ex) { Fault.Note("VariantRename.Run - the live count was not told", ex); }
            // The undo is finished only when a snapshot was taken. It is recorded with both keys
            // in words and added to the AutoCAD undo history.
            if (undoSnap != null) { RenameUndo.Finish(undoSnap); o.Undo = RenameUndo.ActOf(undoSnap, KeyWords(oldKey), KeyWords(newKey)); ActUndoAcad.Append(o.Undo); }
            return o;
        }

        /// <summary>A variant key as its WORDS — the words the office reads, which "A;B;C;D" is not, joined
        /// with " · ".</summary>
        public static string KeyWords(string key) {
            string d, a, l, f; CountEngine.SplitVariantKey(key, out d, out a, out l, out f);
            List<string> parts = new List<string>();
            foreach (string x in new[] { d, a, l, f }) if (!string.IsNullOrEmpty(x)) parts.Add(x);
            // Blank fields are dropped. When every field is blank, the raw key is shown as it is,
            // or "" for null.
            return parts.Count > 0 ? string.Join(" · ", parts.ToArray()) : key ?? "";
        }

        /// <summary>The line a rename said — over the outcome of Run, or over the new words alone when there was
        /// no outcome to draw on.</summary>
        public static string Said(string oldWords, string newWords, Outcome r) {
            if (r == null) return "Changed · " + newWords + ".";
            string closed = Words(r.Closed);
            int open = 0;
            foreach (KeyValuePair<string, int> kv in r.StillOpen) open += kv.Value;
            // Plural only for counts other than one. The sentence on the kept variant appears only
            // when KeptOld is set.
            return "Changed · " + newWords + (r.Retagged > 0 ? " — " + r.Retagged + " placed object" + (r.Retagged == 1 ? "" : "s") + " re-tagged, one Ctrl+Z undoes it." : ".")
                + (r.KeptOld ? " " + oldWords + " stays, with its hatches: "
                    + (open > 0 ? open + " object(s) in the open drawings could not be re-tagged" : "")
                    + (open > 0 && closed != null ? "; " : "")
                    + (closed != null ? "still drawn in closed " + closed + " — open it and use Change To" : "")
                    + "." : "");
        }

        /// <summary>"2 in A.dwg, 1 in B.dwg" — the file names, not a bare count, so the office can open what is left.</summary>
        public static string Words(Dictionary<string, int> files) {
            // Null is returned for nothing to report, and Said reads null as "no closed drawings".
            if (files == null || files.Count == 0) return null;
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, int> kv in files)
                names.Add((kv.Value > 0 ? kv.Value + " in " : "") + Path.GetFileName(kv.Key));
            return string.Join(", ", names.ToArray());
        }

        /// <summary>The four fields the key carries, split by CountEngine.SplitVariantKey.</summary>
        public static Dictionary<string, string> Dict(string key) {
            string d, a, l, f;
            CountEngine.SplitVariantKey(key, out d, out a, out l, out f);
            return new Dictionary<string, string> { { "dimensions", d ?? "" }, { "application", a ?? "" }, { "laying_pattern", l ?? "" }, { "finish", f ?? "" } };
        }

        /// <summary>Project drawings that are not open and still count the old key — path → quantity.</summary>
        public static Dictionary<string, int> StrandedClosedFiles(string blockId, string blockName, string oldKey) {
            // An empty or null old key is looked for as the blank variant, like any other key.
            Dictionary<string, int> closed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try {
                if (string.IsNullOrEmpty(oldKey)) oldKey = "";
                HashSet<string> workPaths = OpenPaths();
                foreach (DrawingCountRow r in QuotingRows(blockId, blockName, oldKey)) {
                    // The count row's path is made full before it is compared with the open paths,
                    // so differently written forms of one file still match.
                    if (!workPaths.Contains(Full(r.Path))) {
                        int have; closed.TryGetValue(r.Path, out have);
                        // Quantities add up per path, so several count rows for one drawing report
                        // their sum.
                        closed[r.Path] = have + r.Qty;
                    }
                }
            } catch (Exception ex) { Fault.Note("VariantRename.StrandedClosedFiles - closed drawings were not checked for the old variant", ex); }
            return closed;
        }

        private static int Reread(string blockId, string blockName, string oldKey) {
            int read = 0;
            try {
                HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DrawingCountRow r in QuotingRows(blockId, blockName, oldKey)) files.Add(r.Path);
                if (files.Count == 0) return 0;
                List<BlockDef> all = Db.BlocksJobFirst();
                List<Category> cats = Db.GetCategoriesFlat();
                // A failure on one file is swallowed so the other files are still re-read. Only
                // files that succeed are counted.
                foreach (string f in files) { try { if (DrawingScanner.AcknowledgeOwnWrite(f, all, cats)) read++; } catch { } }
            } catch (Exception ex) { Fault.Note("VariantRename.Reread - the snapshots were not re-read after the rename", ex); }
            return read;
        }

        /// <summary>Every count row of this block with the given key, in the current project's drawings only.</summary>
        private static List<DrawingCountRow> QuotingRows(string blockId, string blockName, string oldKey) {
            List<DrawingCountRow> hits = new List<DrawingCountRow>();
            Project proj = Db.GetCurrentProject();
            if (proj == null) return hits;
            HashSet<string> proj_ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ProjectDrawing d in Db.GetProjectDrawings(proj.Id))
                if (!string.IsNullOrEmpty(d.Path)) proj_.Add(d.Path);
            foreach (DrawingCountRow r in Db.GetDrawingCounts(null)) {
                if (!proj_.Contains(r.Path)) continue;
                // A row with an item id is matched by id. A row without one falls back to the
                // block name.
                if (!string.IsNullOrEmpty(r.ItemId)
                    ? !string.Equals(r.ItemId, blockId, StringComparison.OrdinalIgnoreCase)
                    : !string.Equals(r.Name, blockName, StringComparison.OrdinalIgnoreCase)) continue;
                // The key comparison is ordinal and case-sensitive, unlike the path and id
                // comparisons.
                if (string.Equals(r.VariantKey ?? "", oldKey ?? "", StringComparison.Ordinal)) hits.Add(r);
            }
            return hits;
        }

        /// <summary>Full paths of every open document. Full paths stop two drawings called the same name in
        /// different folders being the same drawing.</summary>
        private static HashSet<string> OpenPaths() {
            HashSet<string> open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Document doc in Application.DocumentManager) {
                // Documents whose saved path cannot be found, or that throw, are left out, so such
                // a drawing is treated as not open.
                try { string p = DrawingPath.Saved(doc.Name); if (p != null) open.Add(p); } catch { }
            }
            return open;
        }

        private static string Full(string path) {
            try { return Path.GetFullPath(path); } catch { return path; }
        }

        /// <summary>The hatches, joint, border marks, Prints As and overlay settings follow the variant to its
        /// new key. The old key's hatches are cleared unless the old variant is kept.</summary>
        public static void MoveAllocation(string blockId, string blockName, string oldKey, string newKey, bool keepOld) {
            try {
                foreach (AllocatedHatch h in Db.GetBlockHatches(blockId, oldKey)) {
                    // Hatches are copied as they are, including any scale of zero, with no default
                    // of 1 as in VariantDraws.Write. A typed paper size is carried over too.
                    Db.SetBlockHatch(blockId, newKey, h.Slot, h.Pattern, h.Scale, h.Angle, h.Color, h.Transparency);
                    if (h.OriginX != 0 || h.OriginY != 0) { try { Db.SetBlockHatchOrigin(blockId, newKey, h.Slot, h.OriginX, h.OriginY); } catch { } }
                    if (h.PaperMm > 0) { try { Db.SetBlockHatchPaper(blockId, newKey, h.Slot, h.PaperMm); } catch { } }
                }
                // the joint follows the work
                try {
                    string o0; double jw;
                    Db.GetVariantLay(blockId, oldKey, out o0, out jw);
                    // A lay setting is moved only if it says "two" or has a joint width above
                    // zero. A default is not written to the new key.
                    if (o0 == "two" || jw > 0) Db.SetVariantLay(blockId, newKey, o0, jw);
                }
                catch (Exception ex) { Fault.Note("VariantRename.MoveAllocation - the joint did not follow the rename", ex); }
                // the border marks follow the work, the same way
                try {
                    bool tw, ln; Db.GetVariantBorder(blockId, oldKey, out tw, out ln);
                    if (tw || ln) Db.SetVariantBorder(blockId, newKey, tw, ln);
                } catch (Exception ex) { Fault.Note("VariantRename.MoveAllocation - the border marks did not follow the rename", ex); }
                // Prints As follows too
                try { string pa = Db.GetVariantPrintsAs(blockId, oldKey); if (!string.IsNullOrEmpty(pa)) Db.SetVariantPrintsAs(blockId, newKey, pa); }
                catch (Exception ex) { Fault.Note("VariantRename.MoveAllocation - Prints As did not follow the rename", ex); }
                string oldSfx = ThumbnailService.VariantSuffix(oldKey), newSfx = ThumbnailService.VariantSuffix(newKey);
                // The variant-wide shape count and the per-slot counts and offsets for slots 0–2
                // are copied. They are copied, not moved, so the old key keeps its settings.
                string ty = Db.GetSetting("ovl_shapes_" + blockId + oldSfx);
                if (!string.IsNullOrEmpty(ty)) Db.SetSetting("ovl_shapes_" + blockId + newSfx, ty);
                for (int s = 0; s < 3; s++) {
                    string sh = Db.GetSetting("ovl_shapes_" + blockId + oldSfx + "_" + s);
                    if (!string.IsNullOrEmpty(sh)) Db.SetSetting("ovl_shapes_" + blockId + newSfx + "_" + s, sh);
                    string ov = Db.GetSetting("ovl_off_" + blockId + oldSfx + "_" + s);
                    if (!string.IsNullOrEmpty(ov)) Db.SetSetting("ovl_off_" + blockId + newSfx + "_" + s, ov);
                }
                // The old key's hatches and cached overlay are cleared only when no drawing still
                // carries the old variant.
                if (!keepOld) {
                    Db.ClearBlockHatches(blockId, oldKey);
                    ThumbnailService.DeleteOverlayCache(blockId, oldKey);
                }
                Db.MoveVariantAncillary(blockId, blockName, oldKey, newKey, keepOld);
                // the new key gets its thumbnails the moment its allocation lands
                ThumbnailService.RefreshOverlayThumb(blockId, newKey);
            } catch (Exception ex) { Fault.Note("VariantRename.MoveAllocation - the renamed variant's hatches did not follow it", ex); }
        }

        /// <summary>
        /// This is the result of Run. A failed early return leaves Renamed false and every count at
        /// zero.
        /// </summary>
        public sealed class Outcome {
            public bool Renamed;
            public int Retagged, Drawings;
            public string RetagDiag;
            /// <summary>The old variant is still drawn somewhere — in a closed or an open drawing — so it stays.</summary>
            public bool KeptOld;
            /// <summary>Closed drawing path → instances of the OLD variant still there after the rename.</summary>
            public readonly Dictionary<string, int> Closed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Open drawing path → old-key instances the re-tag left behind.
            /// </summary>
            public readonly Dictionary<string, int> StillOpen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>The ONE undo line this rename's re-tags share, recorded the moment Run completes.</summary>
            public ActUndo.Act Undo;
        }
    }

    /// <summary>A rule the checker found, in the words the office reads.</summary>
    public sealed class VariantRule {
        public string Tone, Line;
        public string Field;
        /// <summary>The short form of Line, or null where there is none.</summary>
        public string Short;
        public VariantRule(string tone, string line, string shortLine = null) { Tone = tone; Line = line; Short = shortLine; }
        public override string ToString() { return Tone + ": " + Line; }
    }

    /// <summary>A pattern's name, its bond and its angle. Bond is empty when none is given.</summary>
    public sealed class PatternFact {
        public string Name, Bond;
        public double Angle;
        /// <summary>
        /// A null bond is stored as an empty string, so Bond is never null.
        /// </summary>
        public PatternFact(string name, string bond, double angle = 0) { Name = name; Bond = bond ?? ""; Angle = angle; }
    }
}
