using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Core.Xl;
using LandscapeSuite.Data;
using static LandscapeSuite.Data.Db;
using ClosedXML.Excel;

namespace LandscapeSuite.Core.CarParks
{
    public static class CarParkTakeoff
    {
        public const string Title = "Car Park Schedule";
        // bays and wheel stops are counted in numbers
        public const string CountUnit = "no.";
        // the sections of the schedule
        public const string SecCrossings = "Crossings and Kerb Cuts";
        public const string NoItemStop   = "Wheel Stop With No Item";
        public const string StopUnit     = "no.";
        public const string NoItemWhat   = "Pick its item: the bay type's Edit Type " +
                                              "\u25B8 Wheel Stop";
        public const string SecBays      = "Bays";
        public const string SecMarkings  = "Markings";
        public const string SecStops     = "Wheel Stops";

        // the stop row that carries the amber tint: the one with NO item picked
        public const string AmberKey = "__amber";
        // the name a wheel stop is known by, set by the caller; null until set
        public static Func<string, string> StopNameOf;

        /// <summary>
        /// The bay kind of a tagged entity: by its type id first, then by its role.
        /// Null when neither names a bay kind.
        /// </summary>
        public static string KindOf(string role, string typeId)
        {
            // The type id is checked before the role, so a specific type id wins over a generic
            // role. A null id or role is treated as empty and falls through.
            switch (typeId ?? "")
            {
                case "cpt-bay-standard":   return "Standard";
                case "cpt-bay-accessible": return "Accessible";
                case "cpt-bay-ev":         return "EV";
                case "cpt-bay-family":     return "Family";
                case "cpt-bay-parallel":   return "Parallel";
            }
            switch (role ?? "")
            {
                case "bay": return "Standard";
                case "acc": return "Accessible";
                case "ev":  return "EV";
                case "fam": return "Family";
                case "par": return "Parallel";
                default: return null;
            }
        }

        /// <summary>
        /// Add one bay to its car park's tally: its kind is counted, and its first and
        /// last segments of `v` (in mm) are added to the line length. `seen` holds the
        /// segments already measured, so a segment shared between two bays is not
        /// measured twice.
        /// </summary>
        public static void AddBay(CarParkTally t, string kind, IList<LayPt> v, HashSet<string> seen)
        {
            if (t == null || kind == null) return;
            switch (kind)
            {
                case "Standard": t.Std++; break;
                case "Accessible": t.Acc++; break;
                case "EV": t.Ev++; break;
                case "Family": t.Fam++; break;
                case "Parallel": t.Par++; break;
                default: return;
            }
            // A bay with fewer than two points still adds to its kind's count but adds nothing to
            // LineMm.
            if (v == null || v.Count < 2) return;      // counted, but no line to weigh
            Seg(t, v[0], v[1], seen);
            // Only the first and last segments are measured, never the middle ones. A four-corner
            // bay [A,B,C,D] adds |AB| and |CD|.
            if (v.Count > 2) Seg(t, v[v.Count - 2], v[v.Count - 1], seen);
        }
        static void Seg(CarParkTally t, LayPt a, LayPt b, HashSet<string> seen)
        {
            string ka = K(a), kb = K(b);
            // The two corner keys are joined in ordinal order, so A→B and B→A make the same key.
            // That is what lets a segment shared between neighbouring bays be caught by the seen
            // set.
            string key = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
            // With a null set every segment is measured, so shared lines are counted twice.
            if (seen == null || seen.Add(key)) t.LineMm += CarParkGeom.Dist(a, b);
        }
        // a corner to the millimetre: two bays that SHARE a segment end at the same
        // two corners, so rounding here makes that segment collide in the set above
        static string K(LayPt p)
        {
            // Rounding to the nearest mm means corners that differ by less than half a millimetre
            // share a key, while corners on opposite sides of a .5 boundary do not. Invariant
            // culture keeps the key the same whatever the machine's locale.
            return Math.Round(p.X).ToString(Inv) + "," + Math.Round(p.Y).ToString(Inv);
        }

