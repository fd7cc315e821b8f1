using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The Assembler's rules on data alone: what a shelf's new piece starts from, a size's label and seat line,
    /// the variant count, finishes ticked and unticked, the sizes read from a piece's rows and written back,
    /// stepped runs of sizes, and the matching of a shape against pieces already in the library.
    /// </summary>
    public static class FurnitureAssembler
    {
        /// <summary>Counter behind the keys of the sizes made here, so no two sizes share a key.</summary>
        private static int _seq;

        /// <summary>What a new piece on this shelf starts from: its shape and numbers, its heights, its seat, and the one value of its own a shelf may carry (a bin's capacity, a rack's bikes).</summary>
        public static AsmShelfStart StartFor(string shelfName)
        {
            // A null shelf name is read as empty and so falls through to "other". Matching ignores
            // case and the first test that hits wins, so "picnic bench" is a table, because table
            // is tested before seat.
            string n = (shelfName ?? "").ToLowerInvariant();

            // The seat starts as the kind's own default, or "None" where the kind is unknown. Each
            // shelf branch below then overwrites it.
            AsmShelfStart At(string id, string kind, double h, double sh, double a, double b) => new AsmShelfStart
            {
                Id = id, Kind = kind, H = h, SH = sh,
                Seat = FurnitureShapes.Find(kind) is ShapeKind k ? k.Seat : "None"
            };

            AsmShelfStart s;
            if (n.Contains("table") || n.Contains("picnic"))
            { s = At("table", "rect", 750, 0, 0, 0); s.Vals["L"] = 2000; s.Vals["W"] = 1800; s.Seat = "Both Sides"; }
            else if (n.Contains("seat") || n.Contains("bench"))
            { s = At("seat", "rect", 780, 470, 0, 0); s.Vals["L"] = 1800; s.Vals["W"] = 600;  s.Seat = "Front"; }
            else if (n.Contains("planter"))
            { s = At("plant", "rect", 450, 0, 0, 0);  s.Vals["L"] = 2000; s.Vals["W"] = 500;  s.Seat = "None"; }
            else if (n.Contains("bin") || n.Contains("litter"))
            { s = At("bin", "circle", 900, 0, 0, 0);  s.Vals["D"] = 450;
              // Only bins and cycle racks set an own label. OwnCell and FromRows check its length
              // to decide whether the Capacity cell is used at all.
              s.Seat = "None"; s.OwnLabel = "Capacity"; s.OwnUnit = "l"; s.OwnDefault = 50; }
            else if (n.Contains("bollard"))
            { s = At("boll", "circle", 900, 0, 0, 0); s.Vals["D"] = 140; s.Seat = "None"; }
            else if (n.Contains("cycle") || n.Contains("bike"))
            { s = At("cyc", "rect", 800, 0, 0, 0);    s.Vals["L"] = 750; s.Vals["W"] = 80;  s.Seat = "None";
              s.OwnLabel = "Bikes"; s.OwnUnit = ""; s.OwnDefault = 2; }
            else if (n.Contains("grille") || n.Contains("grate"))
            { s = At("gril", "square", 30, 0, 0, 0);  s.Vals["A"] = 1200; s.Seat = "None"; }
            else if (n.Contains("shade") || n.Contains("shelter"))
            { s = At("shade", "rect", 2700, 0, 0, 0); s.Vals["L"] = 4000; s.Vals["W"] = 3000; s.Seat = "None"; }
            else if (n.Contains("sign"))
            { s = At("sign", "rect", 2200, 0, 0, 0);  s.Vals["L"] = 1200; s.Vals["W"] = 150; s.Seat = "None"; }
            else if (n.Contains("play"))
            { s = At("play", "irr", 1800, 0, 0, 0);   s.Seat = "None"; }
            else
            { s = At("other", "rect", 0, 0, 0, 0);    s.Seat = "None"; }
            return s;
        }

        /// <summary>A new size on whatever this shelf starts from. If the start's numbers would not validate, a fresh shape of the same kind is used instead.</summary>
        public static AsmSize NewSize(string shelfName)
        {
            AsmShelfStart s = StartFor(shelfName);
            ShapeSpec sp = FurnitureShapes.Fresh(s.Kind);
            foreach (var kv in s.Vals) sp.Vals[kv.Key] = kv.Value;
            sp.Seat = s.Seat;
            // The shelf's numbers are dropped as a whole, not field by field, so a failing start
            // gives the kind's fresh defaults.
            if (FurnitureShapes.Validate(sp).Length > 0) sp = FurnitureShapes.Fresh(s.Kind);

            var z = new AsmSize
            {
                Key = "z" + (++_seq).ToString(Inv),
                Spec = sp, HeightMm = s.H, SeatHeightMm = s.SH,
                Own = s.OwnLabel.Length > 0 ? s.OwnDefault.ToString("0.###", Inv) : ""
            };
            // Gives the size its bare cell. TickFinish moves that cell onto the first finish
            // added, and ToRows saves it where there are no finishes.
            z.Cell("");
            return z;
        }

        public static AsmSize CopyOf(AsmSize src, bool longer)
        {
            var z = new AsmSize
            {
                Key = "z" + (++_seq).ToString(Inv),
                Spec = src.Spec.Copy(),
                HeightMm = src.HeightMm, SeatHeightMm = src.SeatHeightMm,
                Own = src.Own, Weight = src.Weight, Fixing = src.Fixing, Cons = src.Cons ?? ""
            };
            foreach (var kv in src.Cells)
                z.Cells[kv.Key] = new AsmCell { On = kv.Value.On };
            // A copy always has at least its bare cell, even from a size with no cells.
            if (z.Cells.Count == 0) z.Cell("");

            if (longer)
            {
                var k = FurnitureShapes.Find(z.Spec.Kind);
                var f = k?.Fields.FirstOrDefault(x => x.IsLength);
                if (f != null)
                {
                    double was = z.Spec.V(f.Key);
                    // Adds 200 mm to the first length field, for example L 1800 → 2000. If that no
                    // longer validates, the old value is put back and the copy is returned
                    // unlengthened.
                    z.Spec.Vals[f.Key] = was + 200;
                    if (FurnitureShapes.Validate(z.Spec).Length > 0) z.Spec.Vals[f.Key] = was;
                }
            }
            return z;
        }

        public static AsmSize Scaled(AsmSize src, double ratio)
        {
            // `!(ratio > 0)` also rejects NaN, which `ratio <= 0` would let through.
            if (src == null || !(ratio > 0)) return null;
            var z = CopyOf(src, false);
            var k = FurnitureShapes.Find(z.Spec.Kind);

            foreach (string key in z.Spec.Vals.Keys.ToList())
            {
                var f = k?.Fields.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                // Fields the kind marks as not lengths (counts, angles) keep their value. Keys the
                // kind has no field for, or all keys where the kind is unknown, are scaled.
                if (f != null && !f.IsLength) continue;

                // Rounded to 0.1 mm. For example, at ratio 1.5, L 1800 becomes 2700, and 222.22 ×
                // 1.5 = 333.33 becomes 333.3.
                z.Spec.Vals[key] = Math.Round(z.Spec.Vals[key] * ratio * 10) / 10;
            }
            for (int i = 0; i < z.Spec.Points.Count; i++)
            {
                var p = z.Spec.Points[i];
                z.Spec.Points[i] = new ShapePt(Math.Round(p.X * ratio * 10) / 10,
                                               Math.Round(p.Y * ratio * 10) / 10, p.B);
            }
            z.Spec.BoxL = Math.Round(z.Spec.BoxL * ratio * 10) / 10;
            z.Spec.BoxW = Math.Round(z.Spec.BoxW * ratio * 10) / 10;
            z.Spec.BoxD = Math.Round(z.Spec.BoxD * ratio * 10) / 10;

            // A scaled size that no longer validates is returned as null, never half-scaled.
            return FurnitureShapes.Validate(z.Spec).Length > 0 ? null : z;
        }

        /// <summary>The same size on another shape. The old shape's length, width and diameter are carried across as its box; the seat is kept only where the new kind offers it and it still validates.</summary>
        public static ShapeSpec Switch(ShapeSpec from, string kindId)
        {
            ShapeSpec carry = null;
            if (from != null)
            {
                carry = from.Copy();
                var fk = FurnitureShapes.Find(from.Kind);
                if (fk != null)
                    foreach (var f in fk.Fields)
                    {
                        // Home maps each of the old kind's fields to a box side, so a rect's L and
                        // W or a circle's D reach the new kind through BoxL, BoxW and BoxD.
                        if (f.Home == "l")   carry.BoxL = from.V(f.Key);
                        else if (f.Home == "w")    carry.BoxW = from.V(f.Key);
                        else if (f.Home == "diameter") carry.BoxD = from.V(f.Key);
                    }
            }
            var switched = FurnitureShapes.Fresh(kindId, carry);
            // Where the new kind cannot be made, the old spec is returned unchanged, not null.
            if (switched == null) return from;

            var kind = FurnitureShapes.Find(kindId);
            if (from != null && kind != null && kind.Seats.Any(s => string.Equals(s, from.Seat, StringComparison.OrdinalIgnoreCase)))
            {
                string keep = switched.Seat;
                switched.Seat = kind.Seats.First(s => string.Equals(s, from.Seat, StringComparison.OrdinalIgnoreCase));
                // The carried seat is undone if the new shape rejects it, leaving the new kind's
                // default.
                if (FurnitureShapes.Validate(switched).Length > 0) switched.Seat = keep;
            }
            return switched;
        }

        /// <summary>A number as a label shows it: rounded to whole millimetres.</summary>
        private static string N(double v) => Math.Round(v).ToString("0", Inv);

        /// <summary>The shape's geometry key with the seat left out, so two sizes of the same geometry share it whatever their seat.</summary>
        public static string NumbersKey(ShapeSpec spec)
        {
            if (spec == null) return "";
            // Works on a copy, so the caller's seat and seat edges are untouched.
            var s = spec.Copy(); s.Seat = ""; s.SeatEdges = new List<int>();
            return FurnitureShapes.GeometryKey(s);
        }

        public static string Label(AsmSize z, string shelfName)
        {
            if (z == null || z.Spec == null) return "";
            var spec = z.Spec; string parts;
            switch (spec.Kind)
            {
                case "rect":   parts = N(spec.V("L")) + " × " + N(spec.V("W")); break;
                case "square": parts = N(spec.V("A")) + " × " + N(spec.V("A")); break;
                case "circle": parts = "Ø" + N(spec.V("D")); break;
                case "rrect":  parts = N(spec.V("L")) + " × " + N(spec.V("W")) + " r" + N(spec.V("R")); break;
                case "arc":    parts = "R" + N(spec.V("R")) + " · " + N(spec.V("G")) + "°"; break;
                case "irr":    parts = spec.Points.Count + " corners"; break;
                case "ellipse": parts = N(spec.V("A")) + " × " + N(spec.V("B")); break;
                case "ring":   parts = "Ø" + N(spec.V("I")) + " / Ø" + N(spec.V("O")) + " · " + N(spec.V("N")); break;
                case "poly":   parts = N(spec.V("N")) + " sides · " + N(spec.V("F")); break;
                case "l":      parts = "L " + N(spec.V("A")) + " / " + N(spec.V("B")); break;
                case "u":      parts = "U " + N(spec.V("A")) + " × " + N(spec.V("B")); break;
                default:       parts = FurnitureShapes.Words(spec); break;
            }
            // Only on a bin shelf: a capacity of 50 with a diameter of 450 reads "50 l · Ø450".
            if (StartFor(shelfName).Id == "bin" && !string.IsNullOrWhiteSpace(z.Own))
                parts = z.Own.Trim() + " l · " + parts;
            // The seat is not part of the label; SeatLine reports it.
            return parts;
        }

        /// <summary>How many people this shape seats and the length of its seat edge, or its footprint where it has no seat.</summary>
        public static string SeatLine(AsmSize z)
        {
            var g = FurnitureShapes.Geometry(z.Spec);
            if (g.Empty) return g.Note;
            if (g.Seats <= 0)
                return "no seat · footprint " + (g.AreaMm2 / 1e6).ToString("0.00", Inv) + " m²";
            return g.Seats + (g.Seats == 1 ? " seat" : " seats") + " · seat edge " + (g.SeatEdgeMm / 1000).ToString("0.00", Inv) + " m";
        }

        /// <summary>How many variants the sizes and finishes make: one per ticked cell, or one per size where there are no finishes.</summary>
        public static int Variants(IList<AsmSize> sizes, IList<string> finishes)
        {
            if (sizes == null) return 0;
            if (finishes == null || finishes.Count == 0) return sizes.Count;
            int n = 0; foreach (AsmSize z in sizes) foreach (string f in finishes) if (z.Cell(f).On) n++;
            return n;
        }

        /// <summary>Adding a finish ticks it on every size. Where there were no finishes yet, each size's bare cell moves to the new finish.</summary>
        public static void TickFinish(IList<AsmSize> sizes, List<string> finishes, string finish)
        {
            // Names are compared ignoring case, so "Oak" is not added beside "oak", and a blank
            // name is ignored.
            if (string.IsNullOrWhiteSpace(finish) || finishes.Any(f => string.Equals(f, finish, StringComparison.OrdinalIgnoreCase))) return;
            bool moveBare = finishes.Count == 0;
            finishes.Add(finish);
            foreach (AsmSize z in sizes)
            {
                AsmCell bare;
                // The moved cell keeps its Source and Code, so a size read from rows still writes
                // over its own row under the new finish.
                if (moveBare && z.Cells.TryGetValue("", out bare)) { z.Cells.Remove(""); bare.On = true; z.Cells[finish] = bare; }
                else z.Cell(finish).On = true;
            }
        }
        /// <summary>Removes a finish by the same comparison TickFinish adds it under.</summary>
        public static void UntickFinish(List<string> finishes, string finish) =>
            finishes.RemoveAll(f => string.Equals(f, finish, StringComparison.OrdinalIgnoreCase));

        /// <summary>A millimetre value for a row cell, to one decimal; empty where it is not positive.</summary>
        private static string Mm(double mm) => mm > 0 ? Math.Round(mm, 1).ToString("0.#", Inv) : "";

        /// <summary>The sizes a piece already has, read from its rows: one size per distinct geometry and heights, one cell per finish under it. A row with no readable shape gets a stand-in shape and is marked a placeholder. Where there are finishes, a bare row adds the bare finish as the last column, and every size gets a cell, off, for each finish it has no row on.</summary>
        public static List<AsmSize> FromRows(IEnumerable<BlockSize> rows, string shelfName, out List<string> finishes)
        {
            finishes = new List<string>();
            var sizes = new List<AsmSize>();
            var std = StartFor(shelfName);

            foreach (BlockSize b in rows ?? Enumerable.Empty<BlockSize>())
            {
                if (b == null) continue;
                ShapeSpec spec = FurnitureShapes.ReadSpec(b);
                bool placeholder = spec == null;
                if (placeholder) spec = AssemblerLaw.StandIn(b, shelfName);

                // Unreadable rows are grouped by label and dimensions instead of by geometry, so
                // two different unreadable rows never merge into one size.
                string geom = placeholder ? "none|" + b.Label + "|" + FurnitureSizes.Dims(b)
                                          : FurnitureShapes.GeometryKey(spec);
                double h  = FurnitureSizes.Mm(b.Thickness);
                double sh = FurnitureSizes.Mm(b.SeatHeight);
                string own = std.OwnLabel.Length > 0 ? OwnNumber(b.Capacity) : "";

                string fin = (b.Finish ?? "").Trim();
                if (fin.Length > 0 && !finishes.Any(f => string.Equals(f, fin, StringComparison.OrdinalIgnoreCase)))
                    finishes.Add(fin);

                // A size already holding a cell for this finish is passed over. A second row with
                // the same geometry, heights and finish therefore starts its own size, and neither
                // row is lost.
                var z = sizes.FirstOrDefault(x =>
                    x.GroupKey == geom &&
                    Math.Abs(x.HeightMm - h) < 0.01 && Math.Abs(x.SeatHeightMm - sh) < 0.01 &&
                    !x.Cells.ContainsKey(fin));

                if (z == null)
                {
                    z = new AsmSize
                    {
                        Key = "z" + (++_seq).ToString(Inv),
                        Spec = spec ?? ShelfStandIn(shelfName), // always a shape
                        HeightMm = h, SeatHeightMm = sh, Own = own,
                        Weight = b.Weight ?? "", Fixing = b.Fixing ?? "",
                        GroupKey = geom, Placeholder = placeholder,
                        Cons = b.Construction ?? ""
                    };
                    z.MarkLoaded();
                    sizes.Add(z);
                }
                // A row with a blank finish fills the bare cell, keyed "".
                z.Cells[fin] = new AsmCell { Source = b, On = true, Code = b.Code ?? "" };
            }

            // The bare finish goes last, once every row has been read.
            if (finishes.Count > 0 && sizes.Any(z => z.Cells.ContainsKey("")))
                finishes.Add("");
            // Every size gets a cell for every finish; those it had no row on start off.
            if (finishes.Count > 0)
                foreach (AsmSize z in sizes)
                    foreach (string f in finishes)
                        if (!z.Cells.ContainsKey(f))
                            z.Cells[f] = new AsmCell { On = false };
            return sizes;
        }

        /// <summary>The shape this shelf starts from (a rectangle where that kind is unknown), with the shelf's starting numbers and seat.</summary>
        public static ShapeSpec ShelfStandIn(string shelfName)
        {
            var s = StartFor(shelfName);
            var sp = FurnitureShapes.Fresh(s.Kind) ?? FurnitureShapes.Fresh("rect");
            foreach (var kv in s.Vals) sp.Vals[kv.Key] = kv.Value;
            sp.Seat = s.Seat ?? "None";
            return sp;
        }

        /// <summary>The number in a Capacity cell, as digits only.</summary>
        public static string OwnNumber(string cell)
        {
            double n = FurnitureSizes.Mm(cell);
            return n > 0 ? n.ToString("0.###", Inv) : "";
        }

        public static string OwnCell(string own, string shelfName)
        {
            var s = StartFor(shelfName);
            string o = (own ?? "").Trim();
            if (o.Length == 0 || s.OwnLabel.Length == 0) return null;
            return s.Id == "bin" ? o + " l" : s.Id == "cyc" ? o + (o == "1" ? " bike" : " bikes") : o;
        }

        public static BlockSize CopyRow(BlockSize s)
        {
            return new BlockSize
            {
                Id = s.Id, Label = s.Label, L = s.L, W = s.W, Thickness = s.Thickness,
                Unit = s.Unit, Sort = s.Sort, Code = s.Code, SeatHeight = s.SeatHeight,
                Weight = s.Weight, CadUrl = s.CadUrl, DatasheetUrl = s.DatasheetUrl, Materials = s.Materials,
                Finish = s.Finish, Fixing = s.Fixing, Capacity = s.Capacity, Diameter = s.Diameter,
                Shape = s.Shape, ShapeVals = s.ShapeVals, SeatSide = s.SeatSide, Construction = s.Construction
            };
        }

        /// <summary>The rows a piece is saved with: one per size and ticked finish (or one per size where there are no finishes), each built onto a copy of the row it was read from, with only the values that were changed written over it. A size made here starts from a new row.</summary>
        public static List<BlockSize> ToRows(IList<AsmSize> sizes, IList<string> finishes, string shelfName)
        {
            var rows = new List<BlockSize>();
            int sort = 0;
            foreach (AsmSize z in sizes ?? new List<AsmSize>())
            {
                // The columns this size is saved under.
                var cols = new List<KeyValuePair<string, AsmCell>>(); // Finish ("" = bare), cell
                if (finishes == null || finishes.Count == 0)
                {
                    // No finishes: the bare cell, else the first cell read from a row, else a new bare cell.
                    AsmCell bare;
                    if (!z.Cells.TryGetValue("", out bare))
                        bare = z.Cells.Values.FirstOrDefault(x => x.Source != null) ?? z.Cell("");
                    cols.Add(new KeyValuePair<string, AsmCell>("", bare));
                }
                else
                {
                    foreach (string f in finishes)
                    {
                        AsmCell cell = z.Cell(f);
                        // Unticked finishes write no row, which is how a variant is removed on
                        // save.
                        if (cell.On) cols.Add(new KeyValuePair<string, AsmCell>(f, cell));
                    }
                }

                foreach (KeyValuePair<string, AsmCell> kv in cols)
                {
                    AsmCell cell = kv.Value;
                    bool fresh = cell.Source == null; // a size made here, with no row behind it
                    // A copy of the source row, so every column not set below keeps its stored
                    // value. A new row starts with unit "no.".
                    var b = fresh ? new BlockSize { Unit = "no." } : CopyRow(cell.Source);

                    // The shape is written only for a new size or one whose shape was changed.
                    if (fresh || z.ShapeChanged)
                    {
                        ShapeKind k = FurnitureShapes.Find(z.Spec.Kind);
                        // Where the numbers changed, dimensions the shape has no field for are cleared.
                        if (k != null && (fresh || z.NumbersChanged))
                        {
                            if (!k.Fields.Any(f => f.Home == "l")) b.L        = "";
                            if (!k.Fields.Any(f => f.Home == "w"))  b.W        = "";
                            if (!k.Fields.Any(f => f.Home == "diameter")) b.Diameter = "";
                        }
                        FurnitureShapes.WriteSpec(b, z.Spec);
                    }
                    bool shaped = fresh || z.NumbersChanged;

                    if (fresh || Math.Abs(z.HeightMm - z.LoadH) > 0.01)
                        b.Thickness = Mm(z.HeightMm);
                    if (fresh || Math.Abs(z.SeatHeightMm - z.LoadSH) > 0.01)
                        b.SeatHeight = Mm(z.SeatHeightMm);
                    if (fresh || (z.Own ?? "") != (z.LoadOwn ?? ""))
                        // A new row on a shelf with no value of its own leaves the capacity alone.
                        { string own = OwnCell(z.Own, shelfName); if (own != null || !fresh) b.Capacity = own ?? ""; }
                    if (fresh || (z.Weight ?? "") != (z.LoadWeight ?? ""))
                        b.Weight = z.Weight ?? "";
                    if (fresh || (z.Fixing ?? "") != (z.LoadFixing ?? ""))
                        b.Fixing = z.Fixing ?? "";
                    if (fresh || (z.Cons ?? "") != (z.LoadCons ?? ""))
                        b.Construction = z.Cons ?? "";

                    b.Finish = kv.Key.Trim();
                    b.Code = cell.Code ?? "";
                    // The label is rewritten for a new or renumbered size, and filled in where a shaped row has none.
                    if (fresh || shaped || (string.IsNullOrWhiteSpace(b.Label) && !z.Placeholder)) b.Label = Label(z, shelfName);
                    if (string.IsNullOrWhiteSpace(b.Unit)) b.Unit = "no.";
                    // Sort runs across all sizes and finishes together, giving every saved row a
                    // distinct place in order.
                    b.Sort = sort++;
                    rows.Add(b);
                }
            }
            return rows;
        }

        /// <summary>A run of sizes stepped from <paramref name="fromMm"/> to <paramref name="toMm"/> every <paramref name="stepMm"/>: each a copy of <paramref name="basis"/> with that number in <paramref name="key"/> and its codes cleared. A value that matches one of <paramref name="existing"/> or one already made in this run is skipped, and so is one that does not validate. Twelve sizes at most; beyond that it says why and makes none.</summary>
        public static List<AsmSize> Run(AsmSize basis, string key, double fromMm, double toMm, double stepMm,
                                        IList<AsmSize> existing, out string why)
        {
            why = null;
            if (basis == null || basis.Spec == null || string.IsNullOrEmpty(key))
            { why = "Pick a size to step from."; return null; }
            if (!(stepMm > 0))
            { why = "The step must be more than 0."; return null; }
            if (toMm < fromMm)
            { why = "From must not be past To."; return null; }

            const int cap = 12;
            // Amounts rounded to one decimal.
            var amounts = new List<double>();
            // The 0.001 mm slack keeps the To value when repeated additions drift just past it.
            // The loop stops at thirteen amounts so a huge range is never listed out. For example,
            // 1200 to 2400 in steps of 100 is thirteen amounts and is refused.
            for (double a = fromMm; a <= toMm + 0.001; a += stepMm)
            { amounts.Add(Math.Round(a * 10) / 10); if (amounts.Count > cap) break; }
            if (amounts.Count > cap)
            {
                // The 1e-9 keeps an exact division from flooring one short. For example, (2400 −
                // 1200) / 100 + 1 = 13.
                int wouldMake = (int)Math.Floor((toMm - fromMm) / stepMm + 1e-9) + 1;
                why = "Twelve sizes at most in one run: " + wouldMake + " would be made. Use a bigger step.";
                return null;
            }

            var result = new List<AsmSize>();
            foreach (double wanted in amounts)
            {
                // A value is skipped if an existing size, or one already made in this run, has the
                // same kind, the stepped value within 0.5 mm, and every other number of the basis
                // within 0.5 mm.
                if ((existing ?? new List<AsmSize>()).Concat(result).Any(s => s.Spec != null && s.Spec.Kind == basis.Spec.Kind
                    && Math.Abs(s.Spec.V(key) - wanted) < 0.5 && basis.Spec.Vals.Keys.All(
                           k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)
                             || Math.Abs(s.Spec.V(k) - basis.Spec.V(k)) < 0.5)))
                    continue; // same kind, same stepped value and every other number within 0.5 mm

                var z = CopyOf(basis, false);
                z.Spec.Vals[key] = wanted;
                // Cleared codes keep the new sizes from repeating the basis's article codes.
                foreach (AsmCell c in z.Cells.Values) c.Code = "";
                // A stepped value that fails validation is skipped quietly, so the run can come
                // back shorter than the amounts, or empty.
                if (FurnitureShapes.Validate(z.Spec).Length > 0) continue;

                result.Add(z);
            }
            return result;
        }

        /// <summary>The first piece in <paramref name="library"/> whose shape is the same kind with the same numbers (and, for an irregular shape, the same corners). <paramref name="ownPieceId"/> is the piece being matched and is never returned.</summary>
        public static AsmTwin TwinOf(ShapeSpec spec, IEnumerable<AsmTwin> library, string ownPieceId)
        {
            if (spec == null || FurnitureShapes.Find(spec.Kind) == null || library == null) return null;

            foreach (var t in library)
            {
                if (t == null || t.Spec == null || t.Spec.Kind != spec.Kind) continue;
                // Skips the piece's own rows, so a piece is never its own twin.
                if (!string.IsNullOrEmpty(ownPieceId) && t.PieceId == ownPieceId) continue;

                bool same = FurnitureShapes.Find(spec.Kind).Fields
                    .All(f => Math.Abs(t.Spec.V(f.Key) - spec.V(f.Key)) < (f.Count ? 1e-9 : 1));
                if (same && spec.Kind == "irr")
                    same = t.Spec.Points.Count == spec.Points.Count &&
                           t.Spec.Points.Zip(spec.Points, (a, b) => new { A = a, B = b })
                               .All(z => Math.Abs(z.A.X - z.B.X) < 1 && Math.Abs(z.A.Y - z.B.Y) < 1);
                if (same) return t;
            }
            return null;
        }

        /// <summary>The library TwinOf matches against, built from every piece's rows: one entry per row with a readable shape, for each piece that has a name.</summary>
        public static List<AsmTwin> TwinsFrom(IDictionary<string, List<BlockSize>> rowsByPiece,
                                              IDictionary<string, string> names,
                                              IDictionary<string, string> makers)
        {
            var lib = new List<AsmTwin>();
            if (rowsByPiece == null) return lib;
            foreach (var kv in rowsByPiece)
            {
                string name;
                // Pieces with no name in names are left out of the library entirely.
                if (names == null || !names.TryGetValue(kv.Key, out name)) continue;
                string maker = null;
                if (makers != null) makers.TryGetValue(kv.Key, out maker);

                // One entry per row, each labelled with its size and finish.
                foreach (BlockSize src in kv.Value)
                {
                    ShapeSpec spec = FurnitureShapes.ReadSpec(src);
                    // Rows with no readable shape cannot be matched and add no entry.
                    if (spec == null) continue;
                    lib.Add(new AsmTwin
                    {
                        PieceId = kv.Key, PieceName = name,
                        Maker   = maker ?? "",
                        Spec    = spec,
                        Label   = FurnitureSizes.Title(src)
                                  + ((src.Finish ?? "").Trim().Length > 0 ? " · " + src.Finish.Trim() : "")
                    });
                }
            }
            return lib;
        }

        /// <summary>
        /// Whether a piece's name may be used: it must not be empty, and a new piece may not take a name already on the shelf.
        /// </summary>
        public static bool NameOk(string name, string shelfName, IEnumerable<string> namesOnShelf, bool isNew, out string line)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) { line = "A piece needs a name."; return false; }
            // Only a new piece is checked against the shelf's names, trimmed and ignoring case. An
            // existing piece may keep its name.
            if (isNew && namesOnShelf != null &&
                namesOnShelf.Any(x => string.Equals((x ?? "").Trim(), n, StringComparison.OrdinalIgnoreCase)))
            {
                line = "✕ There is already a " + n + " on the " + shelfName + " shelf.";
                return false;
            }
            line = "✓ " + n + " · no piece of that name on the " + shelfName + " shelf yet.";
            return true;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
