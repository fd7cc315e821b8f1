using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Types;

namespace LandscapeSuite.Drawing.Parts
{
    // A FIXTURE's part of a JOB: its fixing and its play-surface wear, summed into
    // the count of what the job must fetch (FurnBill). Sizes repeat across pieces
    // (countable blocks) — their bills are remembered, and the expensive shape
    // reads run once a size. The ground is only read once a Fixing is found.

    // The play-surface check — does a piece's footprint reach a play surface, and
    // how hard is it hit — runs only when the site rules turn play on.
    internal static class FurnBillRead
    {
        /// <summary>
        /// One per block size, held for the whole Read, so the construction parse and shape reads
        /// run once per size, not once per piece.
        /// </summary>
        private sealed class SizeBits
        {
            public Construction Cons;
            // The piece, stood up at its size (FurnPlazaAct.LocalOutline), laid into
            // the world per piece so the wear share lands on the JOB of the piece
            // that owns it.
            public List<LayPt> Local;
            public bool Fixing;
            /// <summary>
            /// Starts at 1, so a size whose root layout is never worked out still bills one root
            /// fixing.
            /// </summary>
            public int Roots = 1;
            public double FallMm, ImpactMm;
        }

        // jobPerUnit: the job's units per one of the model's; the impact area is
        // scaled by its square.
        internal static Dictionary<string, string> Read(Database db, Transaction tr,
            Dictionary<string, List<ObjectId>> byGroup, double jobPerUnit)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (byGroup == null || byGroup.Count == 0) return map;
            // Any read failure, zero, negative or NaN scale falls back to 1 mm per unit, so the
            // impact grouping always gets a usable scale.
            double mpu = 1;
            try { mpu = ThumbnailService.MmPerUnitOf(db); }
            catch { mpu = 1; }
            if (!(mpu > 0)) mpu = 1;
            var book = new SizePieces.SizeBook();         // each size's pieces, billed once
            var sb = new Dictionary<string, SizeBits>(StringComparer.Ordinal);
            var bills = new Dictionary<string, FurnBill.Bill>(StringComparer.Ordinal);
            // Stays null until the first fixing piece, so drawings without fixings never pay for
            // the ground read; a failed read becomes an empty list and is not tried again.
            List<GroundArea> ground = null;               // every ground, at most once
            bool setting = false;
            try { setting = SiteUseRules.Resolve().PlayOn; }
            catch { setting = false; }
            double margin = 500;
            // A failed site-rule read leaves a 500 mm play margin.
            try { margin = SiteUseRules.Resolve().PlayMarginMm; }
            catch { margin = 500; }
            var checks = new List<CheckPiece>();          // every fixture's impact footprint
            var demands = new Dictionary<string, string>(StringComparer.Ordinal); // piece handle → its job
            foreach (var kv in byGroup)                   // each a job's pieces
                foreach (var id in kv.Value)
                    try
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        var p = SizePieces.Read(tr, br, book);
                        if (p == null || p.Size == null) continue;
                        SizeBits s;
                        // A size with a null id is stored under "", so all such sizes share one
                        // entry.
                        if (!sb.TryGetValue(p.Size.Id ?? "", out s))
                        {
                            sb[p.Size.Id ?? ""] = s = BitsOf(p.Size);
                        }
                        // Sizes with no construction are cached too, so later pieces of that size
                        // skip at once.
                        if (s.Cons == null) continue;     // not declared: counts nothing
                        FurnBill.Bill b;
                        if (!bills.TryGetValue(kv.Key, out b)) bills[kv.Key] = b = new FurnBill.Bill();
                        if (s.Fixing)
                        {
                            if (ground == null)
                                try { ground = GroundRead.Areas(db, tr); }
                                catch (Exception ex) { Core.Fault.Note("FurnBillRead — the ground was not read", ex); ground = new List<GroundArea>(); }
                            Ground ig;
                            var fix = FurnFixAct.Of(p, br, ground, out ig);   // the same ground test the fixing half uses
                            // Root and other non-surface fixings always bill; a surface fixing
                            // bills only when the ground under it is known.
                            if (fix != null && (fix.Way != FixWay.Surface || (ig != null && ig.Known)))
                                FurnBill.Piece(b, fix, fix.Way == FixWay.Root ? s.Roots : 1);
                        }
                        if (setting && (s.FallMm > 0 || s.ImpactMm > 0))
                        {
                            var h = br.Handle.ToString();
                            checks.Add(new CheckPiece { Handle = h, Domain = "furn", Shelf = "Play",
                                FallMm = s.FallMm, ImpactMm = s.ImpactMm,
                                Footprint = FurnPlazaAct.WorldOutline(s.Local, br) });
                            // The handle→job map sends each piece's impact share back to its own
                            // job, since shares are worked out across all jobs together.
                            demands[h] = kv.Key;
                        }
                    }
                    catch (Exception ex) { Core.Fault.Note("FurnBillRead — a piece was not billed", ex); }
            if (checks.Count > 0)
                foreach (var kv in Core.SiteUse.SiteUseChecks.ImpactShares(
                    Core.SiteUse.SiteUseChecks.ImpactGroups(checks, margin, mpu)))
                {
                    string job;
                    if (demands.TryGetValue(kv.Key, out job))
                    {
                        FurnBill.Bill b;
                        if (!bills.TryGetValue(job, out b)) bills[job] = b = new FurnBill.Bill();
                        // The area scales by the square: with jobPerUnit 0.001, a share of
                        // 2,000,000 becomes 2.
                        b.Impact += kv.Value * jobPerUnit * jobPerUnit;
                    }
                }
            foreach (var kv in bills)
            {
                var t = FurnBill.Text(kv.Value);
                // Jobs whose bill text is empty get no entry in the map.
                if (t.Length > 0) map[kv.Key] = t;
            }
            return map;
        }

        private static SizeBits BitsOf(Data.BlockSize z)
        {
            var x = new SizeBits();
            try
            {
                if (z == null || string.IsNullOrEmpty(z.Construction)) return x;
                x.Cons = Construction.Parse(z.Construction);
                // A construction that is empty or won't parse gives bits with no Fixing and no
                // play, so its pieces count nothing.
                if (x.Cons == null || x.Cons.IsEmpty) return x;
                var spec = FurnitureShapes.ReadSpec(z);
                x.Local = FurnPlazaAct.LocalOutline(spec);
                x.Fixing = Footings.FixSlotOf(x.Cons) != null;
                if (x.Fixing && spec != null)
                {
                    var layout = PartRoles.Layout(x.Cons, spec, FurnitureSizes.Mm(z.Thickness), FurnitureSizes.Mm(z.SeatHeight));
                    x.Roots = FurnBill.RootsOf(layout, x.Cons);
                }
                FurnBill.PlayOf(x.Cons, out x.FallMm, out x.ImpactMm);
            }
            catch (Exception ex) { Core.Fault.Note("FurnBillRead — a size's parts were not read for the bill", ex); }
            return x;
        }
    }
}