        /// <summary>
        /// One tally per CAR PARK, read off the open drawing: a bay's tag names its
        /// park; a wheel stop recorded in a bay's block is counted under that bay's park.
        /// </summary>
        public static List<CarParkTally> Read(Database db, Transaction tr, double mmPerU)
        {
            var byPark = new Dictionary<string, CarParkTally>(StringComparer.Ordinal);
            // There is one seen-segment set per park, so a segment shared by bays of two different
            // parks is measured once in each park.
            var segs = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // the car parks' NAMES out of their records; an unnamed park keeps its id
            Dictionary<string, string> parkNames = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                foreach (CarParkRecord rec in CarParkRecord.ReadAll(db, tr))
                    parkNames[rec.Id] = rec.Name;
            }
            catch (System.Exception ex) { Fault.Note("CarParkTakeoff.Read — the car parks' records", ex); }
            SymbolTable table = (SymbolTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in table)
            {
                BlockTableRecord space = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (space == null || !space.IsLayout) continue;
                foreach (ObjectId eid in space)
                {
                    string dxf = eid.ObjectClass.DxfName;
                    // Only lightweight polylines and block inserts can be bays, and the class name
                    // check avoids opening any other entity.
                    if (dxf != "LWPOLYLINE" && dxf != "INSERT") continue;
                    Entity e = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    CarParkIdentity.Tag tag = CarParkIdentity.Read(e);
                    if (tag == null || !CarParkTypes.IsBay(tag.Role)) continue;
                    // a tag that names no bay kind is left out of the schedule
                    string kind = KindOf(tag.Role, tag.TypeId);
                    if (kind == null) continue;
                    CarParkTally tally;
                    // A park's tally and its segment set are created together. Line 168 depends on
                    // segs having an entry for every park in byPark.
                    if (!byPark.TryGetValue(tag.CarParkId, out tally))
                    {
                        // A park with no record, or whose records failed to read, is named by its
                        // id.
                        tally = new CarParkTally { Id = tag.CarParkId, Name = parkNames.TryGetValue(tag.CarParkId, out var nm) ? nm : tag.CarParkId };
                        byPark[tag.CarParkId] = tally;
                        segs[tag.CarParkId] = new HashSet<string>();
                    }
                    BlockReference br = e as BlockReference;
                    List<LayPt> v;
                    if (br != null)
                    {
                        // a bay placed as a block is measured along its block's sides
                        v = CarParkBayBlock.SidesOf(tr, br, mmPerU);
                        // a bay's WHEEL STOP is recorded in the bay block's comments,
                        // so it counts with the bay, under its item
                        try
                        {
                            BlockTableRecord rec = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            // A stop with no item picked is still added, under its item id, so it
                            // reaches the no-item line rather than being dropped.
                            if (rec != null && CarParkBayBlock.StopOf(rec.Comments, out string itemId))
                                tally.AddStop(itemId, 1);
                        }
                        catch (System.Exception ex) { Fault.Note("CarParkTakeoff.Read — a bay's wheel stop", ex); }
                    }
                    else
                    {
                        Polyline p = e as Polyline;
                        v = new List<LayPt>();
                        if (p != null)
                            for (int i = 0; i < p.NumberOfVertices; i++)
                            {
                                Point2d w = p.GetPoint2dAt(i);
                                // Vertices are scaled from drawing units to mm, so LineMm is
                                // always in millimetres whatever the drawing's units.
                                v.Add(new LayPt(w.X * mmPerU, w.Y * mmPerU));
                            }
                    }
                    AddBay(tally, kind, v, segs[tag.CarParkId]);
                }
            }
            var list = new List<CarParkTally>(byPark.Values);
            // Parks are sorted by name ignoring case, so the order does not depend on dictionary
            // order.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// The schedule's two columns: the item and its quantity.
        /// </summary>
        public static List<ScheduleBuilder.Column> Columns()
        {
            return new List<ScheduleBuilder.Column>
            {
                new ScheduleBuilder.Column { Key = "name", Header = "Item", Kind = ScheduleBuilder.CellKind.Text, Width = 28 },
                new ScheduleBuilder.Column { Key = "qty", Header = "Qty", Kind = ScheduleBuilder.CellKind.Text, Width = 12 },
            };
        }

