/*
 * Places, restyles and repairs plant area hatches in the active AutoCAD drawing, and tags each one
 * with extended data under the LS_PLANT application so other code can find its item, variant, job
 * and overlay slot. Two interactive loops run inside the command context: one hatches a picked
 * closed curve with a category symbol and reports its area, and the other paves selected
 * boundaries once per allocated slot. Both run the native -HATCH command, collect the hatches it
 * appends through ObjectAppended, then style and stamp them, erasing any that cannot be stamped.
 * Batch methods scan model space by that tag to restyle, re-slot, erase or rebuild hatches from
 * stored allocation rows. IsBusy, LastAreaReport, KeptUnallocated and KeptSlots are static state
 * read by callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The class is static, so every field below is shared by all documents and all runs in the
    /// session; a second placement run would see and reset the same state.
    /// </summary>
    public static class HatchPlacer
    {
        /// <summary>
        /// Registered application name for every identity record this class writes or reads.
        /// EnsureRegApp adds it to a drawing's RegApp table before XData is assigned.
        /// </summary>
        public const string AppName = "LS_PLANT";

        /// <summary>
        /// Set only by UpdateAllocatedInDb. It is reset to zero on each call and counts matching
        /// hatches whose slot has no allocation row when eraseUnallocated is false, so it describes
        /// the last pass only.
        /// </summary>
        public static int KeptUnallocated;

        /// <summary>
        /// Patterns already announced as replaced during the current run. It compares
        /// case-insensitively, so "ansi31" and "ANSI31" are said once. PlaceLoopNative and
        /// PlaceAllocated clear it, so each run repeats the notice once per pattern.
        /// </summary>
        private static readonly HashSet<string> _fallbackSaid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Printed when a pick or selection added no counted hatch. That happens when the command
        /// appended nothing or when every new hatch failed to stamp.
        /// </summary>
        internal static readonly string NothingHatchedLine = string.Concat(Brand.LinePrefix, " Nothing was hatched on that shape: AutoCAD could not hatch it (a shape that crosses itself, or one too small to hold a hatch). Nothing changed; pick it again or another closed shape.");

        /// <summary>
        /// Slot numbers of the hatches counted in KeptUnallocated; cleared together with it at the
        /// start of each UpdateAllocatedInDb call.
        /// </summary>
        public static readonly HashSet<int> KeptSlots = new HashSet<int>();

        /// <summary>
        /// Group code 1000, extended-data string. Every identity field is written with this code,
        /// and the readers skip other codes such as the leading application-name entry.
        /// </summary>
        private const short AsciiCode = (short)DxfCode.ExtendedDataAsciiString;

        /// <summary>
        /// True from the first line of either async placement loop until that loop's finally block;
        /// it is cleared even when the loop fails.
        /// </summary>
        public static bool IsBusy { get; private set; }

        /// <summary>
        /// Summary of the last hatch loop, for example "2 area(s) · 12.3" followed by the area
        /// word. It is set after the loop's finally block, so a failed loop still leaves its
        /// partial totals here.
        /// </summary>
        public static string LastAreaReport { get; private set; }

        /// <summary>
        /// Builds the identity record. The application name comes first, then the item id and name
        /// at fixed positions, which are written as empty strings when null so the positions never
        /// shift. Optional prefixed fields follow, each only when non-empty: S:, A:, P:, F:, Y:,
        /// V:, J:, and H: only for a slot of 0 or more. Example: id "p1", name "Oak", slot 1 gives
        /// app, "p1", "Oak", "H:1", plus "J:" when a job is known. ReadHatchIdentity depends on
        /// this order.
        /// </summary>
        public static ResultBuffer IdentityXData(string id, string name, string size, string application, string pattern = null, string finish = null, int overlaySlot = -1, string symbolId = null, string variantId = null, string jobId = null)
        {
            List<TypedValue> values = new List<TypedValue>
            {
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                new TypedValue(AsciiCode, id ?? ""),
                new TypedValue(AsciiCode, name ?? "")
            };
            if (!string.IsNullOrEmpty(size))
                values.Add(new TypedValue(AsciiCode, "S:" + size));
            if (!string.IsNullOrEmpty(application))
                values.Add(new TypedValue(AsciiCode, "A:" + application));
            if (!string.IsNullOrEmpty(pattern))
                values.Add(new TypedValue(AsciiCode, "P:" + pattern));
            if (!string.IsNullOrEmpty(finish))
                values.Add(new TypedValue(AsciiCode, "F:" + finish));
            if (overlaySlot >= 0)
                values.Add(new TypedValue(AsciiCode, "H:" + overlaySlot.ToString()));
            if (!string.IsNullOrEmpty(symbolId))
                values.Add(new TypedValue(AsciiCode, "Y:" + symbolId));
            if (!string.IsNullOrEmpty(variantId))
                values.Add(new TypedValue(AsciiCode, "V:" + variantId));

            // When jobId is null, the current project id is looked up instead, and any exception
            // there only drops the J: field instead of failing the stamp. An empty jobId skips the
            // lookup and writes no J: field.
            string job = jobId;
            if (job == null)
            {
                try
                {
                    job = Db.CurrentProjectId();
                }
                catch
                {
                    job = null;
                }
            }
            if (!string.IsNullOrEmpty(job))
                values.Add(new TypedValue(AsciiCode, "J:" + job));
            return new ResultBuffer(values.ToArray());
        }

        /// <summary>
        /// Returns the text after the first "V:" string. At least one character must follow the
        /// prefix, so a bare "V:" is passed over. A missing record or any exception gives null.
        /// </summary>
        public static string ReadVariantId(DBObject o)
        {
            try
            {
                ResultBuffer rb = o.GetXDataForApplication(AppName);
                if (rb == null)
                    return null;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != AsciiCode)
                        continue;
                    string s = tv.Value as string;
                    if (s != null && s.Length > 2 && s[0] == 'V' && s[1] == ':')
                        return s.Substring(2);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Hands each string of the record to AuditRules.JobTagValue and returns its first non-null
        /// answer, so that method alone decides which field holds the job. A null object, a missing
        /// record or an exception gives null.
        /// </summary>
        public static string JobOfPlacement(DBObject o)
        {
            try
            {
                if (o == null)
                    return null;
                ResultBuffer rb = o.GetXDataForApplication(AppName);
                if (rb == null)
                    return null;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != AsciiCode)
                        continue;
                    string job = AuditRules.JobTagValue(tv.Value as string);
                    if (job != null)
                        return job;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Resolves the variant id stamped as V:. An explicit PlacementSizeId wins, then
        /// PlacementLightVariantId. For plants with sizes, the size row matching PlacementSize, or
        /// else the variant key, is used. When a soft-domain item with sizes finds no row, the
        /// result is null instead of falling through to Db.VariantIdFor. Any exception yields null,
        /// so stamping still goes ahead without a V: field.
        /// </summary>
        public static string VariantIdOf(BlockDef def)
        {
            try
            {
                if (def == null || string.IsNullOrEmpty(def.Id))
                    return null;
                if (!string.IsNullOrEmpty(def.PlacementSizeId))
                    return def.PlacementSizeId;
                if (!string.IsNullOrEmpty(def.PlacementLightVariantId))
                    return def.PlacementLightVariantId;
                string key = CountEngine.VariantKeyOfDef(def);
                if (string.IsNullOrEmpty(key))
                    return null;
                if (CountEngine.PlantHasSizes(def.Id))
                {
                    List<BlockSize> sizes = Db.GetBlockSizes(def.Id);
                    // The placement size is tried first and the variant key text second; the first
                    // non-null pick supplies the size id.
                    BlockSize size = LandscapeSuite.Core.Types.PlantSizePick.For(sizes, def.PlacementSize, false)
                                     ?? LandscapeSuite.Core.Types.PlantSizePick.For(sizes, key, false);
                    if (size != null)
                        return size.Id;
                    if (Domain.Of(def) == "soft")
                        return null;
                }
                return Db.VariantIdFor(def.Id, key);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Convenience overload with zero density, so no plant counts are worked out or reported
        /// and no density note is printed.
        /// </summary>
        public static void PlaceLoopNative(BlockDef plant, CategorySymbol sym, string insertLayer, Action<int> onDone = null)
        {
            PlaceLoopNative(plant, sym, insertLayer, onDone, 0d, null);
        }

        /// <summary>
        /// Returns at once, and the loop runs later through ExecuteInCommandContextAsync, where
        /// Editor.CommandAsync can drive the native command. When no drawing is open, onDone
        /// receives 0 right away. Otherwise it receives the number of counted areas once the loop
        /// ends.
        /// </summary>
        public static void PlaceLoopNative(BlockDef plant, CategorySymbol sym, string insertLayer, Action<int> onDone, double densityPerM2, string densityWhy)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                AcApp.ShowAlertDialog("Open a drawing first.");
                if (onDone != null)
                    onDone(0);
                return;
            }
            // Each run hands the symbol's pattern to JobPatternReach.Ensure once, before any hatch
            // is made or styled. A null symbol passes null.
            JobPatternReach.Ensure(sym == null ? null : sym.HatchPattern);
            // Clearing here means a pattern that falls back to ANSI31 is announced once in this
            // run, even if it was announced in an earlier run.
            _fallbackSaid.Clear();
            try
            {
                // Moves keyboard focus to the drawing view before the prompts start; a failure
                // here is ignored because the prompts still work without it.
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            }
            catch
            {
            }
            AcApp.DocumentManager.ExecuteInCommandContextAsync(
                o => HatchLoopAsync(doc, plant, sym, insertLayer, densityPerM2, densityWhy, onDone), null);
        }

        /// <summary>
        /// Runs one pick per pass. It takes the seed curve or prompts for one, checks that the
        /// curve is closed, opens an undo group, and runs -HATCH on it while collecting appended
        /// hatches. Each new hatch is stamped, measured, checked against the too-small rule and
        /// added to the totals, and then the undo group is closed. HPASSOC and HPNAME are saved
        /// first and restored in the finally block, and the summary prints even after a failure.
        /// </summary>
        private static async Task HatchLoopAsync(Document doc, BlockDef plant, CategorySymbol sym, string insertLayer, double densityPerM2, string densityWhy, Action<int> onDone)
        {
            IsBusy = true;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Running totals for the summary. areas and totalM2 count kept hatches only, plants is
            // the sum of per-area density counts, removed counts unstamped hatches that were
            // erased, and untracked counts unstamped hatches that could not be erased.
            int areas = 0;
            double totalM2 = 0d;
            long plants = 0L;
            int removed = 0;
            int untracked = 0;
            LayerMoveFailures moves = new LayerMoveFailures();
            double metersPerUnit;
            // Drawing units to metres. When unitsSet is false the drawing has no insertion units,
            // areas are read 1:1, the too-small refusal is skipped and the summary is marked
            // "(units unset)".
            bool unitsSet = PlantDensity.ProjectMetersPerUnit(db, out metersPerUnit);
            CountEngine.MetersPer(CountEngine.LinUnit());
            // Multiplying square metres by areaFactor gives the bill's area unit, and areaWord is
            // its label. Both per-area lines and the total are printed through this pair.
            double areaFactor = BillUnits.AreaFromM2(1d);
            string areaWord = BillUnits.AreaWord();
            // The old HPASSOC and HPNAME values are captured before they are changed. A value
            // stays null when it cannot be read, and a null value is not restored afterwards.
            object oldAssoc = null;
            try
            {
                oldAssoc = AcApp.GetSystemVariable("HPASSOC");
            }
            catch
            {
            }
            object oldName = null;
            try
            {
                oldName = AcApp.GetSystemVariable("HPNAME");
            }
            catch
            {
            }

            try
            {
                try
                {
                    try
                    {
                        // HPASSOC 1 makes the native command build associative hatches that follow
                        // their boundary. HPNAME SOLID sets the command's default pattern, which
                        // StyleAndStamp then replaces with the symbol's pattern.
                        AcApp.SetSystemVariable("HPASSOC", 1);
                    }
                    catch
                    {
                    }
                    try
                    {
                        AcApp.SetSystemVariable("HPNAME", "SOLID");
                    }
                    catch
                    {
                    }
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Hatch \"{0}\" ({1}) — pick a CLOSED boundary to hatch (associative, with Area). Esc when finished.\n", plant.Name, sym.HatchPattern);
                    if (densityWhy != null)
                        ed.WriteMessage(Brand.LinePrefix + " {0}.\n", densityWhy);
                    string unitNote = BlockPlacer.FillUnitNote(doc);
                    if (unitNote.Length > 0)
                        ed.WriteMessage(Brand.LinePrefix + unitNote + "\n");
                    if (!unitsSet)
                        ed.WriteMessage(Brand.LinePrefix + " This drawing has NO insertion units — the m² below is being read 1:1 from drawing units. If it is drawn in mm the area is out by a factor of a million; set INSUNITS.\n");

                    // The loop runs only when LayerState.Announce accepts the insert layer.
                    // Otherwise nothing is prompted and the summary reports 0 area(s).
                    bool layerOk = LayerState.Announce(ed, LayerState.Read(db, insertLayer));
                    ObjectId seedId;
                    // A waiting seed curve is hatched once without a prompt. The check at the top
                    // of the next pass then ends the loop, even when that seed was skipped as not
                    // closed.
                    bool hasSeed = DropSeed.TakeCurve(out seedId);
                    bool seedUsed = false;

                    while (layerOk)
                    {
                        if (hasSeed && seedUsed)
                            break;

                        ObjectId curveId;
                        if (hasSeed)
                        {
                            curveId = seedId;
                            seedUsed = true;
                        }
                        else
                        {
                            try
                            {
                                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                            }
                            catch
                            {
                            }
                            // AddAllowedClass with exactMatch false accepts Curve and every class
                            // derived from it. Any status other than OK, including Esc, ends the
                            // loop normally.
                            PromptEntityOptions options = new PromptEntityOptions("\nPick a CLOSED shape to hatch as \"" + plant.Name + "\" (Esc to finish): ");
                            options.SetRejectMessage("\nPick a closed curve (polyline, circle…).");
                            options.AddAllowedClass(typeof(Curve), false);
                            PromptEntityResult picked = ed.GetEntity(options);
                            if (picked.Status != PromptStatus.OK)
                                break;
                            curveId = picked.ObjectId;
                        }

                        // The curve counts as closed when Curve.Closed is set, when it is a
                        // circle, or when it is a closed ellipse. Open curves print a note and the
                        // loop moves to the next pick, except a seed, which ends the loop.
                        bool closed = false;
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            Curve curve = tr.GetObject(curveId, OpenMode.ForRead) as Curve;
                            if (curve != null)
                            {
                                closed = curve.Closed || curve is Circle;
                                Ellipse ellipse = curve as Ellipse;
                                if (ellipse != null && ellipse.Closed)
                                    closed = true;
                            }
                            tr.Commit();
                        }
                        if (!closed)
                        {
                            ed.WriteMessage("\nThat shape is not closed — skipped.\n");
                            continue;
                        }

                        // One undo group per pick, so a single Undo removes that pick's hatch and
                        // its stamping. The group is closed before any caught exception is
                        // rethrown, so an error never leaves it open.
                        bool undoOpened = await UndoGroup.Open(ed);
                        System.Exception caught = null;
                        bool stop = false;
                        try
                        {
                            List<ObjectId> newIds = new List<ObjectId>();
                            // CommandAsync returns no object ids, so the new hatches are found by
                            // listening to ObjectAppended and keeping every appended Hatch. The
                            // handler is detached in the finally block, so hatches made by later
                            // code are not collected.
                            ObjectEventHandler handler = (s, e) =>
                            {
                                try
                                {
                                    if (e.DBObject is Hatch)
                                        newIds.Add(e.DBObject.ObjectId);
                                }
                                catch
                                {
                                }
                            };
                            db.ObjectAppended += handler;
                            bool commandFailed = false;
                            try
                            {
                                SelectionSet selection = SelectionSet.FromObjectIds(new ObjectId[] { curveId });
                                // Command-line HATCH with the Select-objects option on the picked
                                // curve. The two empty strings act as Enter to end the selection
                                // and then the command. The underscores select the English option
                                // names on any language build.
                                await ed.CommandAsync("_-HATCH", "_S", selection, "", "");
                            }
                            catch
                            {
                                // A throwing command stops the loop once the undo group is closed.
                                // Hatches already counted stay counted and the summary still
                                // prints.
                                commandFailed = true;
                            }
                            finally
                            {
                                db.ObjectAppended -= handler;
                            }

                            if (commandFailed)
                            {
                                stop = true;
                            }
                            else
                            {
                                int before = areas;
                                bool refused = false;
                                foreach (ObjectId id in newIds)
                                {
                                    // A failed stamp is retried once. A second failure erases the
                                    // hatch (removed) or, if erasing also throws, counts it as
                                    // untracked. Missing, meaning already gone, is neither counted
                                    // nor erased.
                                    Stamped result = StyleAndStamp(doc, id, plant, sym, insertLayer, moves);
                                    if (result == Stamped.Failed)
                                        result = StyleAndStamp(doc, id, plant, sym, insertLayer, moves);
                                    if (result == Stamped.Failed)
                                    {
                                        if (EraseOurs(doc, id))
                                            removed++;
                                        else
                                            untracked++;
                                    }
                                    else if (result == Stamped.Ok)
                                    {
                                        // The area is in square metres. With units set, a positive
                                        // area that LayTooSmall refuses is erased and reported.
                                        // refused is set only when the erase succeeded; when it
                                        // fails, the hatch is counted like any other.
                                        double m2 = HatchAreaM2(doc, id, metersPerUnit);
                                        if (unitsSet && m2 > 0d && LandscapeSuite.Core.Laying.LayTooSmall.Refuses(m2) && EraseOurs(doc, id))
                                        {
                                            ed.WriteMessage(Brand.LinePrefix + " " + LandscapeSuite.Core.Laying.LayTooSmall.FillAreaLine(m2, LandscapeSuite.Core.Types.MadeUnits.Unit()) + unitNote + "\n");
                                            refused = true;
                                        }
                                        else
                                        {
                                            // Plants are summed from each area's own count instead
                                            // of being applied once to the total, so the total
                                            // matches the per-area lines even when CountFor
                                            // rounds.
                                            areas++;
                                            totalM2 += m2;
                                            if (densityPerM2 > 0d)
                                                plants += PlantDensity.CountFor(m2, densityPerM2);
                                            if (m2 > 0d)
                                            {
                                                string densityPart = densityPerM2 > 0d
                                                    ? " · ≈" + PlantDensity.CountFor(m2, densityPerM2).ToString() + " plants @ " + PlantDensity.Fmt(densityPerM2) + "/m²"
                                                    : "";
                                                // Printed only for positive areas. It shows "—"
                                                // instead of a number when BillUnits.Unread() is
                                                // true, and the density part is added only when a
                                                // density was given.
                                                ed.WriteMessage(Brand.LinePrefix + " + {0} " + areaWord + "{1}.\n",
                                                    BillUnits.Unread() ? "—" : Fmt2(m2 * areaFactor), densityPart);
                                            }
                                        }
                                    }
                                }
                                // Compares the area count with its value before this pick. No gain
                                // and no size refusal means the command produced nothing usable,
                                // so the user is told nothing changed.
                                if (areas == before && !refused)
                                    ed.WriteMessage("\n" + NothingHatchedLine + "\n");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            caught = ex;
                        }

                        await UndoGroup.Close(ed, undoOpened);
                        if (caught != null)
                            ExceptionDispatchInfo.Capture(caught).Throw();
                        if (stop)
                            break;
                        // Reports the running area count after each completed pick.
                        PlacingRun.RoadSay(areas, 0d);
                    }
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Hatch failed: {0}\n", ex.Message);
                }
            }
            finally
            {
                // Each variable is restored only if its old value was read. HPNAME is also skipped
                // when the old value was not a non-empty string, so SOLID stays set in that case.
                if (oldAssoc != null)
                {
                    try
                    {
                        AcApp.SetSystemVariable("HPASSOC", oldAssoc);
                    }
                    catch
                    {
                    }
                }
                if (oldName is string && ((string)oldName).Length > 0)
                {
                    try
                    {
                        AcApp.SetSystemVariable("HPNAME", oldName);
                    }
                    catch
                    {
                    }
                }
                // IsBusy is cleared before the regen and screen update, and before the summary
                // below is built.
                IsBusy = false;
                try
                {
                    doc.Editor.Regen();
                }
                catch
                {
                }
                AcApp.UpdateScreen();
            }

            // The summary is built after the finally block, so it appears after a failure too.
            // Example: two areas of 5.1 and 7.245 m² with factor 1 give "2 area(s) · 12.3" plus
            // the area word, because Fmt2 keeps one decimal from 10 upwards.
            string report = areas.ToString() + " area(s)";
            if (totalM2 > 0d)
            {
                report = report + " · " + (BillUnits.Unread() ? "—" : Fmt2(totalM2 * areaFactor)) + " " + areaWord + (unitsSet ? "" : " (units unset)");
                if (densityPerM2 > 0d)
                    report = report + " · ≈" + plants.ToString() + " plants @ " + PlantDensity.Fmt(densityPerM2) + "/m²";
            }
            if (removed > 0)
                report = report + " · " + removed.ToString() + " removed (no identity)";
            if (untracked > 0)
                report = report + " · " + untracked.ToString() + " UNTRACKED";
            LastAreaReport = report;
            ed.WriteMessage("\n" + Brand.LinePrefix + " {0} hatched as {1}.\n", report, plant.Name);
            if (removed > 0)
                ed.WriteMessage(Brand.LinePrefix + " {0} hatch(es) could NOT be given their identity and were REMOVED — an area the suite cannot count, schedule or restyle must not be left in the drawing pretending to be one. Your boundary linework is untouched: hatch it again.\n", removed);
            if (untracked > 0)
                ed.WriteMessage(Brand.LinePrefix + " {0} hatch(es) have NO identity AND could not be removed. They are in the drawing but invisible to the schedule, the BOQ and ⚕ Fix — erase them by hand and place them again.\n", untracked);
            if (moves.Any)
                ed.WriteMessage(Brand.LinePrefix + " {0}\n", moves.Sentence("hatch", "hatches"));
            if (densityPerM2 > 0d && totalM2 > 0d)
                ed.WriteMessage(Brand.LinePrefix + " The plant count is DERIVED from the area — it moves with the boundary and with the card. The bill measures " + areaWord + ".\n");
            // onDone receives the count of kept areas; any exception it throws is swallowed so it
            // cannot disturb the command context.
            if (onDone != null)
            {
                try
                {
                    onDone(areas);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The hatch's area in drawing units is multiplied by the square of metres per unit.
        /// Example: a millimetre drawing (0.001 m per unit) with 2,000,000 square units gives 2 m².
        /// An erased object, a non-hatch or any error gives 0, which skips both the per-area line
        /// and the too-small check.
        /// </summary>
        private static double HatchAreaM2(Document doc, ObjectId id, double mPerU)
        {
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Hatch hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                    double area = hatch == null || hatch.IsErased ? 0d : CountEngine.HatchArea(hatch, tr);
                    tr.Commit();
                    return area * mPerU * mPerU;
                }
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Decimals shrink as the number grows: none from 100, one from 10, two from 1 and three
        /// below 1, with trailing zeros dropped. Examples: 1234.56 gives "1235", 3.14159 gives
        /// "3.14" and 0.0456 gives "0.046". Invariant culture always uses a "." separator.
        /// </summary>
        private static string Fmt2(double m2)
        {
            string format = m2 >= 100d ? "0" : m2 >= 10d ? "0.#" : m2 >= 1d ? "0.##" : "0.###";
            return m2.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Announces a replaced pattern once per pattern per run; HashSet.Add returns false for a
        /// pattern already said. Errors while writing go to Fault.Note.
        /// </summary>
        private static void SayFallback(Document doc, string pattern, string itemName, string drawnAs)
        {
            if (string.IsNullOrEmpty(pattern) || !_fallbackSaid.Add(pattern))
                return;
            try
            {
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + JobPatternReach.Fallback(pattern, itemName, drawnAs) + "\n");
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.SayFallback", ex);
            }
        }

        /// <summary>
        /// Returns true when the id is already null or erased, or when the hatch was erased now. It
        /// returns false only when opening or erasing throws. The document is locked because this
        /// runs outside the command's own transaction.
        /// </summary>
        private static bool EraseOurs(Document doc, ObjectId id)
        {
            if (id.IsNull || id.IsErased)
                return true;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                    if (ent != null && !ent.IsErased)
                        ent.Erase();
                    tr.Commit();
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer — a hatch with no identity could not be erased either; it is in the drawing and invisible to the suite", ex);
                return false;
            }
        }

        /// <summary>
        /// Styles one hatch made by the native command and stamps its identity in its own locked
        /// transaction. Missing means the id is null or erased or not a hatch. Failed means any
        /// exception; the transaction is then disposed without Commit, so partial changes roll back
        /// and the retry starts clean. Ok means everything was committed.
        /// </summary>
        private static Stamped StyleAndStamp(Document doc, ObjectId id, BlockDef plant, CategorySymbol sym, string layer, LayerMoveFailures moves)
        {
            if (id.IsNull || id.IsErased)
                return Stamped.Missing;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Hatch hatch = tr.GetObject(id, OpenMode.ForWrite, false, true) as Hatch;
                    if (hatch == null || hatch.IsErased)
                    {
                        tr.Commit();
                        return Stamped.Missing;
                    }
                    EnsureRegApp(doc.Database, tr);
                    // The angle is stored in degrees and converted to radians, for example 45° to
                    // 0.785. When the symbol's pattern cannot be set, ANSI31 is drawn at the same
                    // scale and angle and the fallback is logged and announced.
                    if (!HatchLook.SetPattern(hatch, sym.HatchPattern, sym.HatchScale, sym.HatchAngle * Math.PI / 180d))
                    {
                        Fault.Note("HatchPlacer.StyleAndStamp", new InvalidOperationException("the pattern \"" + sym.HatchPattern + "\" could not be set; ANSI31 drawn instead · " + JobPatternReach.WhyNotSet(sym.HatchPattern)));
                        HatchLook.SetPattern(hatch, "ANSI31", sym.HatchScale, sym.HatchAngle * Math.PI / 180d);
                        SayFallback(doc, sym.HatchPattern, plant == null ? null : plant.Name, "ANSI31");
                    }
                    HatchLook.Evaluate(hatch, false);
                    // A failure to create the layer is ignored. LayerState.Move records any failed
                    // move in moves, which is reported in the run summary.
                    if (!string.IsNullOrEmpty(layer))
                    {
                        try
                        {
                            LayerState.Ensure(doc.Database, tr, layer, 0);
                        }
                        catch
                        {
                        }
                        LayerState.Move(doc.Database, tr, hatch, layer, moves);
                    }
                    Color color = HatchImporter.SpecToColor(sym.HatchColor);
                    if (color != null)
                    {
                        try
                        {
                            hatch.Color = color;
                        }
                        catch
                        {
                        }
                    }
                    // Transparency comes from the item's slot-0 allocation row for its variant, or
                    // from the row under the empty variant key. When neither exists, or an error
                    // occurs, the hatch keeps the transparency it was given.
                    try
                    {
                        string variantKey = CountEngine.VariantKeyOfDef(plant);
                        AllocatedHatch own = OwnFirstHatch(plant.Id, variantKey);
                        if (own != null)
                            ApplyTransparency(hatch, own.Transparency);
                    }
                    catch
                    {
                    }
                    // Slot -1 writes no H: field. ReadHatchIdentity therefore rejects these
                    // hatches, so UpdateAllocatedInDb, FixHatches and ReadPlacedAllocations skip
                    // them, while RestylePlantHatchesInDb, which only reads the id, still reaches
                    // them.
                    hatch.XData = IdentityXData(plant.Id, plant.Name, plant.PlacementSize, plant.PlacementApp, plant.PlacementPattern, plant.PlacementFinish, -1, null, VariantIdOf(plant), null);
                    try
                    {
                        doc.TransactionManager.QueueForGraphicsFlush();
                    }
                    catch
                    {
                    }
                    tr.Commit();
                    return Stamped.Ok;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.StyleAndStamp — the hatch was created by the native command but could not be given its identity", ex);
                return Stamped.Failed;
            }
        }

        /// <summary>
        /// Returns the slot-0 row stored for the variant key, falling back to the row under the
        /// empty key when the variant has none. It returns null for an empty item id.
        /// </summary>
        private static AllocatedHatch OwnFirstHatch(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId))
                return null;
            AllocatedHatch row = FirstSlotRow(itemId, variantKey);
            if (row == null && !string.IsNullOrEmpty(variantKey))
                row = FirstSlotRow(itemId, "");
            return row;
        }

        /// <summary>
        /// Returns the first row with slot 0 and a non-empty pattern. An error reading the stored
        /// rows gives null, the same as no row.
        /// </summary>
        private static AllocatedHatch FirstSlotRow(string itemId, string variantKey)
        {
            try
            {
                foreach (AllocatedHatch row in Db.GetBlockHatches(itemId, variantKey))
                {
                    if (row != null && row.Slot == 0 && !string.IsNullOrEmpty(row.Pattern))
                        return row;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Copies the symbol's pattern, angle, scale and colour into the item's slot-0 row and
        /// keeps the row's transparency. A symbol scale of zero or less keeps the row's scale, and
        /// a null symbol colour keeps the row's colour. It returns false when nothing would change:
        /// pattern and colour compared case-insensitively, scale and angle within 1e-9. It also
        /// returns false when there is no row or the symbol is not a hatch.
        /// </summary>
        public static bool SyncOwnedHatchToSymbol(BlockDef item, CategorySymbol sym)
        {
            try
            {
                if (item == null || string.IsNullOrEmpty(item.Id) || sym == null)
                    return false;
                if (!sym.IsHatch || string.IsNullOrEmpty(sym.HatchPattern))
                    return false;
                string variantKey = CountEngine.VariantKeyOfDef(item);
                AllocatedHatch row = FirstSlotRow(item.Id, variantKey);
                if (row == null && !string.IsNullOrEmpty(variantKey))
                {
                    // When only the variant-less row exists, the write goes back under the empty
                    // key, so it updates the row that was read and does not create a variant row.
                    variantKey = "";
                    row = FirstSlotRow(item.Id, variantKey);
                }
                if (row == null)
                    return false;
                double scale = sym.HatchScale > 0d ? sym.HatchScale : row.Scale;
                string color = sym.HatchColor ?? row.Color;
                if (string.Equals(row.Pattern, sym.HatchPattern, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(row.Scale - scale) < 1e-09
                    && Math.Abs(row.Angle - sym.HatchAngle) < 1e-09)
                {
                    if (string.Equals(row.Color ?? "", color ?? "", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                Db.SetBlockHatch(item.Id, variantKey, 0, sym.HatchPattern, scale, sym.HatchAngle, color, row.Transparency);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lets the user measure a pattern feature. It draws a temporary red 10 by 10 square at a
        /// picked point in the current UCS, hatches it, and explodes the hatch into green curves
        /// left in model space. It then asks for two points and returns their distance in drawing
        /// units before erasing everything it drew. It returns 0 when there is no drawing or
        /// pattern, when the spot prompt is cancelled, or when nothing could be drawn.
        /// </summary>
        public static double MeasureGhostHatch(string pattern, double sampleScale = 1d)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(pattern))
                return 0d;
            // A scale at or below 1e-9 would give an unusable sample, so it is replaced by 1.
            if (sampleScale <= 1e-09)
                sampleScale = 1d;
            Editor ed = doc.Editor;
            HatchImporter.EnsureSupportPath();
            try
            {
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            }
            catch
            {
            }
            PromptPointOptions spotOptions = new PromptPointOptions("\n" + Brand.LinePrefix + " Pick a clear spot to drop a sample of \"" + pattern + "\" (then snap two points across a feature): ");
            PromptPointResult spot = ed.GetPoint(spotOptions);
            if (spot.Status != PromptStatus.OK)
                return 0d;
            Point3d spotPoint = spot.Value;
            List<ObjectId> ghost = new List<ObjectId>();

            CommandBridge.RunInDocument((d, tr) =>
            {
                BlockTable table = (BlockTable)tr.GetObject(d.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false, true);
                Matrix3d ucs = d.Editor.CurrentUserCoordinateSystem;
                CoordinateSystem3d cs = ucs.CoordinateSystem3d;
                // GetPoint returns UCS coordinates, so the point is converted to world
                // coordinates. The align matrix then maps the world origin and axes onto the UCS
                // axes at that point, placing the square's corner on the pick and its sides along
                // the UCS.
                Point3d origin = spotPoint.TransformBy(ucs);
                Matrix3d align = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, origin, cs.Xaxis, cs.Yaxis, cs.Zaxis);

                Polyline square = new Polyline(4);
                square.AddVertexAt(0, new Point2d(0d, 0d), 0d, 0d, 0d);
                square.AddVertexAt(1, new Point2d(10d, 0d), 0d, 0d, 0d);
                square.AddVertexAt(2, new Point2d(10d, 10d), 0d, 0d, 0d);
                square.AddVertexAt(3, new Point2d(0d, 10d), 0d, 0d, 0d);
                square.Closed = true;
                square.ColorIndex = 1;
                try
                {
                    square.TransformBy(align);
                }
                catch
                {
                }
                ObjectId squareId = space.AppendEntity(square);
                tr.AddNewlyCreatedDBObject(square, true);
                ghost.Add(squareId);

                Hatch sample = new Hatch();
                space.AppendEntity(sample);
                tr.AddNewlyCreatedDBObject(sample, true);
                // Database defaults are applied after the hatch is appended, and the scale is set
                // before the pattern so the pattern is generated at the sample scale.
                sample.SetDatabaseDefaults();
                sample.PatternScale = sampleScale;
                bool patternSet = false;
                JobPatternReach.Ensure(pattern);
                try
                {
                    // The pattern is tried as predefined, then as custom-defined. If neither
                    // works, no loop is added and no pieces are made, and the square alone is
                    // shown.
                    sample.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                    patternSet = true;
                }
                catch
                {
                    try
                    {
                        sample.SetHatchPattern(HatchPatternType.CustomDefined, pattern);
                        patternSet = true;
                    }
                    catch
                    {
                    }
                }
                if (patternSet)
                {
                    sample.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new ObjectId[] { squareId }));
                    sample.EvaluateHatch(false);
                    try
                    {
                        DBObjectCollection pieces = new DBObjectCollection();
                        // Explode returns entities that are not yet in the database. Curves are
                        // recoloured, appended and remembered for the later erase, and anything
                        // else is disposed. The sample hatch itself is then erased, leaving only
                        // the lines to snap to.
                        sample.Explode(pieces);
                        foreach (DBObject piece in pieces)
                        {
                            Entity pieceEnt = piece as Entity;
                            if (pieceEnt != null)
                            {
                                if (piece is Line || piece is Arc || piece is Polyline || piece is Curve)
                                {
                                    pieceEnt.ColorIndex = 3;
                                    ObjectId pieceId = space.AppendEntity(pieceEnt);
                                    tr.AddNewlyCreatedDBObject(pieceEnt, true);
                                    ghost.Add(pieceId);
                                    continue;
                                }
                            }
                            piece.Dispose();
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        sample.Erase();
                    }
                    catch
                    {
                    }
                }
            });

            // An empty list means not even the square was appended, so there is nothing to measure
            // against and no prompt is shown.
            if (ghost.Count == 0)
                return 0d;
            try
            {
                AcApp.UpdateScreen();
            }
            catch
            {
            }

            double distance = 0d;
            try
            {
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                // The second prompt uses the first point as its base, so a rubber band line shows
                // the measurement. The result is the 3D distance between the points, and either
                // prompt being cancelled leaves 0.
                PromptPointResult first = ed.GetPoint("\n" + Brand.LinePrefix + " Snap the FIRST point of the feature to size: ");
                if (first.Status == PromptStatus.OK)
                {
                    PromptPointOptions secondOptions = new PromptPointOptions("\nSnap the SECOND point: ")
                    {
                        UseBasePoint = true,
                        BasePoint = first.Value
                    };
                    PromptPointResult second = ed.GetPoint(secondOptions);
                    if (second.Status == PromptStatus.OK)
                        distance = first.Value.DistanceTo(second.Value);
                }
            }
            catch
            {
            }

            // The temporary objects are erased whether or not measuring succeeded. An entity that
            // fails to open or erase is skipped so the rest are still removed.
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (ObjectId id in ghost)
                {
                    try
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (ent != null && !ent.IsErased)
                            ent.Erase();
                    }
                    catch
                    {
                    }
                }
            });
            try
            {
                AcApp.UpdateScreen();
            }
            catch
            {
            }
            return distance;
        }

        /// <summary>
        /// Gives the angle of the UCS X axis in the world XY plane, in degrees from -180 to 180.
        /// Example: an X axis of (0, 1, 0) gives 90. No drawing or any error gives 0.
        /// </summary>
        public static double CurrentUcsAngleDeg()
        {
            try
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return 0d;
                Vector3d xAxis = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis;
                return Math.Atan2(xAxis.Y, xAxis.X) * 180d / Math.PI;
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Sorts the caller's list in place by slot, so slot 0 is hatched and stamped first. Every
        /// pattern goes to JobPatternReach.Ensure before the loop starts. A null or empty overlay
        /// calls onDone(0) without prompting.
        /// </summary>
        public static void PlaceAllocated(BlockDef plant, List<AllocatedHatch> overlay, string insertLayer, Action<int> onDone = null)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                AcApp.ShowAlertDialog("Open a drawing first.");
                if (onDone != null)
                    onDone(0);
                return;
            }
            if (overlay == null || overlay.Count == 0)
            {
                if (onDone != null)
                    onDone(0);
                return;
            }
            overlay.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            foreach (AllocatedHatch ah in overlay)
                JobPatternReach.Ensure(ah == null ? null : ah.Pattern);
            _fallbackSaid.Clear();
            try
            {
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            }
            catch
            {
            }
            AcApp.DocumentManager.ExecuteInCommandContextAsync(
                o => PlaceAllocatedAsync(doc, plant, overlay, insertLayer, onDone), null);
        }

        /// <summary>
        /// Each selection is hatched once per allocation row with a pattern, so a two-row overlay
        /// runs -HATCH twice on the same boundary set and stamps each run's hatches with that row's
        /// slot. Only HPASSOC is changed here; HPNAME is left as it is. placed counts stamped
        /// hatches, and areasDone counts boundaries in selections that placed anything.
        /// </summary>
        private static async Task PlaceAllocatedAsync(Document doc, BlockDef plant, List<AllocatedHatch> overlay, string insertLayer, Action<int> onDone)
        {
            IsBusy = true;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            int placed = 0;
            int areasDone = 0;
            int removed = 0;
            int untracked = 0;
            LayerMoveFailures moves = new LayerMoveFailures();
            object oldAssoc = null;
            try
            {
                oldAssoc = AcApp.GetSystemVariable("HPASSOC");
            }
            catch
            {
            }

            try
            {
                try
                {
                    try
                    {
                        AcApp.SetSystemVariable("HPASSOC", 1);
                    }
                    catch
                    {
                    }
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Place \"{0}\" — pick a CLOSED boundary to pave (its allocated hatches). Esc when finished.\n", plant.Name);
                    // A rejected layer calls onDone(0) and returns from inside the try block. The
                    // finally block still restores HPASSOC and clears IsBusy, but the summary
                    // lines after it are not printed.
                    if (!LayerState.Announce(ed, LayerState.Read(db, insertLayer)))
                    {
                        if (onDone != null)
                        {
                            try
                            {
                                onDone(0);
                            }
                            catch
                            {
                            }
                        }
                        return;
                    }

                    // The DXF type filter limits selection to boundary-capable entity types. The
                    // closed check below narrows it further.
                    SelectionFilter filter = new SelectionFilter(new TypedValue[]
                    {
                        new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,CIRCLE,ELLIPSE,SPLINE,REGION")
                    });
                    ObjectId seedId;
                    bool hasSeed = DropSeed.TakeCurve(out seedId);
                    bool seedUsed = false;

                    while (true)
                    {
                        if (hasSeed && seedUsed)
                            break;

                        ObjectId[] picked;
                        if (hasSeed)
                        {
                            picked = new ObjectId[] { seedId };
                            seedUsed = true;
                        }
                        else
                        {
                            try
                            {
                                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
                            }
                            catch
                            {
                            }
                            PromptSelectionOptions options = new PromptSelectionOptions
                            {
                                MessageForAdding = "\nSelect CLOSED boundaries to pave as \"" + plant.Name + "\" — overlaps are subtracted (Enter/Esc to finish): "
                            };
                            PromptSelectionResult selection = ed.GetSelection(options, filter);
                            if (selection.Status != PromptStatus.OK)
                                break;
                            picked = selection.Value.GetObjectIds();
                        }

                        List<ObjectId> boundaries = new List<ObjectId>();
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in picked)
                            {
                                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                Curve curve = ent as Curve;
                                // Keeps closed curves, any circle and any region. Ellipses and
                                // splines pass only when their Closed flag is set.
                                if ((curve != null && (curve.Closed || curve is Circle)) || ent is Region)
                                    boundaries.Add(id);
                            }
                            tr.Commit();
                        }
                        if (boundaries.Count == 0)
                        {
                            ed.WriteMessage("\nNo closed boundaries in that selection.\n");
                            continue;
                        }

                        bool commandFailed = false;
                        int before = placed;
                        bool undoOpened = await UndoGroup.Open(ed);
                        System.Exception caught = null;
                        try
                        {
                            // One selection set serves every allocation row, so every slot covers
                            // exactly the same boundaries.
                            SelectionSet boundarySet = SelectionSet.FromObjectIds(boundaries.ToArray());
                            foreach (AllocatedHatch ah in overlay)
                            {
                                if (string.IsNullOrEmpty(ah.Pattern))
                                    continue;
                                List<ObjectId> newIds = new List<ObjectId>();
                                ObjectEventHandler handler = (s, e) =>
                                {
                                    try
                                    {
                                        if (e.DBObject is Hatch)
                                            newIds.Add(e.DBObject.ObjectId);
                                    }
                                    catch
                                    {
                                    }
                                };
                                db.ObjectAppended += handler;
                                bool failed = false;
                                try
                                {
                                    await ed.CommandAsync("_-HATCH", "_S", boundarySet, "", "");
                                }
                                catch
                                {
                                    failed = true;
                                }
                                finally
                                {
                                    db.ObjectAppended -= handler;
                                }
                                // A throwing command skips the remaining rows of this selection
                                // and ends the loop once the undo group is closed. Hatches already
                                // stamped stay.
                                if (failed)
                                {
                                    commandFailed = true;
                                    break;
                                }

                                foreach (ObjectId id in newIds)
                                {
                                    Stamped result = StyleAndStampAllocated(doc, id, plant, ah, insertLayer, moves);
                                    if (result == Stamped.Failed)
                                        result = StyleAndStampAllocated(doc, id, plant, ah, insertLayer, moves);
                                    if (result == Stamped.Ok)
                                    {
                                        placed++;
                                    }
                                    else if (result == Stamped.Failed)
                                    {
                                        if (EraseOurs(doc, id))
                                            removed++;
                                        else
                                            untracked++;
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            caught = ex;
                        }

                        await UndoGroup.Close(ed, undoOpened);
                        if (caught != null)
                            ExceptionDispatchInfo.Capture(caught).Throw();
                        if (commandFailed)
                            break;
                        // Nothing placed in this selection means a message and the next prompt;
                        // areasDone is not advanced.
                        if (placed == before)
                        {
                            ed.WriteMessage("\n" + NothingHatchedLine + "\n");
                            continue;
                        }
                        // areasDone counts boundaries, not hatches. Two boundaries paved with a
                        // two-row overlay add 2, however many hatches the command made.
                        areasDone += boundaries.Count;
                        PlacingRun.RoadSay(areasDone, 0d);
                    }
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Place failed: {0}\n", ex.Message);
                }
            }
            finally
            {
                if (oldAssoc != null)
                {
                    try
                    {
                        AcApp.SetSystemVariable("HPASSOC", oldAssoc);
                    }
                    catch
                    {
                    }
                }
                IsBusy = false;
                try
                {
                    doc.Editor.Regen();
                }
                catch
                {
                }
                AcApp.UpdateScreen();
            }

            // The summary reports stamped hatches, not areas. The layer-rejection path never
            // reaches here.
            ed.WriteMessage("\n" + Brand.LinePrefix + " {0} hatch(es) placed for {1}.\n", placed, plant.Name);
            if (removed > 0)
                ed.WriteMessage(Brand.LinePrefix + " {0} hatch(es) could NOT be given their identity and were REMOVED — an overlay half with no H: slot would have its area counted twice. Your boundaries are untouched: place it again.\n", removed);
            if (untracked > 0)
                ed.WriteMessage(Brand.LinePrefix + " {0} hatch(es) have NO identity AND could not be removed. Erase them by hand before counting — their area is otherwise counted on top of the run that did land.\n", untracked);
            if (moves.Any)
                ed.WriteMessage(Brand.LinePrefix + " {0}\n", moves.Sentence("hatch", "hatches"));
            if (onDone != null)
            {
                try
                {
                    onDone(placed);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Works like StyleAndStamp, with these differences. The row angle is added to the angle
        /// the native hatch already has. There is no ANSI31 fallback, so the command's own pattern
        /// stays and is named in the note. Paper look and origin are applied, transparency comes
        /// straight from the row, and the stamp carries H: with the row's slot. Missing, Failed and
        /// Ok mean the same as in StyleAndStamp.
        /// </summary>
        private static Stamped StyleAndStampAllocated(Document doc, ObjectId id, BlockDef plant, AllocatedHatch ah, string layer, LayerMoveFailures moves)
        {
            if (id.IsNull || id.IsErased)
                return Stamped.Missing;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Hatch hatch = tr.GetObject(id, OpenMode.ForWrite, false, true) as Hatch;
                    if (hatch == null || hatch.IsErased)
                    {
                        tr.Commit();
                        return Stamped.Missing;
                    }
                    EnsureRegApp(doc.Database, tr);
                    double baseAngle = 0d;
                    try
                    {
                        // Example: a native angle of 0 and a row angle of 45° give 0.785 rad. A
                        // hatch whose angle cannot be read is treated as 0.
                        baseAngle = hatch.PatternAngle;
                    }
                    catch
                    {
                    }
                    if (!HatchLook.SetPattern(hatch, ah.Pattern, ah.Scale, baseAngle + ah.Angle * Math.PI / 180d))
                    {
                        string leftOn = null;
                        try
                        {
                            leftOn = hatch.PatternName;
                        }
                        catch
                        {
                            leftOn = null;
                        }
                        Fault.Note("HatchPlacer.StyleAndStampAllocated", new InvalidOperationException("the pattern \"" + ah.Pattern + "\" could not be set; " + (leftOn ?? "AutoCAD's own") + " left on it · " + JobPatternReach.WhyNotSet(ah.Pattern)));
                        SayFallback(doc, ah.Pattern, plant == null ? null : plant.Name, leftOn);
                    }
                    // Paper look and origin are set before evaluation, so the generated pattern
                    // lines use the final origin.
                    HatchPaperLook.Apply(hatch, ah);
                    ApplyOrigin(hatch, ah, doc.Database);
                    HatchLook.Evaluate(hatch, false);
                    if (!string.IsNullOrEmpty(layer))
                    {
                        try
                        {
                            LayerState.Ensure(doc.Database, tr, layer, 0);
                        }
                        catch
                        {
                        }
                        LayerState.Move(doc.Database, tr, hatch, layer, moves);
                    }
                    Color color = HatchImporter.SpecToColor(ah.Color);
                    if (color != null)
                    {
                        try
                        {
                            hatch.Color = color;
                        }
                        catch
                        {
                        }
                    }
                    ApplyTransparency(hatch, ah.Transparency);
                    hatch.XData = IdentityXData(plant.Id, plant.Name, plant.PlacementSize, plant.PlacementApp, plant.PlacementPattern, plant.PlacementFinish, ah.Slot, null, VariantIdOf(plant), null);
                    try
                    {
                        doc.TransactionManager.QueueForGraphicsFlush();
                    }
                    catch
                    {
                    }
                    tr.Commit();
                    return Stamped.Ok;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.StyleAndStampAllocated — the overlay hatch was created by the native command but could not be given its identity or its H: slot", ex);
                return Stamped.Failed;
            }
        }

        /// <summary>
        /// Reconstructs allocation rows from stamped hatches as item id (case-insensitive), then
        /// variant key (ordinal), then slot. Only hatches with an H: slot are read, and the first
        /// hatch found for a slot supplies its row; later ones are ignored. No drawing gives an
        /// empty map, and an exception mid-scan returns what was gathered so far.
        /// </summary>
        public static Dictionary<string, Dictionary<string, Dictionary<int, AllocatedHatch>>> ReadPlacedAllocations()
        {
            Dictionary<string, Dictionary<string, Dictionary<int, AllocatedHatch>>> result =
                new Dictionary<string, Dictionary<string, Dictionary<int, AllocatedHatch>>>(StringComparer.OrdinalIgnoreCase);
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return result;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTable table = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        Hatch hatch;
                        try
                        {
                            hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                        }
                        catch
                        {
                            continue;
                        }
                        string blockId;
                        int slot;
                        if (hatch == null || !ReadHatchIdentity(hatch, out blockId, out slot))
                            continue;
                        // A hatch with no variant key is filed under the empty string, the same
                        // key UpdateAllocatedInDb and FixHatches use for it.
                        string variantKey = CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? "";
                        Dictionary<string, Dictionary<int, AllocatedHatch>> byVariant;
                        if (!result.TryGetValue(blockId, out byVariant))
                        {
                            byVariant = new Dictionary<string, Dictionary<int, AllocatedHatch>>(StringComparer.Ordinal);
                            result[blockId] = byVariant;
                        }
                        Dictionary<int, AllocatedHatch> bySlot;
                        if (!byVariant.TryGetValue(variantKey, out bySlot))
                        {
                            bySlot = new Dictionary<int, AllocatedHatch>();
                            byVariant[variantKey] = bySlot;
                        }
                        if (bySlot.ContainsKey(slot))
                            continue;

                        AllocatedHatch row = new AllocatedHatch { Slot = slot };
                        try
                        {
                            row.Pattern = hatch.PatternName;
                        }
                        catch
                        {
                        }
                        try
                        {
                            row.Scale = hatch.PatternScale;
                        }
                        catch
                        {
                        }
                        try
                        {
                            Color color = hatch.Color;
                            if (color != null && !color.IsByLayer && !color.IsByBlock)
                            {
                                // An index colour becomes its decimal index, such as "3". A true
                                // colour becomes "#RRGGBB", so R 34, G 139, B 34 gives "#228B22".
                                // ByLayer and ByBlock leave Color null.
                                row.Color = color.ColorMethod == ColorMethod.ByAci
                                    ? color.ColorIndex.ToString()
                                    : "#" + color.ColorValue.R.ToString("X2") + color.ColorValue.G.ToString("X2") + color.ColorValue.B.ToString("X2");
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            Transparency transparency = hatch.Transparency;
                            if (!transparency.IsByLayer && !transparency.IsByBlock)
                                row.Transparency = Math.Max(0, Math.Min(90, (int)Math.Round(100d - transparency.Alpha * 100d / 255d)));
                        }
                        catch
                        {
                        }
                        bySlot[slot] = row;
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Stored origins are in millimetres and are divided by millimetres per drawing unit.
        /// Example: OriginX 500 in a metre drawing (1000 mm per unit) gives 0.5. Errors leave the
        /// origin unchanged.
        /// </summary>
        private static void ApplyOrigin(Hatch h, AllocatedHatch ah, Database db)
        {
            if (h == null || ah == null)
                return;
            try
            {
                double mmPerUnit = ThumbnailService.MmPerUnitOf(db);
                h.Origin = new Point2d(ah.OriginX / mmPerUnit, ah.OriginY / mmPerUnit);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Zero or less sets ByLayer rather than fully opaque, and values above 90 are capped at
        /// 90. Alpha is round(255 × (100 − percent) / 100), so 25 % gives 191.25 rounded to 191.
        /// Errors leave the entity unchanged.
        /// </summary>
        internal static void ApplyTransparency(Entity e, int percent)
        {
            try
            {
                if (percent <= 0)
                {
                    e.Transparency = new Transparency(TransparencyMethod.ByLayer);
                    return;
                }
                if (percent > 90)
                    percent = 90;
                byte alpha = (byte)Math.Round(255d * (100 - percent) / 100d);
                e.Transparency = new Transparency(alpha);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the first string value as the item id and needs no H: slot, so it matches every
        /// stamped hatch, including those from StyleAndStamp and CreateAssociativeHatch. It returns
        /// false when that first value is empty or the record is missing.
        /// </summary>
        public static bool TryReadBlockId(DBObject o, out string blockId)
        {
            blockId = null;
            try
            {
                ResultBuffer rb = o.GetXDataForApplication(AppName);
                if (rb == null)
                    return false;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode == AsciiCode)
                    {
                        blockId = tv.Value as string;
                        return !string.IsNullOrEmpty(blockId);
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first string is the item id and the second (the name) is skipped. Each later string
        /// that is "H:" plus an integer sets the slot, so the last match wins. Example: "p1",
        /// "Oak", "S:L", "H:1" gives p1, slot 1 and true. Without any H: field, or with an
        /// unparsable one such as "H:x", it returns false. An empty id still counts as present.
        /// </summary>
        public static bool ReadHatchIdentity(DBObject o, out string blockId, out int slot)
        {
            blockId = null;
            slot = 0;
            bool hasSlot = false;
            try
            {
                ResultBuffer rb = o.GetXDataForApplication(AppName);
                if (rb == null)
                    return false;
                int position = 0;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != AsciiCode)
                        continue;
                    string s = tv.Value as string ?? "";
                    if (position == 0)
                    {
                        blockId = s;
                        position = 1;
                    }
                    else if (position == 1)
                    {
                        position = 2;
                    }
                    else
                    {
                        int parsed;
                        if (s.Length >= 3 && s[0] == 'H' && s[1] == ':' && int.TryParse(s.Substring(2), out parsed))
                        {
                            slot = parsed;
                            hasSlot = true;
                        }
                    }
                }
            }
            catch
            {
                blockId = null;
                return false;
            }
            return blockId != null & hasSlot;
        }

        /// <summary>
        /// Runs UpdateAllocatedInDb in a document transaction and flushes graphics only when
        /// something changed. It returns 0 whenever the pulse reports a cancel after the run,
        /// whatever count the pass reached.
        /// </summary>
        public static int UpdateAllocatedInDrawing(string blockId, string variantKey, List<AllocatedHatch> alloc, bool eraseUnallocated = true, ActPulse pulse = null)
        {
            if (string.IsNullOrEmpty(blockId) || alloc == null)
                return 0;
            int changed = 0;
            CommandBridge.RunInDocument((doc, tr) =>
            {
                changed = UpdateAllocatedInDb(doc.Database, tr, blockId, variantKey, alloc, eraseUnallocated, pulse);
                if (changed > 0)
                {
                    try
                    {
                        doc.TransactionManager.QueueForGraphicsFlush();
                    }
                    catch
                    {
                    }
                }
            });
            if (changed > 0)
            {
                try
                {
                    Document active = AcApp.DocumentManager.MdiActiveDocument;
                    if (active != null)
                    {
                        using (active.LockDocument())
                        {
                            active.TransactionManager.FlushGraphics();
                        }
                        active.Editor.UpdateScreen();
                    }
                    AcApp.UpdateScreen();
                }
                catch
                {
                }
            }
            if (pulse == null || !pulse.Cancelled)
                return changed;
            return 0;
        }

        /// <summary>
        /// Overload without progress reporting or cancellation.
        /// </summary>
        public static int RestylePlantHatches(string plantId, AllocatedHatch ah)
        {
            return RestylePlantHatches(plantId, ah, null);
        }

        /// <summary>
        /// Runs the restyle in a document transaction, then flushes graphics and updates the screen
        /// even when nothing changed. A cancelled pulse makes the result 0.
        /// </summary>
        public static int RestylePlantHatches(string plantId, AllocatedHatch ah, ActPulse pulse)
        {
            int changed = 0;
            CommandBridge.RunInDocument((doc, tr) =>
            {
                changed = RestylePlantHatchesInDb(doc.Database, tr, plantId, ah, pulse);
                try
                {
                    doc.TransactionManager.QueueForGraphicsFlush();
                }
                catch
                {
                }
                AcApp.UpdateScreen();
            });
            if (pulse == null || !pulse.Cancelled)
                return changed;
            return 0;
        }

        /// <summary>
        /// Overload for callers that already hold a transaction and need no progress reporting.
        /// </summary>
        public static int RestylePlantHatchesInDb(Database dbase, Transaction tr, string plantId, AllocatedHatch ah)
        {
            return RestylePlantHatchesInDb(dbase, tr, plantId, ah, null);
        }

        /// <summary>
        /// Restyles every hatch of the item, whatever its variant or slot, including ones with no
        /// H: field, to a single allocation row. The row's angle is applied as an absolute angle,
        /// not relative to the hatch. A hatch that throws is skipped and not counted. It returns 0
        /// for a null database, empty id, null row or empty pattern.
        /// </summary>
        public static int RestylePlantHatchesInDb(Database dbase, Transaction tr, string plantId, AllocatedHatch ah, ActPulse pulse)
        {
            if (dbase == null || string.IsNullOrEmpty(plantId) || ah == null || string.IsNullOrEmpty(ah.Pattern))
                return 0;
            try
            {
                HatchImporter.EnsureSupportPath();
            }
            catch
            {
            }
            try
            {
                Fault.Act("restyle › plant hatches → \"" + ah.Pattern + "\"");
            }
            catch
            {
            }
            int changed = 0;
            BlockTable table = (BlockTable)tr.GetObject(dbase.BlockTableId, OpenMode.ForRead);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            // Targets are collected before any write, so the pulse can report done out of a known
            // total.
            List<ObjectId> targets = new List<ObjectId>();
            foreach (ObjectId id in space)
            {
                Hatch hatch;
                try
                {
                    hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                }
                catch
                {
                    continue;
                }
                string blockId;
                if (hatch != null && TryReadBlockId(hatch, out blockId) && string.Equals(blockId, plantId, StringComparison.OrdinalIgnoreCase))
                    targets.Add(id);
            }
            int done = 0;
            using (HatchLook.Hold(dbase))
            {
                foreach (ObjectId id in targets)
                {
                    if (pulse != null)
                        pulse.Tick(++done, targets.Count);
                    try
                    {
                        Hatch hatch = (Hatch)tr.GetObject(id, OpenMode.ForWrite, false, true);
                        HatchLook.SetPattern(hatch, ah.Pattern, ah.Scale, ah.Angle * Math.PI / 180d);
                        HatchPaperLook.Apply(hatch, ah);
                        Color color = HatchImporter.SpecToColor(ah.Color);
                        if (color != null)
                        {
                            try
                            {
                                hatch.Color = color;
                            }
                            catch
                            {
                            }
                        }
                        ApplyTransparency(hatch, ah.Transparency);
                        ApplyOrigin(hatch, ah, dbase);
                        HatchLook.Evaluate(hatch, false);
                        changed++;
                    }
                    catch
                    {
                    }
                }
            }
            return changed;
        }

        public static string ApplyAllocationLook(Transaction tr, Database dbase, Hatch hw, string blockId, string variantKey)
        {
            return ApplyAllocationLook(tr, dbase, hw, blockId, variantKey, true);
        }

        /// <summary>
        /// Gives an existing hatch the look of its item's slot-0 row. The hatch keeps its current
        /// angle and origin; the origin is read before and written back after the paper look. It
        /// returns a description such as "the variant's Background Hatch AR-CONC at scale 2.5, 30 %
        /// transparent", or null when there is no row or the pattern cannot be set. fromSite
        /// chooses HatchLook.Evaluate or a plain EvaluateHatch whose errors are ignored.
        /// </summary>
        public static string ApplyAllocationLook(Transaction tr, Database dbase, Hatch hw, string blockId, string variantKey, bool fromSite)
        {
            if (hw == null || string.IsNullOrEmpty(blockId))
                return null;
            AllocatedHatch row = null;
            try
            {
                foreach (AllocatedHatch candidate in Db.GetBlockHatches(blockId, variantKey ?? ""))
                {
                    if (candidate.Slot == 0 && !string.IsNullOrEmpty(candidate.Pattern))
                    {
                        row = candidate;
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An error reading the rows is logged and then treated like no row, so the method
                // returns null with the hatch untouched.
                Fault.Note("HatchPlacer.ApplyAllocationLook — the allocation could not be read", ex);
            }
            if (row == null)
                return null;
            try
            {
                if (!hw.IsWriteEnabled)
                    hw.UpgradeOpen();
            }
            catch
            {
            }
            double angle = 0d;
            try
            {
                angle = hw.PatternAngle;
            }
            catch
            {
            }
            Point2d origin = hw.Origin;
            if (!HatchLook.SetPattern(hw, default(HatchPatternType?), row.Pattern, row.Scale, angle, fromSite))
                return null;
            HatchPaperLook.Apply(hw, row);
            try
            {
                hw.Origin = origin;
            }
            catch
            {
            }
            Color color = HatchImporter.SpecToColor(row.Color);
            if (color != null)
            {
                try
                {
                    hw.Color = color;
                }
                catch
                {
                }
            }
            ApplyTransparency(hw, row.Transparency);
            if (fromSite)
            {
                HatchLook.Evaluate(hw, false);
            }
            else
            {
                try
                {
                    hw.EvaluateHatch(false);
                }
                catch
                {
                }
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "the variant's Background Hatch " + row.Pattern + " at scale " + row.Scale.ToString("0.####", inv)
                   + (row.Transparency > 0 ? ", " + row.Transparency.ToString() + " % transparent" : "");
        }

        /// <summary>
        /// Brings the hatches of one item and variant in line with its allocation rows. Only rows
        /// for slots 0–2 with a pattern are used, and a later row for the same slot replaces an
        /// earlier one. Hatches are matched by id (case-insensitive) and exact variant key, with
        /// null treated as empty. They are restyled, erased or kept, and the method returns styled
        /// plus erased. Example: rows for slots 0 and 1 and hatches in slots 0, 1 and 2 give 2
        /// restyled, plus slot 2 erased (3), or kept with KeptSlots {2}.
        /// </summary>
        public static int UpdateAllocatedInDb(Database dbase, Transaction tr, string blockId, string variantKey, List<AllocatedHatch> alloc, bool eraseUnallocated = true, ActPulse pulse = null)
        {
            // The counters are reset before the argument checks, so even a rejected call leaves
            // them at zero.
            KeptUnallocated = 0;
            KeptSlots.Clear();
            if (dbase == null || string.IsNullOrEmpty(blockId) || alloc == null)
                return 0;
            if (alloc.Count == 0)
                return 0;
            string key = variantKey ?? "";
            Dictionary<int, AllocatedHatch> bySlot = new Dictionary<int, AllocatedHatch>();
            foreach (AllocatedHatch row in alloc)
            {
                if (row.Slot <= 2 && !string.IsNullOrEmpty(row.Pattern))
                    bySlot[row.Slot] = row;
            }
            if (bySlot.Count == 0)
                return 0;

            int changed = 0;
            BlockTable table = (BlockTable)tr.GetObject(dbase.BlockTableId, OpenMode.ForRead);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            EnsureRegApp(dbase, tr);
            List<ObjectId> toErase = new List<ObjectId>();
            List<KeyValuePair<ObjectId, AllocatedHatch>> toStyle = new List<KeyValuePair<ObjectId, AllocatedHatch>>();
            // Model space is only read during the scan. Writes wait until the lists are complete,
            // which lets the pulse report done out of a known total.
            foreach (ObjectId id in space)
            {
                Hatch hatch;
                try
                {
                    hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                }
                catch
                {
                    continue;
                }
                string hatchBlockId;
                int slot;
                if (hatch == null || !ReadHatchIdentity(hatch, out hatchBlockId, out slot) || !string.Equals(hatchBlockId, blockId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.Equals(CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? "", key, StringComparison.Ordinal))
                    continue;
                AllocatedHatch row;
                if (bySlot.TryGetValue(slot, out row))
                {
                    toStyle.Add(new KeyValuePair<ObjectId, AllocatedHatch>(id, row));
                }
                else if (eraseUnallocated)
                {
                    toErase.Add(id);
                }
                else
                {
                    KeptUnallocated++;
                    KeptSlots.Add(slot);
                }
            }

            int done = 0;
            foreach (KeyValuePair<ObjectId, AllocatedHatch> pair in toStyle)
            {
                ObjectId id = pair.Key;
                AllocatedHatch row = pair.Value;
                if (pulse != null)
                    pulse.Tick(++done, toStyle.Count);
                Hatch hatch = (Hatch)tr.GetObject(id, OpenMode.ForWrite, false, true);
                double mmPerUnit = ThumbnailService.MmPerUnitOf(dbase);
                // When KeepsItsTile accepts the row's pattern, scale, angle in radians and origin
                // in drawing units, only colour and transparency are written and the pattern
                // geometry is left as it is. Otherwise the pattern, paper look, colour,
                // transparency and origin are all reapplied and the hatch is evaluated again.
                if (LayHatch.KeepsItsTile(tr, dbase, hatch, row.Slot, row.Pattern, row.Scale, row.Angle * Math.PI / 180d, row.OriginX / mmPerUnit, row.OriginY / mmPerUnit))
                {
                    Color color = HatchImporter.SpecToColor(row.Color);
                    if (color != null)
                    {
                        try
                        {
                            hatch.Color = color;
                        }
                        catch
                        {
                        }
                    }
                    ApplyTransparency(hatch, row.Transparency);
                    changed++;
                }
                else
                {
                    HatchLook.SetPattern(hatch, row.Pattern, row.Scale, row.Angle * Math.PI / 180d);
                    HatchPaperLook.Apply(hatch, row);
                    Color color = HatchImporter.SpecToColor(row.Color);
                    if (color != null)
                    {
                        try
                        {
                            hatch.Color = color;
                        }
                        catch
                        {
                        }
                    }
                    ApplyTransparency(hatch, row.Transparency);
                    ApplyOrigin(hatch, row, dbase);
                    HatchLook.Evaluate(hatch, false);
                    changed++;
                }
            }

            // Erasing comes after styling. Each erased hatch adds to the returned count, and one
            // that fails to erase is skipped.
            foreach (ObjectId id in toErase)
            {
                try
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                    if (ent != null)
                    {
                        ent.Erase();
                        changed++;
                    }
                }
                catch
                {
                }
            }
            return changed;
        }

        /// <summary>
        /// Overload that fixes every item and variant and removes slot-2 debris.
        /// </summary>
        public static void FixHatches(Action<int, int, int, int> onDone = null)
        {
            FixHatches(null, null, onDone, true);
        }

        /// <summary>
        /// Repairs stamped hatches area by area. Hatches sharing an item, a variant and an extents
        /// centre rounded to 0.1 unit are treated as one area. Each area with allocation rows loses
        /// slot-2 debris when a base slot exists, has every slot with a row restyled, and gets
        /// missing slots 0 and 1 rebuilt beside its base. onDone receives restyled, rebuilt,
        /// removed and the number of distinct item and variant pairs with no rows. A failure prints
        /// a message and still reports the counts reached.
        /// </summary>
        public static void FixHatches(string onlyBlockId, string onlyVariantKey, Action<int, int, int, int> onDone = null, bool removeDebris = true)
        {
            Document active = AcApp.DocumentManager.MdiActiveDocument;
            if (active == null)
            {
                AcApp.ShowAlertDialog("Open a drawing first.");
                if (onDone != null)
                    onDone(0, 0, 0, 0);
                return;
            }
            int restyled = 0;
            int rebuilt = 0;
            int removed = 0;
            HashSet<string> unknown = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                CommandBridge.RunInDocument((doc, tr) =>
                {
                    Database db = doc.Database;
                    BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite, false, true);
                    EnsureRegApp(db, tr);

                    Dictionary<string, HGroup> groups = new Dictionary<string, HGroup>();
                    foreach (ObjectId id in space)
                    {
                        Hatch hatch;
                        try
                        {
                            hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                        }
                        catch
                        {
                            continue;
                        }
                        string blockId;
                        int slot;
                        if (hatch == null || !ReadHatchIdentity(hatch, out blockId, out slot))
                            continue;
                        double centerX, centerY;
                        try
                        {
                            Extents3d ext;
                            // A hatch without usable extents cannot be placed in an area and is
                            // skipped entirely.
                            if (!SafeExtents.TryGet(hatch, out ext))
                                throw new InvalidOperationException("extents");
                            centerX = (ext.MinPoint.X + ext.MaxPoint.X) / 2d;
                            centerY = (ext.MinPoint.Y + ext.MaxPoint.Y) / 2d;
                        }
                        catch
                        {
                            continue;
                        }
                        string variantKey = CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? "";
                        // Example: centres (12.34, 5.01) and (12.31, 4.96) both round to 12.3 and
                        // 5, so their hatches join one group. A later hatch with the same slot in
                        // that group replaces the earlier entry in Slots.
                        string groupKey = blockId + "|" + variantKey + "|" + Math.Round(centerX, 1).ToString() + "|" + Math.Round(centerY, 1).ToString();
                        HGroup group;
                        if (!groups.TryGetValue(groupKey, out group))
                        {
                            group = new HGroup { BlockId = blockId, VariantKey = variantKey };
                            groups[groupKey] = group;
                        }
                        group.Slots[slot] = id;
                    }

                    Dictionary<string, Dictionary<int, AllocatedHatch>> cache = new Dictionary<string, Dictionary<int, AllocatedHatch>>();
                    // Rows are read once per item and variant and cached under a key joined by a
                    // NUL character. Only slots 0–2 with a pattern are kept, and a missing stored
                    // list gives an empty map.
                    Func<string, string, Dictionary<int, AllocatedHatch>> allocationOf = (bid, vk) =>
                    {
                        string cacheKey = bid + "\0" + vk;
                        Dictionary<int, AllocatedHatch> rows;
                        if (cache.TryGetValue(cacheKey, out rows))
                            return rows;
                        rows = new Dictionary<int, AllocatedHatch>();
                        List<AllocatedHatch> stored = Db.GetBlockHatches(bid, vk);
                        if (stored != null)
                        {
                            foreach (AllocatedHatch row in stored)
                            {
                                if (row.Slot <= 2 && !string.IsNullOrEmpty(row.Pattern))
                                    rows[row.Slot] = row;
                            }
                        }
                        cache[cacheKey] = rows;
                        return rows;
                    };

                    foreach (HGroup group in groups.Values)
                    {
                        if (onlyBlockId != null && !string.Equals(group.BlockId, onlyBlockId, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (onlyVariantKey != null && !string.Equals(group.VariantKey ?? "", onlyVariantKey, StringComparison.Ordinal))
                            continue;
                        Dictionary<int, AllocatedHatch> allocation = allocationOf(group.BlockId, group.VariantKey);
                        // Areas whose item and variant have no rows are recorded as unknown and
                        // left untouched.
                        if (allocation.Count == 0)
                        {
                            unknown.Add(group.BlockId + "|" + group.VariantKey);
                            continue;
                        }

                        bool hasBase = false;
                        foreach (int slot in group.Slots.Keys)
                        {
                            if (slot <= 1)
                            {
                                hasBase = true;
                                break;
                            }
                        }
                        // & binds tighter than &&, so the test reads (removeDebris and hasBase)
                        // and slot 2 present. Slot 2 is dropped from the group even if its erase
                        // fails, so it is not restyled below.
                        if (removeDebris & hasBase && group.Slots.ContainsKey(2))
                        {
                            try
                            {
                                Entity debris = tr.GetObject(group.Slots[2], OpenMode.ForWrite, false, true) as Entity;
                                if (debris != null)
                                {
                                    debris.Erase();
                                    removed++;
                                }
                            }
                            catch
                            {
                            }
                            group.Slots.Remove(2);
                        }

                        foreach (KeyValuePair<int, ObjectId> entry in group.Slots)
                        {
                            AllocatedHatch row;
                            if (!allocation.TryGetValue(entry.Key, out row))
                                continue;
                            Hatch hatch = tr.GetObject(entry.Value, OpenMode.ForWrite, false, true) as Hatch;
                            if (hatch == null)
                                continue;
                            double mmPerUnit = ThumbnailService.MmPerUnitOf(db);
                            LayRecord lay;
                            // A laid hatch that keeps its tile at its recorded angle gets only
                            // colour and transparency. Every other hatch gets the row's pattern at
                            // its current angle, so its rotation survives, along with paper look,
                            // origin and evaluation.
                            if (LayHatch.IsLaid(hatch, out lay) && LayHatch.KeepsItsTile(tr, db, hatch, entry.Key, row.Pattern, row.Scale, lay.H1Angle, row.OriginX / mmPerUnit, row.OriginY / mmPerUnit))
                            {
                                Color color = HatchImporter.SpecToColor(row.Color);
                                if (color != null)
                                {
                                    try
                                    {
                                        hatch.Color = color;
                                    }
                                    catch
                                    {
                                    }
                                }
                                ApplyTransparency(hatch, row.Transparency);
                                restyled++;
                            }
                            else
                            {
                                double angle = 0d;
                                try
                                {
                                    angle = hatch.PatternAngle;
                                }
                                catch
                                {
                                }
                                HatchLook.SetPattern(hatch, row.Pattern, row.Scale, angle);
                                HatchPaperLook.Apply(hatch, row);
                                Color color = HatchImporter.SpecToColor(row.Color);
                                if (color != null)
                                {
                                    try
                                    {
                                        hatch.Color = color;
                                    }
                                    catch
                                    {
                                    }
                                }
                                ApplyTransparency(hatch, row.Transparency);
                                ApplyOrigin(hatch, row, db);
                                HatchLook.Evaluate(hatch, false);
                                restyled++;
                            }
                        }

                        // The base is the first slot-0 or slot-1 entry that has a row. Without
                        // one, no missing slot can be rebuilt for this area.
                        int baseSlot = -1;
                        ObjectId baseId = ObjectId.Null;
                        foreach (KeyValuePair<int, ObjectId> entry in group.Slots)
                        {
                            if (entry.Key <= 1 && allocation.ContainsKey(entry.Key))
                            {
                                baseSlot = entry.Key;
                                baseId = entry.Value;
                                break;
                            }
                        }
                        if (baseSlot < 0)
                            continue;
                        Hatch baseHatch = tr.GetObject(baseId, OpenMode.ForRead) as Hatch;
                        if (baseHatch == null)
                            continue;
                        double baseAngle = 0d;
                        try
                        {
                            baseAngle = baseHatch.PatternAngle;
                        }
                        catch
                        {
                        }
                        LayRecord baseLay;
                        if (LayHatch.IsLaid(baseHatch, out baseLay))
                            baseAngle = baseLay.H1Angle;
                        // turn is the base's actual angle minus its allocated angle in radians, so
                        // rebuilt slots keep the same rotation relative to their own rows.
                        // Example: base allocated 0° but drawn at 30° gives a turn of 0.524, and a
                        // missing slot allocated 45° is drawn at 1.309 rad (75°). A laid base uses
                        // its recorded angle instead.
                        double turn = baseAngle - allocation[baseSlot].Angle * Math.PI / 180d;
                        ResultBuffer baseXData = baseHatch.XData;
                        bool bottomLaid = false;
                        ObjectId bottomId;
                        if (group.Slots.TryGetValue(0, out bottomId))
                        {
                            Hatch bottom = tr.GetObject(bottomId, OpenMode.ForRead) as Hatch;
                            LayRecord bottomLay;
                            bottomLaid = bottom != null && LayHatch.IsLaid(bottom, out bottomLay);
                        }

                        foreach (KeyValuePair<int, AllocatedHatch> wanted in allocation)
                        {
                            // Slot 1 is not rebuilt over a laid slot 0. Slots above 1 are never
                            // rebuilt, and slots already present are left as they are.
                            if (bottomLaid && wanted.Key == 1)
                                continue;
                            if (wanted.Key > 1 || group.Slots.ContainsKey(wanted.Key))
                                continue;
                            AllocatedHatch row = wanted.Value;
                            ResultBuffer xdata = null;
                            try
                            {
                                // The new slot's record is the base's record with its H: field set
                                // to the wanted slot. A base without extended data makes nothing.
                                xdata = baseXData != null ? WithSlot(baseXData, wanted.Key) : null;
                            }
                            catch
                            {
                                xdata = null;
                            }
                            if (xdata == null)
                                continue;
                            // Returns a hatch tied to the base's boundaries when possible, or
                            // otherwise a copy of the base.
                            Hatch made = NewSlotBeside(tr, db, space, baseHatch);
                            if (made == null)
                                continue;
                            HatchLook.SetPattern(made, row.Pattern, row.Scale, turn + row.Angle * Math.PI / 180d);
                            HatchPaperLook.Apply(made, row);
                            Color color = HatchImporter.SpecToColor(row.Color);
                            if (color != null)
                            {
                                try
                                {
                                    made.Color = color;
                                }
                                catch
                                {
                                }
                            }
                            ApplyTransparency(made, row.Transparency);
                            ApplyOrigin(made, row, db);
                            try
                            {
                                made.XData = xdata;
                            }
                            catch
                            {
                            }
                            // The new hatch starts from the base's data, so LayHatch.Clear runs on
                            // it before evaluation.
                            LayHatch.Clear(made);
                            HatchLook.Evaluate(made, false);
                            rebuilt++;
                        }
                    }
                });
            }
            catch (System.Exception ex)
            {
                try
                {
                    active.Editor.WriteMessage("\n" + Brand.LinePrefix + " Fix hatches failed: {0}\n", ex.Message);
                }
                catch
                {
                }
            }
            if (onDone != null)
            {
                try
                {
                    onDone(restyled, rebuilt, removed, unknown.Count);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Rebuilds slot 1 (the top hatch) beside h1 from the stored rows. The angle comes from
        /// PlanHatchLooks.TopAng, given h1's angle, whether a slot-0 row exists, that row's angle
        /// and the top row's angle. It returns a note such as "ANSI37 at scale 1.5", or null when
        /// there is no top row, h1 has no extended data, or anything throws; a throw is also
        /// logged.
        /// </summary>
        public static string RebuildTopHatch(Transaction tr, Database db, Hatch h1, string blockId, string variantKey)
        {
            try
            {
                AllocatedHatch bottom = null;
                AllocatedHatch top = null;
                List<AllocatedHatch> rows = Db.GetBlockHatches(blockId, variantKey ?? "");
                if (rows != null)
                {
                    foreach (AllocatedHatch row in rows)
                    {
                        if (row == null || string.IsNullOrEmpty(row.Pattern))
                            continue;
                        if (row.Slot == 0)
                            bottom = row;
                        else if (row.Slot == 1)
                            top = row;
                    }
                }
                if (top == null || h1 == null || h1.XData == null)
                    return null;
                ResultBuffer xdata;
                try
                {
                    xdata = WithSlot(h1.XData, 1);
                }
                catch
                {
                    return null;
                }
                if (xdata == null)
                    return null;
                // Model space is opened for write here, because the caller's transaction may only
                // hold it for read.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Hatch made = NewSlotBeside(tr, db, space, h1);
                if (made == null)
                    return null;
                HatchLook.SetPattern(made, top.Pattern, top.Scale,
                    LandscapeSuite.Core.Laying.PlanHatchLooks.TopAng(h1.PatternAngle, bottom != null, bottom != null ? bottom.Angle : 0d, top.Angle));
                HatchPaperLook.Apply(made, top);
                Color color = HatchImporter.SpecToColor(top.Color);
                if (color != null)
                {
                    try
                    {
                        made.Color = color;
                    }
                    catch
                    {
                    }
                }
                ApplyTransparency(made, top.Transparency);
                ApplyOrigin(made, top, db);
                try
                {
                    made.XData = xdata;
                }
                catch
                {
                }
                LayHatch.Clear(made);
                HatchLook.Evaluate(made, false);
                return top.Pattern + " at scale " + top.Scale.ToString("0.####", CultureInfo.InvariantCulture);
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.RebuildTopHatch — Back to Hatch left the area without its Overlay Hatch; Fix hatches builds it", ex);
                return null;
            }
        }

        /// <summary>
        /// Tries TieBeside first. When it declines or fails, a Clone of the first hatch is appended
        /// to the given space. A null argument or a failed clone gives null.
        /// </summary>
        public static Hatch NewSlotBeside(Transaction tr, Database db, BlockTableRecord space, Hatch first)
        {
            if (tr == null || db == null || space == null || first == null)
                return null;
            Hatch tied = TieBeside(tr, db, space, first);
            if (tied != null)
                return tied;
            Hatch copy;
            try
            {
                copy = first.Clone() as Hatch;
            }
            catch
            {
                return null;
            }
            if (copy == null)
                return null;
            space.AppendEntity(copy);
            tr.AddNewlyCreatedDBObject(copy, true);
            return copy;
        }

        /// <summary>
        /// Makes an associative twin only when the first hatch is associative and has loops. A loop
        /// counts as broken when it has no associated ids or any id is null, erased or from another
        /// database, and its count is passed as 0. SlotTie.Decide then picks. On a failure the
        /// half-built hatch is erased and null is returned, so NewSlotBeside falls back to a copy.
        /// </summary>
        private static Hatch TieBeside(Transaction tr, Database db, BlockTableRecord space, Hatch first)
        {
            bool associative = false;
            int loopCount = 0;
            try
            {
                associative = first.Associative;
                loopCount = first.NumberOfLoops;
            }
            catch
            {
                return null;
            }
            if (!associative || loopCount <= 0)
                return null;

            List<ObjectIdCollection> loopIds = new List<ObjectIdCollection>();
            List<int> loopCounts = new List<int>();
            List<int> loopTypes = new List<int>();
            for (int i = 0; i < loopCount; i++)
            {
                ObjectIdCollection associated = null;
                try
                {
                    associated = first.GetAssociatedObjectIdsAt(i);
                }
                catch
                {
                    associated = null;
                }
                ObjectIdCollection kept = new ObjectIdCollection();
                bool broken = associated == null || associated.Count == 0;
                if (!broken)
                {
                    foreach (ObjectId id in associated)
                    {
                        if (id.IsNull || id.IsErased || id.Database != db)
                        {
                            broken = true;
                            break;
                        }
                        kept.Add(id);
                    }
                }
                loopIds.Add(kept);
                loopCounts.Add(broken ? 0 : kept.Count);
                int loopType = 0;
                try
                {
                    loopType = (int)first.LoopTypeAt(i);
                }
                catch
                {
                    loopType = 0;
                }
                loopTypes.Add(loopType);
            }
            if (SlotTie.Decide(true, loopCounts) != SlotTie.Way.Tie)
                return null;

            Hatch made = null;
            try
            {
                // Each boundary object is opened for write before the loops are appended, which an
                // associative hatch needs to attach itself to its boundaries.
                foreach (ObjectIdCollection ids in loopIds)
                {
                    foreach (ObjectId id in ids)
                        tr.GetObject(id, OpenMode.ForWrite);
                }
                made = new Hatch();
                space.AppendEntity(made);
                tr.AddNewlyCreatedDBObject(made, true);
                made.SetDatabaseDefaults(db);
                try
                {
                    made.Layer = first.Layer;
                }
                catch
                {
                }
                try
                {
                    made.Color = first.Color;
                }
                catch
                {
                }
                try
                {
                    made.Transparency = first.Transparency;
                }
                catch
                {
                }
                try
                {
                    made.Normal = first.Normal;
                    made.Elevation = first.Elevation;
                }
                catch
                {
                }
                try
                {
                    made.HatchStyle = first.HatchStyle;
                }
                catch
                {
                }
                bool patternSet = false;
                try
                {
                    patternSet = HatchLook.SetPattern(made, first.PatternType, first.PatternName, first.PatternScale, first.PatternAngle);
                }
                catch
                {
                    patternSet = false;
                }
                // A pattern that cannot be copied leaves the twin SOLID instead of patternless.
                if (!patternSet)
                    HatchLook.SetPattern(made, "SOLID", 0d, null);
                try
                {
                    made.Origin = first.Origin;
                }
                catch
                {
                }
                // Associative is set before any loop is appended, so loops given as object ids
                // become associated with their boundaries.
                made.Associative = true;
                for (int i = 0; i < loopIds.Count; i++)
                    made.AppendLoop(SlotTie.IsOuter(loopTypes, i) ? HatchLoopTypes.Outermost : HatchLoopTypes.Default, loopIds[i]);
                made.EvaluateHatch(false);
                try
                {
                    // The first hatch's extended data is copied unchanged. Callers such as
                    // FixHatches and RebuildTopHatch then overwrite it with their own slot record.
                    ResultBuffer xdata = first.XData;
                    if (xdata != null)
                        made.XData = xdata;
                }
                catch
                {
                }
                HatchTagLog.Line("slot beside " + first.Handle.ToString() + " › " + made.Handle.ToString() + " tied to its " + loopIds.Count.ToString() + " loop(s)");
                return made;
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.NewSlotBeside — the new slot hatch could not be tied to the area's outline: made as a copy (it will not follow a stretch)", ex);
                try
                {
                    if (made != null && !made.IsErased)
                        made.Erase();
                }
                catch
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Copies every value and replaces each string starting with "H:" by "H:" plus the slot,
        /// appending one when none was found. Example: "p1", "Oak", "H:0", "J:x" with slot 1 gives
        /// "p1", "Oak", "H:1", "J:x". A bare "H:" also matches here, although ReadHatchIdentity
        /// needs at least three characters.
        /// </summary>
        private static ResultBuffer WithSlot(ResultBuffer src, int slot)
        {
            ResultBuffer result = new ResultBuffer();
            bool replaced = false;
            foreach (TypedValue tv in src)
            {
                if (tv.TypeCode == AsciiCode)
                {
                    string s = tv.Value as string ?? "";
                    if (s.Length >= 2 && s[0] == 'H' && s[1] == ':')
                    {
                        result.Add(new TypedValue(AsciiCode, "H:" + slot.ToString()));
                        replaced = true;
                        continue;
                    }
                }
                result.Add(tv);
            }
            if (!replaced)
                result.Add(new TypedValue(AsciiCode, "H:" + slot.ToString()));
            return result;
        }

        /// <summary>
        /// All or nothing: if any loop cannot be read, the list is emptied and false is returned. A
        /// hatch with no loops also gives false.
        /// </summary>
        public static bool ExtractLoops(Hatch h, out List<LoopCopy> loops)
        {
            loops = new List<LoopCopy>();
            try
            {
                int count = h.NumberOfLoops;
                if (count == 0)
                    return false;
                for (int i = 0; i < count; i++)
                {
                    HatchLoop loop = h.GetLoopAt(i);
                    Point2dCollection pts;
                    DoubleCollection bulges;
                    if (!ReadLoop(loop, out pts, out bulges))
                    {
                        loops = new List<LoopCopy>();
                        return false;
                    }
                    HatchLoopTypes type = HatchLoopTypes.Default;
                    try
                    {
                        type = loop.LoopType;
                    }
                    catch
                    {
                    }
                    loops.Add(new LoopCopy { Pts = pts, Bulges = bulges, Type = CopyType(type, count) });
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.ExtractLoops — a loop could not be read", ex);
            }
            loops = new List<LoopCopy>();
            return false;
        }

        /// <summary>
        /// A single loop always becomes External. Otherwise the External flag wins over Outermost
        /// and anything else becomes Default, dropping all other flags, which lets LoopCopy.IsOuter
        /// compare by equality.
        /// </summary>
        private static HatchLoopTypes CopyType(HatchLoopTypes t, int loopCount)
        {
            if (loopCount == 1)
                return HatchLoopTypes.External;
            if ((t & HatchLoopTypes.External) != 0)
                return HatchLoopTypes.External;
            if ((t & HatchLoopTypes.Outermost) != 0)
                return HatchLoopTypes.Outermost;
            return HatchLoopTypes.Default;
        }

        /// <summary>
        /// Polyline loops are copied vertex by vertex with their bulges. Curve loops are sampled
        /// with 24 points per curve and zero bulges, so an arc becomes straight chords. Sampled
        /// loops need at least 3 points, and one curve that cannot be sampled fails the whole loop
        /// instead of keeping part of the outline.
        /// </summary>
        private static bool ReadLoop(HatchLoop loop, out Point2dCollection pts, out DoubleCollection bulges)
        {
            pts = new Point2dCollection();
            bulges = new DoubleCollection();
            try
            {
                if (loop.Polyline != null && loop.Polyline.Count >= 2)
                {
                    foreach (BulgeVertex vertex in loop.Polyline)
                    {
                        pts.Add(vertex.Vertex);
                        bulges.Add(vertex.Bulge);
                    }
                    return true;
                }
                if (loop.Curves != null)
                {
                    foreach (Curve2d curve in loop.Curves)
                    {
                        bool sampled = false;
                        try
                        {
                            foreach (Point2d p in curve.GetSamplePoints(24))
                            {
                                pts.Add(new Point2d(p.X, p.Y));
                                bulges.Add(0d);
                            }
                            sampled = true;
                        }
                        catch (System.Exception ex)
                        {
                            Fault.Note("HatchPlacer.ReadLoop — a boundary curve could not be sampled; the replace was refused rather than built on a part-read outline", ex);
                        }
                        if (!sampled)
                        {
                            pts = new Point2dCollection();
                            bulges = new DoubleCollection();
                            return false;
                        }
                    }
                    return pts.Count >= 3;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.ReadLoop — the loop could not be read", ex);
            }
            pts = new Point2dCollection();
            bulges = new DoubleCollection();
            return false;
        }

        /// <summary>
        /// Hatches the given boundaries as one Outermost associative loop. Each boundary is opened
        /// for write first, and one that cannot be gives ObjectId.Null. A pattern that cannot be
        /// set erases the new hatch and returns Null. The stamp holds only the id and name, with no
        /// H: slot, and is written only when plantId is not null.
        /// </summary>
        public static ObjectId CreateAssociativeHatch(Transaction tr, BlockTableRecord ms, Database db, CategorySymbol sym, ObjectIdCollection boundaryIds, string layer, string plantId, string plantName)
        {
            if (boundaryIds == null || boundaryIds.Count == 0)
                return ObjectId.Null;
            try
            {
                foreach (ObjectId id in boundaryIds)
                {
                    try
                    {
                        tr.GetObject(id, OpenMode.ForRead).UpgradeOpen();
                    }
                    catch
                    {
                        return ObjectId.Null;
                    }
                }
                EnsureRegApp(db, tr);
                Hatch hatch = new Hatch();
                ms.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                hatch.SetDatabaseDefaults();
                if (!string.IsNullOrEmpty(layer))
                {
                    try
                    {
                        LayerState.Ensure(db, tr, layer, 0);
                        hatch.Layer = layer;
                    }
                    catch
                    {
                    }
                }
                Color color = HatchImporter.SpecToColor(sym.HatchColor);
                if (color != null)
                    hatch.Color = color;
                if (!HatchLook.SetPattern(hatch, sym.HatchPattern, sym.HatchScale, sym.HatchAngle * Math.PI / 180d))
                {
                    try
                    {
                        hatch.Erase();
                    }
                    catch
                    {
                    }
                    return ObjectId.Null;
                }
                hatch.Associative = true;
                hatch.AppendLoop(HatchLoopTypes.Outermost, boundaryIds);
                HatchLook.Evaluate(hatch, false);
                if (plantId != null)
                {
                    hatch.XData = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                        new TypedValue(AsciiCode, plantId),
                        new TypedValue(AsciiCode, plantName ?? ""));
                }
                return hatch.ObjectId;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Builds a non-associative hatch from copied loops, taking the old hatch's normal,
        /// elevation and hatch style. It returns Null for any loop with fewer than 2 points, for a
        /// pattern that cannot be set, or for loops that cannot be built; the last two also erase
        /// the new hatch.
        /// </summary>
        public static ObjectId CreateHatchLike(Transaction tr, BlockTableRecord ms, Database db, CategorySymbol sym, Hatch old, List<LoopCopy> loops, string layer, string plantId, string plantName)
        {
            if (old == null || loops == null || loops.Count == 0)
                return ObjectId.Null;
            foreach (LoopCopy loop in loops)
            {
                if (loop == null || loop.Pts == null || loop.Pts.Count < 2)
                    return ObjectId.Null;
            }
            Vector3d normal = Vector3d.ZAxis;
            double elevation = 0d;
            HatchStyle style = HatchStyle.Normal;
            try
            {
                normal = old.Normal;
                elevation = old.Elevation;
            }
            catch
            {
            }
            try
            {
                style = old.HatchStyle;
            }
            catch
            {
            }
            EnsureRegApp(db, tr);
            Hatch hatch = new Hatch();
            ms.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetDatabaseDefaults();
            if (!string.IsNullOrEmpty(layer))
            {
                try
                {
                    LayerState.Ensure(db, tr, layer, 0);
                    hatch.Layer = layer;
                }
                catch
                {
                }
            }
            Color color = HatchImporter.SpecToColor(sym.HatchColor);
            if (color != null)
                hatch.Color = color;
            try
            {
                hatch.Normal = normal;
                hatch.Elevation = elevation;
            }
            catch
            {
            }
            if (!HatchLook.SetPattern(hatch, sym.HatchPattern, sym.HatchScale, sym.HatchAngle * Math.PI / 180d))
            {
                try
                {
                    hatch.Erase();
                }
                catch
                {
                }
                return ObjectId.Null;
            }
            try
            {
                hatch.HatchStyle = style;
            }
            catch
            {
            }
            hatch.Associative = false;
            try
            {
                // Outer loops are appended first and inner loops after, whatever order
                // ExtractLoops read them in.
                foreach (LoopCopy loop in loops)
                {
                    if (loop.IsOuter)
                        hatch.AppendLoop(loop.Type, loop.Pts, loop.Bulges);
                }
                foreach (LoopCopy loop in loops)
                {
                    if (!loop.IsOuter)
                        hatch.AppendLoop(loop.Type, loop.Pts, loop.Bulges);
                }
                using (HatchLook.Site(hatch))
                {
                    hatch.EvaluateHatch(false);
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("HatchPlacer.CreateHatchLike — the loops could not be built", ex);
                try
                {
                    hatch.Erase();
                }
                catch
                {
                }
                return ObjectId.Null;
            }
            if (plantId != null)
            {
                hatch.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                    new TypedValue(AsciiCode, plantId),
                    new TypedValue(AsciiCode, plantName ?? ""));
            }
            return hatch.ObjectId;
        }

        /// <summary>
        /// Polylines are copied vertex by vertex with their bulges, and a bulge that cannot be read
        /// becomes 0. Other curves are sampled at 96 evenly spaced parameters from the start up to,
        /// but not including, the end parameter, which on a closed curve repeats the start. At
        /// least 3 points are needed, and any exception gives false.
        /// </summary>
        private static bool BuildLoop(Curve crv, out Point2dCollection pts, out DoubleCollection bulges)
        {
            pts = new Point2dCollection();
            bulges = new DoubleCollection();
            try
            {
                Polyline pline = crv as Polyline;
                if (pline != null && pline.NumberOfVertices >= 2)
                {
                    for (int i = 0; i < pline.NumberOfVertices; i++)
                    {
                        pts.Add(pline.GetPoint2dAt(i));
                        double bulge = 0d;
                        try
                        {
                            bulge = pline.GetBulgeAt(i);
                        }
                        catch
                        {
                        }
                        bulges.Add(bulge);
                    }
                    return true;
                }
                double start = crv.StartParam;
                double end = crv.EndParam;
                int segments = 96;
                for (int i = 0; i < segments; i++)
                {
                    Point3d p = crv.GetPointAtParameter(start + (end - start) * i / segments);
                    pts.Add(new Point2d(p.X, p.Y));
                    bulges.Add(0d);
                }
                return pts.Count >= 3;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The name must be registered before XData naming it can be assigned. The table is
        /// upgraded to write only when the name is missing, so repeated calls change nothing.
        /// </summary>
        internal static void EnsureRegApp(Database db, Transaction tr)
        {
            RegAppTable table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has(AppName))
                return;
            table.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord();
            record.Name = AppName;
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// One area's stamped hatches, keyed by slot; a later hatch with the same slot replaces the
        /// earlier one.
        /// </summary>
        private class HGroup
        {
            public string BlockId;
            public string VariantKey;
            public Dictionary<int, ObjectId> Slots = new Dictionary<int, ObjectId>();
        }

        /// <summary>
        /// A boundary loop copied as points with matching bulges (one bulge per point) plus its
        /// loop type, for rebuilding a hatch without its original boundaries.
        /// </summary>
        public sealed class LoopCopy
        {
            public Point2dCollection Pts;
            public DoubleCollection Bulges;
            public HatchLoopTypes Type;

            /// <summary>
            /// Compares by equality, so combined flags such as External with Polyline do not count
            /// as outer; CopyType only produces the plain values.
            /// </summary>
            public bool IsOuter
            {
                get { return Type == HatchLoopTypes.External || Type == HatchLoopTypes.Outermost; }
            }
        }

        /// <summary>
        /// Ok means styled and stamped. Missing means the hatch is gone, so it is neither counted
        /// nor erased. Failed means an exception occurred, which leads to one retry and then an
        /// erase.
        /// </summary>
        private enum Stamped
        {
            Ok = 0,
            Missing = 1,
            Failed = 2,
        }
    }
}
