using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using static LandscapeSuite.Core.PlacementDefs;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Types;
using static LandscapeSuite.Drawing.Types.SizePieces;

namespace LandscapeSuite.Drawing.Parts
{
    /// <summary>
    /// The size-level act layer: read the drawing's plot denominator, measure the drawn size blocks against
    /// it (SizeBlocks.Judge), and redraw the stale ones in place. The judge is Core's; this class only
    /// reads and writes the database.
    /// </summary>
    internal static class FurnLevelAct
    {
        /// <summary>The read: the drawing's scale, the stale ones (as table rows), and what to redraw.</summary>
        internal sealed class Reading
        {
            public double Den;
            public PartLevel Now = PartLevel.Medium;
            public List<FurnRows.LevelStale> Stale = new List<FurnRows.LevelStale>();
            public List<KeyValuePair<ObjectId, BlockSize>> Defs = new List<KeyValuePair<ObjectId, BlockSize>>();
        }

        internal static Reading Read(Database db, Transaction tr)
        {
            Reading r = new Reading();
            try
            {
                string plotWhy;
                // A failed read leaves Den at 0, and the level is then worked out from that 0 like
                // any other value.
                r.Den = Ink.PlotDenominatorOf(db, out plotWhy);
            }
            catch { r.Den = 0; }
            r.Now = FurnLevel.Of(r.Den);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            SizeBook book = new SizeBook();
            // The fitted check is cached per size id, ignoring case, so MadeFor runs at most once
            // per size during a pass.
            Dictionary<string, bool> leaf = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.Generic.KeyValuePair<ObjectId, Found> kv
                in SizeBlockDefs.MarkedOf(tr, bt, null, null))
            {
                try
                {
                    Found f = kv.Value;
                    // Only defs with at least one reference and a mark are judged.
                    if (f.Refs <= 0 || f.Mark == null)
                    {
                        continue; // an orphan left by PURGE: nothing to repair — the place redraws it
                    }
                    Mark m = f.Mark;
                    string sizeId = SizeBlocks.SizeIdOf(m.Look);
                    BlockSize s = book.Of(m.Item).FirstOrDefault(x =>
                        string.Equals(x.Id, sizeId, StringComparison.OrdinalIgnoreCase));
                    if (s == null)
                    {
                        continue; // its size is gone: the selftest's verdict, not a redraw
                    }
                    if (SizeBlocks.Judge(m, s) != SizeBlocks.State.Same)
                    {
                        continue; // Void/Bad: the selftest's, and the stamp line worded it
                    }
                    // A def marked Kept is left as drawn even when it is Stale.
                    if (!string.IsNullOrEmpty(m.Kept))
                    {
                        continue; // kept on purpose
                    }
                    bool fitted;
                    if (!leaf.TryGetValue(s.Id, out fitted))
                    {
                        string why;
                        MadeBlock mb = FurnitureShapes.MadeFor(s, out why);
                        // A PARTS size is an edited explosion: its parts are all there is, so a
                        // comparison against a levelled redraw would call it stale.
                        fitted = mb != null && mb.Parts != null;
                        leaf[s.Id] = fitted;
                    }
                    if (!FurnLevel.Stale(m.Lvl, r.Now, fitted))
                    {
                        continue; // one word: another level's, or a level stamp that is gone
                    }
                    BlockTableRecord def = (BlockTableRecord)tr.GetObject(kv.Key, OpenMode.ForRead);
                    List<string> hs = new List<string>();
                    try
                    {
                        // The two flags give direct references only, erased ones left out. If the
                        // read throws, the row still goes in with a short or empty handle list.
                        foreach (ObjectId rid in def.GetBlockReferenceIds(true, false))
                        {
                            hs.Add(rid.Handle.ToString());
                        }
                    }
                    catch
                    {
                    }
                    // Stale and Defs are always added together, so the same index points at the
                    // same def in both lists; Redraw relies on that.
                    r.Stale.Add(new FurnRows.LevelStale
                    {
                        ItemId = m.Item, ItemName = book.NameOf(m.Item),
                        SizeId = s.Id, SizeWords = FurnitureSizes.Title(s),
                        Drawn = m.Lvl ?? "", Placed = f.Refs, Handles = hs
                    });
                    r.Defs.Add(new KeyValuePair<ObjectId, BlockSize>(kv.Key, s));
                }
                catch (System.Exception ex)
                {
                    Fault.Note("FurnLevelAct — a size block's level was not read", ex); // one bad def must not bury the others' flags
                    continue;
                }
            }
            return r;
        }

        /// <summary>
        /// Every stale size block of the drawing, redrawn at the scale level —
        /// the def body replaced in place (RedrawLevel), one undo, nothing moved.
        /// </summary>
        internal static int Redraw(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (doc == null)
            {
                return 0;
            }
            int sizes = 0, pieces = 0;
            List<string> notes = new List<string>();
            PartLevel now = PartLevel.Medium;
            double den = 0;
            // The read and every redraw share one document run, so the whole redraw is one undo
            // step, and the level the read used is the level drawn.
            if (!CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                Reading r = FurnLevelAct.Read(db, tr);
                now = r.Now;
                den = r.Den;
                for (int i = 0; i < r.Defs.Count; i++)
                {
                    string why;
                    if (SizeBlockDefs.RedrawLevel(db, tr, r.Defs[i].Key, r.Defs[i].Value, r.Now, out why))
                    {
                        sizes++;
                        // Only sizes that redraw add their placed count, so the pieces total
                        // leaves out defs that failed.
                        pieces += r.Stale[i].Placed;
                    }
                    else
                    {
                        notes.Add((r.Stale[i].ItemName + " " + r.Stale[i].SizeWords).Trim() + ": " + why);
                    }
                }
            }))
            {
                // A false result means the run never happened; then nothing is said and 0 is
                // returned.
                return 0; // the drawing stayed closed: nothing asked
            }
            string said = sizes == 0 ? "No furniture size is drawn at another detail level here (" + FurnLevel.Words(now, den) + ")."
                : sizes + (sizes == 1 ? " furniture size" : " furniture sizes") + " redrawn "
                    + FurnLevel.Words(now, den) + " — " + pieces + (pieces == 1 ? " piece follows" : " pieces follow") + ", nothing moved (Ctrl+Z puts them back).";
            if (notes.Count > 0)
            {
                said += " Left as drawn: " + string.Join("; ", notes.ToArray()) + ".";
            }
            SizePieces.Say(doc, said);
            // The return value is the number of placed references that follow, not the number of
            // sizes redrawn.
            return pieces;
        }
    }
}