        /// <summary>
        /// This drawing plus the rest of the job: the whole job is the default, read
        /// from the other sheets' mirrored records; this sheet's own mirror rows are
        /// never counted twice. `thisSheetOnly` gives the one-sheet figure.
        /// </summary>
        public static ScheduleBuilder.Schedule BuildSchedule(ScheduleBuilder.Schedule s, bool thisSheetOnly = false)
        {
            List<CarParkTally> parks = new List<CarParkTally>();
            double mmPerU = 1.0;
            string unit = "m", frontPath = "";
            // the kerb cuts' kerb length and area on this drawing
            double noItemMm = 0, noItemArea = 0;
            // the crossings on this drawing
            List<CrossingResult> crossings = null;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    Database db = doc.Database;
                    mmPerU = ThumbnailService.MmPerUnitOf(db);
                    // This guard also catches NaN, because !(NaN > 0) is true. A zero, negative or
                    // NaN scale falls back to 1.
                    if (!(mmPerU > 0.0)) mmPerU = 1.0;
                    // the unit the line paint is measured in, read off the drawing
                    unit = ThumbnailService.UnitShortOf(db) ?? "m";
                    frontPath = DrawingOf.Path(db);
                    // All the drawing reads share one read lock and one transaction. Each sub-read
                    // has its own catch, so one failure does not lose the others.
                    using (UndoGroup.ReadLock(doc))
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        parks = Read(db, tr, mmPerU);
                        try { LandscapeSuite.Drawing.Access.KerbCutPlacer.NoItemKerbs(db, tr, mmPerU, out noItemMm, out noItemArea); }
                        catch (System.Exception ex) { Fault.Note("CarParkTakeoff.BuildSchedule - the kerb cuts' kerbs", ex); }
                        try
                        {
                            crossings = new List<CrossingResult>(
                                LandscapeSuite.Drawing.Access.CrossingPlacer.Results(db, tr).Select(x => x.Value));
                        }
                        catch (System.Exception ex) { Fault.Note("CarParkTakeoff.BuildSchedule - the crossings", ex); }
                        // Commit only ends the transaction cleanly. Nothing is opened for write.
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex) { Fault.Note("CarParkTakeoff.BuildSchedule - the drawing was not read", ex); }
            // the job's mirror: a failed read keeps the drawing's own figures
            List<CarParkMirrorRow> mirrorRows = null;
            // With thisSheetOnly the mirror rows stay null, and Whole adds nothing to the live
            // figures.
            if (!thisSheetOnly)
            {
                try { mirrorRows = CarParkMirrors(); }
                catch (Exception ex) { Fault.Note("CarParkTakeoff.BuildSchedule - the project's mirror was not read", ex); }
            }
            // Every park is merged into one tally before the lines are built, so the schedule
            // shows job totals, not lines per park.
            List<CarParkTakeoffLine> lines = Lines(Whole(parks, frontPath, mirrorRows, NormPath),
                                                    mmPerU, unit);
            lines.AddRange(KerbCutTakeoff.Lines(noItemMm, noItemArea, mmPerU, unit));
            lines.AddRange(CrossingTakeoff.Lines(crossings, mmPerU, unit));
            return Fill(s, lines);
        }

