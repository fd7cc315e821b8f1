using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Laying
{
    // The Tile's drawing. You draw inside the frame with any AutoCAD tool;
    // LSTILEEDIT opens the frame, and double-clicking it runs LSTILEREAD,
    // which reads the drawing back for the Tile's tab.
    public static class PieceRun
    {
        internal sealed class Handoff
        {
            public DrawnTileDef Def;           // the tile being drawn
            public LaySpec Bond;               // the bond the tile is built against
            public TileFrame Frame;
            public string WasBase;             // the base a look edit is about to change
            public bool Editing;               // an existing pattern, not a new one
            public int WornBy;                 // areas already wearing this variant's tile
            public int YouDrew;                // index into DrawnTile.Syms
            public int Turns;                  // index into DrawnTile.Rules
            public TileRead Read;              // set by LSTILEREAD; the tab builds from it
            public Action<DrawnTileDef> Saved; // told after Save
            public bool Look => Def == null || Def.IsLook;
            public string Drawing = "";
            public List<string> Areas = new List<string>();
            public string ItemName = "", Size = "", BlockId = "";
        }

        static Handoff _h;
        static bool _savePending;
        internal static Handoff Current { get { return _h; } }

        // Opens the Tile for the current area's variant; Lay's choices are
        // held meanwhile.
        internal static void Begin(LayRunSession s)
        {
            s.Canvas.Clear();
            LayingRibbon.Hide();
            LayingHeld.Hold(s.Run);
            LayPlacer.Target t = s.Current;
            LaySpec size = t != null && t.Facts != null ? t.Facts.Spec : null;
            // A tile is drawn on the variant's size, so a missing or non-positive length or width
            // stops here before anything opens, with Lay's choices already held.
            if (t == null || size == null || size.L <= 0 || size.W <= 0)
            {
                LayRun.Say(s.Ed, "this area's variant has no size: a tile is drawn on the variant's size. Your choices are held.");
                return;
            }
            TileAsk a = TileRoom.ForVariant(t.BlockId, t.VariantKey) ?? new TileAsk { BlockId = t.BlockId ?? "" };
            if (a.IsLook)
            {
                a.Size = size;
                a.BondName = t.Facts.PatternName ?? a.BondName;  // the look edits the variant's own pattern
                a.Existing = Db.DrawnLookFor(t.BlockId, size.L, size.W);
            }
            if (string.IsNullOrEmpty(a.ItemName)) a.ItemName = t.Name ?? "";
            a.Areas = new List<string>(s.Run.Areas);
            // Areas are counted by the same key as the current one, so WornBy includes the current
            // area.
            a.WornBy = s.Targets.Count(x => LayPlacer.KeyOf(x) == LayPlacer.KeyOf(t));
            if (!TileRoom.Open(a))
                LayRun.Say(s.Ed, "the tile did not open. Your choices are held: LSLAY on the area puts them back.");
            else
                LayRun.Say(s.Ed, "Your Lay choices wait, unlaid, for this drawing while AutoCAD is open.");
        }

        // TileRoom hands its choices over: the frame is drawn beside the
        // drawing and waits for its double-click.
        internal static bool Start(TileAsk a)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || a == null) return false;
            Handoff h = NewHandoff(doc.Name, a);
            if (h == null) return false;
            if (!DrawFrame(h)) { Say(doc.Editor, "the frame was not drawn."); return false; }
            _h = h;
            Say(doc.Editor, "the tile's frame is beside your drawing (one Ctrl+Z takes it away): draw inside it with any AutoCAD tool, then double-click the frame.");
            return true;
        }

        /// <summary>The tile is drawn on width × height, and a drawn LOOK's
        /// bond keeps its bond, joint and gap but takes the tile's size.</summary>
        internal static Handoff NewHandoff(string drawing, TileAsk a)
        {
            // A missing size falls back to a 600 × 600 stack with no gap, so the frame is always
            // drawn on some size.
            LaySpec spec = a.Size ?? new LaySpec(LayBond.Stack, 600, 600, LayJoint.OneLine, 0);
            var h = new Handoff
            {
                Drawing = drawing ?? "", Areas = new List<string>(a.Areas ?? new List<string>()),
                ItemName = a.ItemName ?? "", BlockId = a.BlockId ?? "",
                WornBy = a.WornBy, Saved = a.Saved
            };

            if (a.IsLook)
            {
                // The variant's stored look, or a new one on the tile's size.
                DrawnTileDef def = a.Existing ?? (string.IsNullOrEmpty(a.BlockId) ? null : SafeLook(a.BlockId, spec.L, spec.W));
                // For a look, the width is the variant's L and the height its W; for 600 × 300 the
                // tile is drawn 600 wide and 300 high.
                h.Def = def ?? new DrawnTileDef { Kind = "look", Name = a.ItemName ?? "", W = spec.L, H = spec.W, BlockId = a.BlockId ?? "", SizeWord = Db.SizeKey(spec.L, spec.W) };
                // The look keeps its bond, joint and gap on the tile's size.
                h.Bond = new LaySpec(spec.Bond, h.Def.W, h.Def.H, spec.Joint, spec.Gap);
            }
            else
            {
                h.Def = a.Existing ?? new DrawnTileDef { Kind = "pieces", Name = !string.IsNullOrWhiteSpace(a.PatternName) ? a.PatternName.Trim() : (a.ItemName ?? ""), W = spec.L, H = spec.W };
                // Pieces are built on a plain stack of the tile's size.
                h.Bond = new LaySpec(LayBond.Stack, h.Def.W, h.Def.H, LayJoint.OneLine, 0);
            }
            // A stored PatBase marks a tile saved before; a new DrawnTileDef has none, so it
            // starts as a new pattern.
            h.Editing = !string.IsNullOrEmpty(h.Def.PatBase);
            h.WasBase = h.Editing ? h.Def.PatBase : null;
            h.Size = N(h.Def.W) + " × " + N(h.Def.H);
            // An unknown Sym or Rule gives IndexOf -1; Max clamps it to the first entry so the tab
            // always has a valid choice.
            h.YouDrew = Math.Max(0, Array.IndexOf(DrawnTile.Syms, h.Def.Sym));
            h.Turns = Math.Max(0, Array.IndexOf(DrawnTile.Rules, h.Def.Rule));
            return h;
        }

        static DrawnTileDef SafeLook(string blockId, double l, double w)
        {
            try { return Db.DrawnLookFor(blockId, l, w); }
            catch (System.Exception e) { Fault.Note("PieceRun — the look was not read; a new one is drawn", e); return null; }
        }

        static bool DrawFrame(Handoff h)
        {
            // An unsaved tile in this drawing keeps its frame: reuse it while
            // its size still matches rather than drawing a second one.
            TileFrame reuse = null;
            CommandBridge.RunInDocument((doc, tr) =>
                reuse = DrawnTileDraw.Marked(doc.Database, tr, h.Def));
            // A kept frame is reused only at the same size; a different size gets a new frame, and
            // an edit then puts the saved tile back into it.
            bool reused = reuse != null && DrawnTileDraw.SameSize(reuse.W, reuse.H, h.Def.W, h.Def.H);
            TileFrame f = reused ? reuse : DrawnTileDraw.Frame(h.Def);
            if (f == null) return false;
            string note = null;
            CommandBridge.RunInDocument((doc, tr) =>
            {
                // An edit puts the saved tile back into a new frame.
                if (h.Editing && !(reused))
                    DrawnTileDraw.PutBack(doc.Database, tr, f, h.Def, out note);
                DrawnTileLive.Start(doc.Database, tr, f, h.Def.Sym);
                Arm(doc.Database, tr, f);
            });
            // A reused frame already holds the drawing, so the view only moves to it.
            if (reused) DrawnTileDraw.Zoom(f);
            h.Frame = f;
            if (note != null)
            {
                Document d = Application.DocumentManager.MdiActiveDocument;
                if (d != null) Say(d.Editor, "the tile is back in its frame (" + note + ").");
            }
            return true;
        }

        static void Arm(Database db, Transaction tr, TileFrame f)
        {
            // The frame's double-click runs LSTILEREAD.
            try
            {
                long raw;
                ObjectId id;
                // Handles are stored as hex text; one that does not parse or is no longer in the
                // database leaves the frame without its double-click, and nothing is said.
                if (!long.TryParse(f.Handle, NumberStyles.HexNumber, Inv, out raw)
                    || !db.TryGetObjectId(new Handle(raw), out id)) return;
                var en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (en == null) return;
                Autodesk.AutoCAD.DatabaseServices.Extents3d ext;
                if (!Core.SafeExtents.TryGet(en, out ext)) return;
                DoubleClickHook.TileFrames[id] = ext;
                DoubleClickHook.OnTileFrame = TileFrameDoubleClicked;
                DoubleClickHook.Install();
            }
            catch (System.Exception ex) { Fault.Note("PieceRun — the frame's double-click was not armed", ex); }
        }

        // The frame's double-click sends LSTILEREAD.
        static void TileFrameDoubleClicked(ObjectId id)
        {
            try { ActCommands.SendTileRead(); }
            catch (System.Exception ex) { Fault.Note("PieceRun — LSTILEREAD was not started by the double-click", ex); }
        }

        // Reads the drawing in the frame, shows the Tile's tab and asks for
        // its words until Save or Back.

        internal static readonly string[] LattActs = { "Grid", "Running", "HalfDrop" };

        public static void Read()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Handoff h = _h;
            // The handoff belongs to one drawing, matched by name without case; a double-click in
            // another open drawing finds no tile.
            if (h == null || h.Frame == null || !string.Equals(h.Drawing, doc.Name, StringComparison.OrdinalIgnoreCase))
            {
                Say(ed, "no tile is being drawn in this drawing: LSTILEEDIT (or the variant's card ▸ Its Tile ▸ Edit the Tile…) opens it.");
                return;
            }
            TileRead r = DrawnTileDraw.Read(h.Frame, h.Look, null);
            if (!r.Ok) { Say(ed, r.Error); return; }
            h.Read = r;

            LayingTabHost host = new LayingTabHost { TabId = "LS_PIECE_TAB", Title = LayingTab.PieceTitle(h.ItemName, h.Size), KeyTip = "DP", Violet = true, ActKey = "Save", CancelKey = "Back" };
            Action show = () =>
            {
                LayingFacts f = new LayingFacts { Item = h.ItemName, Size = h.Size, LinesRead = h.Read != null ? h.Read.Segs.Count : 0, WornBy = h.WornBy };
                host.Panels = LayingTab.PiecePanels(f, h.YouDrew, h.Turns);
                // A build error, or for pieces the size check, shows on the
                // tab's live line; Save still keeps the tile.
                DrawnBuild b = Build(h);
                // Only a fourth panel with a live line is written to, index 2 of that line; a tab
                // built with fewer panels shows no build or size line.
                if (host.Panels.Count > 3 && host.Panels[3].Live != null)
                {
                    if (b != null && !b.Ok)
                        host.Panels[3].Live[2] = new LiveLine(b.Error ?? "", LiveTone.Delta);
                    else if (!h.Look)
                    {
                        var sw = SetWords(h, b);
                        if (sw != null) host.Panels[3].Live[2] = new LiveLine(sw.Item1, sw.Item2 ? LiveTone.Delta : LiveTone.Live);
                    }
                }
            };
            host.Press = (key, n, step) =>
            {
                // A press is looked up in each list in turn; a key in none of them is sent to the
                // prompt as a keyword, so the tab and the command line both answer.
                int yd = Array.IndexOf(LayingTab.YouDrewActs, key);
                int tu = Array.IndexOf(LayingTab.TurnsActs, key);
                int latt = Array.IndexOf(LattActs, key);
                if (yd >= 0) { h.YouDrew = yd; h.Def.Sym = DrawnTile.Syms[yd]; }
                else if (tu >= 0) { h.Turns = tu; h.Def.Rule = DrawnTile.Rules[tu]; }
                else if (latt >= 0 && !h.Look) { h.Def.Latt = DrawnTile.Latts[latt]; }
                else { try { QueuedCommand.Mark(); doc.SendStringToExecute("_" + key + " ", true, false, false); } catch (System.Exception ex) { Fault.Note("PieceRun — a press did not reach the prompt", ex); } return; }
                show(); LayingRibbon.Show(host);
            };

            show();
            LayingRibbon.ShowNow(host);   // synchronous, like the area tab

            try
            {
                // The loop asks until Save passes the build check, Back, or Esc; any other keyword
                // re-presses it through the tab's handler and asks again, so the prompt and the
                // ribbon stay in step.
                for (;;)
                {
                    DrawnBuild bld = Build(h);
                    var sw = !h.Look ? SetWords(h, bld) : null;
                    if (sw != null) Say(ed, sw.Item1);

                    const string Q = "\nThe Tile: ";
                    PromptKeywordOptions pko = new PromptKeywordOptions(Q + r.Segs.Count + (r.Segs.Count == 1 ? " line" : " lines") + " read <Save>: ")
                    { AllowNone = true };
                    pko.AppendKeywordsToMessage = true;
                    foreach (string s in LayingTab.YouDrewActs.Concat(LayingTab.TurnsActs)) pko.Keywords.Add(s, s, s, false, true);
                    if (!h.Look) foreach (string s in LattActs) pko.Keywords.Add(s);
                    pko.Keywords.Add("Save");
                    pko.Keywords.Add("Back");
                    PromptResult gk = ed.GetKeywords(pko);
                    if (gk.Status == PromptStatus.Cancel)
                    {
                        Say(ed, "Esc — nothing saved; double-click the frame again when ready, or LSLAY goes back to your choices.");
                        return;
                    }
                    // Enter with no keyword counts as Save, the prompt's default.
                    string act = gk.Status == PromptStatus.None ? "Save" : gk.StringResult;
                    int yd = Array.IndexOf(LayingTab.YouDrewActs, act), tu = Array.IndexOf(LayingTab.TurnsActs, act), latt = Array.IndexOf(LattActs, act);
                    if (yd >= 0 || tu >= 0 || latt >= 0) { host.Press(act, null, 0); continue; }
                    if (act == "Back") { Back(doc); return; }
                    if (act == "Save")
                    {
                        DrawnBuild chk = Build(h);
                        if (chk != null && chk.Ok) break;
                        Say(ed, "not saved: " + (chk != null ? chk.Error : "the tile could not be read") + ".");
                        continue;
                    }
                }
                // Save edits the drawing, so it runs as its own command.
                _savePending = true;
                QueuedCommand.Mark();
                doc.SendStringToExecute("_.LSTILESTEPSAVE ", true, false, true);
            }
            finally { LayingRibbon.Hide(); }
        }

        // Builds the tile from the lines read; null when nothing was read
        // or the build failed.
        static DrawnBuild Build(Handoff h)
        {
            if (h == null || h.Read == null) return null;
            // The read lines are copied onto the def each build, so Save builds on the latest
            // read.
            h.Def.Segs = h.Read.Segs;
            try
            {
                return h.Look ? DrawnTile.BuildLook(h.Def, h.Bond) : DrawnTile.BuildPieces(h.Def);
            }
            catch (System.Exception e) { Fault.Note("PieceRun — the tile was not built", e); return null; }
        }

        // The drawn pieces checked against the item's sizes. Item2 flags a
        // problem; null when there is nothing to check.
        static Tuple<string, bool> SetWords(Handoff h, DrawnBuild b)
        {
            if (h == null || h.Look || b == null || !b.Ok || b.Pieces == null || string.IsNullOrEmpty(h.BlockId)) return null;
            List<KeyValuePair<string, double[]>> opts;
            try
            {
                var bl = VariantChoices.Load(h.BlockId);
                opts = bl.Sizes.Select(o => new KeyValuePair<string, double[]>(o.Label, new[] { o.L, o.W })).ToList();
            }
            catch (System.Exception e) { Fault.Note("PieceRun — the item's sizes were not read for its pieces", e); return null; }
            List<string> wrong = DrawnTile.MatchPieces(b, opts);
            if (wrong.Count == 0) return null;
            // A null entry marks a piece with no matching size; a non-empty list with no nulls
            // means every piece matched a size.
            int bad = wrong.Count(x => x == null);
            if (bad == 0) return Tuple.Create(b.Pieces.Count + " pieces · every one is a size of " + h.ItemName, false);
            return Tuple.Create(bad + (bad == 1 ? " piece matches" : " pieces match") + " no size of " + h.ItemName + " (add it on the Variant Card) · Save still keeps the tile", true);
        }

        static void Back(Document doc)
        {
            Say(doc.Editor, "back to Lay — the tile is not saved; its frame stays beside your drawing.");
            ToLay(doc);
        }

        static void ToLay(Document doc)
        {
            Handoff h = _h;
            if (h == null) return;
            BackToLay(doc, h.Areas);
        }

        /// <summary>Return a tile flow to the doors Lay still holds. Cancel
        /// uses the captured area IDs even after Lay's targets were released.</summary>
        internal static void BackToLay(Document doc, List<string> areas)
        {
            // Handles that no longer resolve or are erased are dropped; when none remain, Lay is
            // not restarted at all.
            if (doc == null || areas == null || areas.Count == 0) return;
            List<ObjectId> ids = new List<ObjectId>();
            foreach (string raw in areas)
            {
                long n;
                ObjectId id;
                if (long.TryParse(raw, NumberStyles.HexNumber, Inv, out n)
                    && doc.Database.TryGetObjectId(new Handle(n), out id) && !id.IsErased)
                    ids.Add(id);
            }
            if (ids.Count == 0) return;
            LayingDoors.Next(LayDoor.BackFromPiece, doc.Database, ids);
            try { QueuedCommand.Mark(); doc.SendStringToExecute("_.LSLAY ", true, false, true); }
            catch (System.Exception e) { Fault.Note("PieceRun — LSLAY was not started again", e); }
        }

        // Set by Read before it sends LSTILESTEPSAVE.
        public static bool SavePending { get { return _savePending; } }
        /// <summary>
        /// Everything is read and built again here rather than trusting the prompt's last read,
        /// because the drawing can change between Read and this queued command.
        /// </summary>
        public static void Save()
        {
            _savePending = false;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Handoff h = _h;
            if (doc == null || h == null || h.Frame == null) return;
            Editor ed = doc.Editor;
            TileRead r = DrawnTileDraw.Read(h.Frame, h.Look, null);
            if (!r.Ok) { Say(ed, "not saved: " + r.Error); return; }
            h.Read = r;

            DrawnBuild b = Build(h);
            if (b == null || !b.Ok) { Say(ed, "not saved: " + (b != null ? b.Error : "the tile could not be read") + "."); return; }
            DrawnTileDef def = h.Def;
            def.PatBase = DrawnTile.PatBaseFor(def);
            def.BlockName = DrawnTile.TileFileName(def);

            string err = null;
            int relaid = 0;
            List<string> lines = new List<string>();
            bool kept = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                // The block is kept first; when it fails, err is set and the rest of the
                // transaction is skipped, and the check after the call reports it.
                if (DrawnTileDraw.KeepBlock(db, tr, h.Frame, def, out err) == null) { err = err ?? "the block was not kept"; return; }
                // A look, or a pattern with a look row, saves that row; a
                // drawn pattern without one adds its pattern row.
                if (h.Look || !string.IsNullOrEmpty(def.PatternId)) Db.SaveDrawnTile(def);
                else Db.AddDrawnLayingPattern(def);
                DrawnTile.Register(def);
                // A renamed base retires the old one and re-lays the areas
                // wearing it.
                if (!string.IsNullOrEmpty(h.WasBase) && !string.Equals(h.WasBase, def.PatBase, StringComparison.OrdinalIgnoreCase))
                {
                    DrawnTile.Forget(h.WasBase);
                    relaid = DrawnTileDraw.ReLayWorn(db, tr, h.WasBase, lines);
                }
                // A look's edit re-lays every area wearing the variant's look.
                if (h.Look) relaid += DrawnTileDraw.ReLayToLook(db, tr, !string.IsNullOrEmpty(def.BlockId) ? def.BlockId : h.BlockId, def.PatBase, lines);
                // The frame goes only inside the same transaction as the keep, so a failed save
                // leaves the frame and its drawing in place.
                DrawnTileDraw.EraseFrame(db, tr, def.Id);
            });
            if (!kept || err != null)
            {
                Say(ed, "not saved: " + (err ?? "the drawing refused it") + ".");
                return;
            }
            // Write the .PAT now for the saved tile.
            try
            {
                LaySpec spat;
                // Pieces get a plain stack of the tile's size, the same bond they were built on; a
                // look keeps its bond, joint and gap, as NewHandoff set them.
                if (!h.Look) { spat = new LaySpec(LayBond.Stack, def.W, def.H, LayJoint.OneLine, 0); spat.Drawn = def.PatBase; }
                else { spat = new LaySpec(h.Bond.Bond, def.W, def.H, h.Bond.Joint, h.Bond.Gap); spat.Drawn = def.PatBase; }
                LayPatFile.Ensure(spat);
            }
            catch (System.Exception e) { Fault.Note("PieceRun.Save — the .PAT is written when the tile is first laid", e); }
            DrawnTileLive.Stop();
            foreach (string s in lines) Say(ed, s);
            Say(ed, (h.Look ? "the tile is saved on " + h.ItemName + " " + h.Size : "the laying pattern " + def.Name + " is saved · in the list for any item")
                + (relaid > 0 ? " · " + relaid + (relaid == 1 ? " area" : " areas") + " wearing it re-laid" : "")
                + " · one Ctrl+Z takes it back.");
            // After a save the handoff counts as an edit of the saved base, so a second save in
            // the same frame treats it as a rename only when the base changes again.
            h.Editing = true; h.WasBase = def.PatBase;
            // Tell the page that asked, then go back to Lay.
            try { if (h.Saved != null) h.Saved(def); }
            catch (System.Exception e) { Fault.Note("PieceRun.Save — the door was not told", e); }
            ToLay(doc);
            // The handoff is dropped only when there were no areas to go back to; otherwise it
            // stays for the Lay flow that was just resumed.
            if (h.Areas.Count == 0) _h = null;
        }

        /// <summary>
        /// A failed write to the command line is swallowed so a message never breaks the flow it
        /// reports on.
        /// </summary>
        static void Say(Editor ed, string s) { try { ed.WriteMessage("\n" + Brand.LinePrefix + " The Tile › " + s); } catch { } }
        /// <summary>
        /// One decimal, invariant culture: 600.04 shows as 600, 12.25 as 12.2 under banker's
        /// rounding.
        /// </summary>
        static string N(double v) { return Math.Round(v, 1).ToString("0.#", Inv); }
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