        static string NormPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Upper-casing is the fallback when Normalize returns null or throws, so comparisons
            // ignore case either way.
            try { return DrawingPath.Normalize(path) ?? path.ToUpperInvariant(); }
            catch { return path.ToUpperInvariant(); }
        }

        /// <summary>
        /// The whole picture — the live figures plus the mirror rows of the OTHER
        /// sheets: a mirror row of a live park, or of the open drawing, is left out,
        /// so nothing is counted twice.
        /// </summary>
        public static CarParkTally Whole(IEnumerable<CarParkTally> live, string frontPath,
            IEnumerable<CarParkMirrorRow> mirrors, Func<string, string> norm)
        {
            // Without a normaliser, paths are compared upper-cased, and a null path becomes empty.
            Func<string, string> N = norm ?? (p => (p ?? "").ToUpperInvariant());
            CarParkTally whole = Sum(live);
            var liveIds = new HashSet<string>(StringComparer.Ordinal);
            if (live != null)
                foreach (CarParkTally t in live)
                    if (t != null && !string.IsNullOrEmpty(t.Id)) liveIds.Add(t.Id);
            // With no front path, the path test is skipped and only the live-id test excludes
            // mirror rows.
            string front = string.IsNullOrEmpty(frontPath) ? "" : N(frontPath);
            if (mirrors != null)
                whole.Add(FromMirrors(mirrors.Where(m => m != null
                    && !liveIds.Contains(m.Id)                       // the LIVE figure wins
                    && (front.Length == 0 || N(m.DrawingPath) != front))));   // never double a park
            return whole;
        }

        public static CarParkTally Sum(IEnumerable<CarParkTally> ts)
        {
            CarParkTally whole = new CarParkTally { Name = "All" };
            if (ts != null) foreach (CarParkTally t in ts) whole.Add(t);
            return whole;
        }

        /// <summary>
        /// The job's tally out of the mirrored rows: bay counts and line length are
        /// summed, and wheel stops count by their item.
        /// </summary>
        public static CarParkTally FromMirrors(IEnumerable<CarParkMirrorRow> rows)
        {
            CarParkTally whole = new CarParkTally { Name = "All" };
            if (rows == null) return whole;
            foreach (CarParkMirrorRow r in rows)
            {
                if (r == null) continue;
                // A mirror's Bays field holds the Standard bay count.
                whole.Std += r.Bays; whole.Acc += r.Acc; whole.Ev += r.Ev;
                whole.Fam += r.Fam; whole.Par += r.Par;
                whole.LineMm += r.LineMm;
                if (r.Stops == null) continue;
                foreach (CarParkStopRow st in r.Stops)
                {
                    // Zero or negative stop counts in a mirror row are ignored.
                    if (st == null || st.N <= 0) continue;
                    whole.AddStop(st.Item, st.N);
                    // the mirrored item NAME keeps the schedule worded the same off the
                    // job's records as off the drawing that wrote them
                    if (!string.IsNullOrEmpty(st.Item) && !string.IsNullOrEmpty(st.Name)
                        && !whole.StopNames.ContainsKey(st.Item))
                        whole.StopNames[st.Item] = st.Name;
                }
            }
            return whole;
        }

        /// <summary>The stop counts as mirrorable rows, sorted by item key.</summary>
        public static List<CarParkStopRow> StopRows(CarParkTally t)
        {
            List<CarParkStopRow> rows = new List<CarParkStopRow>();
            if (t == null) return rows;
            // Stops are sorted by key with ordinal order, so the mirror rows come out the same
            // each time. The empty key, meaning no item, becomes the NoItemStop row.
            foreach (var kv in t.Stops.Where(x => x.Value > 0).OrderBy(x => x.Key, StringComparer.Ordinal))
                rows.Add(new CarParkStopRow
                {
                    Item = kv.Key,
                    Name = kv.Key.Length == 0 ? NoItemStop : StopName(kv.Key, t),
                    N = kv.Value,
                });
            return rows;
        }

        /// <summary>
        /// A tally's lines: the bays, then the line paint, then the wheel stops, each
        /// carrying its quantity, unit and section.
        /// </summary>
        public static List<CarParkTakeoffLine> Lines(CarParkTally t, double mmPerU, string unit)
        {
            var lines = new List<CarParkTakeoffLine>();
            if (t == null) return lines;
            // counted in numbers; a kind with none is omitted
            foreach (string kind in Kinds)
            {
                int n = t.Of(kind);
                if (n > 0) lines.Add(new CarParkTakeoffLine { Name = kind + " Bays", Qty = n, Unit = CountUnit,
                    Count = true, Section = SecBays });
            }
            if (t.LineMm > 0)
                lines.Add(new CarParkTakeoffLine
                {
                    Name = "Line Paint",
                                        Qty = Math.Round(t.LineMm / (mmPerU <= 0 ? 1.0 : mmPerU), unit == "mm" ? 0 : 2),
                    Unit = string.IsNullOrEmpty(unit) ? "m" : unit,
                    Section = SecMarkings,
                });
            // WHEEL STOPS — counted under each stop item, one line apiece
            foreach (var kv in t.Stops.Where(x => x.Key != "" && x.Value > 0).OrderBy(x => StopName(x.Key, t), StringComparer.OrdinalIgnoreCase))
                lines.Add(new CarParkTakeoffLine { Name = StopName(kv.Key, t), Qty = kv.Value, Unit = "no.", Count = true,
                    Section = SecStops });
            // the stops with no item picked, as their own line
            if (t.StopsWithoutItem > 0)
                lines.Add(new CarParkTakeoffLine { Name = NoItemStop,
                    Qty = t.StopsWithoutItem, Unit = "no.", Count = true, Section = SecStops });
            return lines;
        }

        // the section a line is grouped under: its own, else markings for paint,
        // else crossings
        public static string SectionOf(CarParkTakeoffLine l)
        {
            // A null line or a line with no section falls to Crossings, unless its name mentions
            // Paint.
            if (l == null) return SecCrossings;
            if (!string.IsNullOrEmpty(l.Section)) return l.Section;
            if ((l.Name ?? "").IndexOf("Paint", StringComparison.OrdinalIgnoreCase) >= 0)
                return SecMarkings;
            return SecCrossings;                       // an unsectioned count line
        }
        // the lines grouped by section, in a fixed section order; empty sections
        // are omitted
        public static List<KeyValuePair<string, List<CarParkTakeoffLine>>> Sections(
            IEnumerable<CarParkTakeoffLine> lines)
        {
            // This fixed order decides the section order in Fill, WriteSheet and so on. A section
            // name not in this list is dropped from the output.
            string[] order = { SecBays, SecMarkings, SecStops, SecCrossings };
            var result = new List<KeyValuePair<string, List<CarParkTakeoffLine>>>();
            var ls = (lines ?? new List<CarParkTakeoffLine>()).Where(x => x != null).ToList();
            foreach (string sec in order)
            {
                List<CarParkTakeoffLine> bucket = ls.Where(x => SectionOf(x) == sec).ToList();
                if (bucket.Count > 0) result.Add(new KeyValuePair<string, List<CarParkTakeoffLine>>(sec, bucket));
            }
            return result;
        }

        // the stop cell's words for a stop with no item
        public static string NoItemCell { get { return NoItemStop + "\n" + NoItemWhat; } }

        // the name a row is worded with
        static string NameCell(CarParkTakeoffLine l)
        {
            if (l != null && l.Name == NoItemStop) return NoItemCell;
            return l == null ? "" : l.Name;
        }

        // the wheel stop's name by its key (block|variant): "Wheel Stop · <block name>"
        // plus the variant's label when there is one. A key that names no block
        // falls back to the mirrored name, then to "Wheel Stop · <key>" — never a
        // blank row.
        static string StopName(string key, CarParkTally t = null)
        {
            try
            {
                // When a caller has set StopNameOf, it replaces every other lookup, including the
                // mirrored name.
                if (StopNameOf != null) return StopNameOf(key);   // set by the caller
                int sep = key.IndexOf('|');
                // The part before the first '|' is the block, and the rest is the variant passed
                // to VariantLabel.
                BlockDef stop = Db.BlockJobFirst(sep < 0 ? key : key.Substring(0, sep));
                if (stop != null)
                {
                    string variant = sep < 0 ? "" : LandscapeSuite.Drawing.HatchReplacer.VariantLabel(key.Substring(sep + 1));
                    return "Wheel Stop · " + stop.Name
                        + (string.IsNullOrEmpty(variant) ? "" : " · " + variant);
                }
            }
            catch { /* a read failure must never blank the row */ }
            string mirrored;
            if (t != null && t.StopNames.TryGetValue(key, out mirrored) && !string.IsNullOrEmpty(mirrored))
                return mirrored;                       // the mirrored item name
            return "Wheel Stop · " + key;
        }

        // the quantity's words: a count for a count line, else the measure and its unit
        static string QtyText(CarParkTakeoffLine l)
        {
            // A count's quantity is cut to an int before formatting, so any fraction is dropped,
            // not rounded.
            if (l.Count) return ((int)l.Qty).ToString("N0", Inv) + " no.";
            return l.Qty.ToString(l.Unit == "mm" ? "N0" : "N2", Inv) + " " + l.Unit;
        }


        /// <summary>
        /// Write the lines onto the shared schedule shape, grouped by section: a
        /// section row, then its lines. Count lines add to the quantity total,
        /// m² lines to the area total, other measured lines to the length total.
        /// </summary>
        public static ScheduleBuilder.Schedule Fill(ScheduleBuilder.Schedule s, List<CarParkTakeoffLine> lines)
        {
            if (s == null) s = new ScheduleBuilder.Schedule();
            s.Title = Title;
            s.Columns = new List<ScheduleBuilder.Column>
            {
                new ScheduleBuilder.Column { Key = "name", Header = "Item", Kind = ScheduleBuilder.CellKind.Text, Width = 28 },
                new ScheduleBuilder.Column { Key = "qty", Header = "Qty", Kind = ScheduleBuilder.CellKind.Text, Width = 12 },
            };
            s.Rows = new List<Dictionary<string, ScheduleBuilder.Cell>>();
            // Every total is reset, because s may be a reused schedule.
            s.TotalQty = 0; s.TotalLengthM = 0; s.TotalAreaM2 = 0;
            s.Sections.Clear();
            foreach (KeyValuePair<string, List<CarParkTakeoffLine>> grp in Sections(lines))
            {
                // a section lead row, then its lines under it
                s.Rows.Add(new Dictionary<string, ScheduleBuilder.Cell>(StringComparer.Ordinal)
                    { { "__section", ScheduleBuilder.Cell.T(grp.Key) } });
                s.Sections.Add(new KeyValuePair<string, string>(grp.Key, grp.Key));
                foreach (CarParkTakeoffLine l in grp.Value)
                {
                    // the wheel stop with no item is marked for the amber tint
                    var row = new Dictionary<string, ScheduleBuilder.Cell>(StringComparer.Ordinal)
                    {
                        { "name", ScheduleBuilder.Cell.T(NameCell(l)) },
                        { "qty", ScheduleBuilder.Cell.T(QtyText(l)) },
                        { "__qn", ScheduleBuilder.Cell.T((l.Count ? l.Qty : 0).ToString("R", Inv)) },
                        { "__qa", ScheduleBuilder.Cell.T((!l.Count && l.Unit == "m²" ? l.Qty : 0).ToString("R", Inv)) },
                        { "__ql", ScheduleBuilder.Cell.T((l.Count || l.Unit == "m²" ? 0 : l.Qty).ToString("R", Inv)) },
                    };
                    // NoItemStop is matched by its exact name, so a renamed line loses its amber
                    // mark.
                    if (l.Name == NoItemStop) row[AmberKey] = ScheduleBuilder.Cell.T("1");
                    s.Rows.Add(row);
                    // TotalAreaM2 adds the m² lines; TotalLengthM adds every other measured
                    // line whatever its unit, so mm and m quantities go into the same sum.
                    if (l.Count) s.TotalQty += (int)l.Qty; else if (l.Unit == "m²") s.TotalAreaM2 += l.Qty; else s.TotalLengthM += l.Qty;
                }
            }
            return s;
        }

        /// <summary>
        /// Write the car park schedule onto a worksheet: the title and an optional
        /// scope line, then Item | Qty | Unit, sectioned like Fill, each section with
        /// a shaded leader row; a bold total per section and unit closes the table.
        /// Quantities carry a number format. Returns the row after the table.
        /// </summary>
        public static int WriteSheet(XlWorksheet ws, List<CarParkTakeoffLine> lines, string scope, int startRow = 1)
        {
            int r = startRow;
            ws.Cell(r, 1).Value = Title; ws.Cell(r, 1).Style.Font.Bold = true; r++;
            if (!string.IsNullOrEmpty(scope)) { ws.Cell(r, 1).Value = scope; r++; }
            // first is the header row, so the border box starts below the title and scope.
            int first = r;                              // the table's own block — never
                                                        // the title over it
            ws.Cell(r, 1).Value = "Item"; ws.Cell(r, 2).Value = "Qty"; ws.Cell(r, 3).Value = "Unit";
            ws.Range(r, 1, r, 3).Style.Font.Bold = true;
            r++;
            // [section, unit, firstMemberRow, lastMemberRow]
            var totals = new List<string[]>();
            int i = 0;
            foreach (KeyValuePair<string, List<CarParkTakeoffLine>> grp in Sections(lines))
            {
                i++;
                // the section leader row
                ws.Cell(r, 1).Value = TableFace.SectionWords(i, grp.Key);
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Range(r, 1, r, 3).Style.Fill.BackgroundColor = XlColor.FromArgb(246, 246, 246);
                r++;
                int memFirst = r;
                foreach (CarParkTakeoffLine l in grp.Value)
                {
                    ws.Cell(r, 1).Value = l.Name == NoItemStop
                        ? "Wheel Stop With No Item — Pick its item: the bay type's "
                            + "Edit Type ▸ Wheel Stop" : l.Name;
                    // the amber text for the stop with no item
                    if (l.Name == NoItemStop) ws.Cell(r, 1).Style.Font.FontColor = XlColor.FromArgb(176, 122, 18);
                    ws.Cell(r, 2).Value = l.Qty;
                    ws.Cell(r, 2).Style.NumberFormat.Format = l.Count ? "#,##0" : (l.Unit == "mm" ? "#,##0" : "#,##0.00");
                    ws.Cell(r, 3).Value = l.Unit;
                    r++;
                }
                // the units present in this section, each with its own total
                var units = new List<string>();
                foreach (CarParkTakeoffLine l in grp.Value) if (!units.Contains(l.Unit)) units.Add(l.Unit);
                // Each unit in a section gets its own total row over that section's row range.
                // TotalFormula is passed the unit, so mixed units are not summed together.
                foreach (string u in units) totals.Add(new[] { grp.Key, u, memFirst.ToString(Inv), (r - 1).ToString(Inv) });
            }
            // the totals
            foreach (string[] t in totals)
            {
                string key = t[0], unit = t[1];
                // The total's label comes from the section and unit, with m² getting its own
                // wording in the Markings and Crossings sections.
                ws.Cell(r, 1).Value = "Total " + (key == SecBays ? SecBays
                    : key == SecStops ? SecStops
                    : key == SecMarkings ? (unit == "m²" ? "Markings m²" : "Line Paint")
                    : (unit == "m²" ? "m²" : "Crossings"));
                ws.Cell(r, 1).Style.Font.Bold = true;
                var tv = ws.Cell(r, 2);
                tv.FormulaA1 = TableRules.TotalFormula("B", "C",
                    int.Parse(t[2], Inv), int.Parse(t[3], Inv), unit);
                tv.Style.Font.Bold = true;
                tv.Style.Border.TopBorder = XlBorderStyle.Medium;
                ws.Cell(r, 3).Value = unit;
                r++;
            }
            // the grid box: outer thin, inner hair
            XlRange box = ws.Range(first, 1, Math.Max(first, r - 1), 3);
            box.Style.Border.OutsideBorder = XlBorderStyle.Thin;
            box.Style.Border.InsideBorder = XlBorderStyle.Hair;
            ws.Column(1).Width = 28;
            ws.Column(2).Width = 12;
            ws.Column(3).Width = 8;
            return r;
        }

        /// <summary>Plain CSV of the same lines (header + rows, invariant numbers).</summary>
        public static string Csv(List<CarParkTakeoffLine> lines)
        {
            var sb = new System.Text.StringBuilder("Item,Qty,Unit\r\n");
            foreach (CarParkTakeoffLine l in lines ?? new List<CarParkTakeoffLine>())
                sb.Append(Q(l.Name)).Append(',').Append(l.Qty.ToString("R", Inv)).Append(',').Append(Q(l.Unit)).Append("\r\n");
            return sb.ToString();
        }
        static string Q(string s)
        {
            s = s ?? "";
            // A text starting with = + - or @ gets a leading apostrophe so spreadsheet apps read
            // it as text, not a formula.
            if (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0) s = "'" + s;
            // Fields containing a comma, quote or line break are quoted, with inner quotes doubled
            // as the CSV format requires.
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        /// <summary>
        /// This order sets the order of the bay lines in the schedule.
        /// </summary>
        public static readonly string[] Kinds = { "Standard", "Accessible", "EV", "Family", "Parallel" };
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
