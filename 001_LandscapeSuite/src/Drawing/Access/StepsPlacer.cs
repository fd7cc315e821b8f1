/*
 * Lays a flight of steps between two clicked levels, with a live preview and a ribbon tab for
 * adjusting where the flight stands, its width and its facing. Typed resolves the unit, the item
 * and the two clicks, then defines relay, which recomputes the spec, the up end and the fit from
 * shared local state. Tab presses and jig keywords change that state, call relay, and refresh the
 * tab and the preview. A fit that fails at the outset is refused before anything is shown. Only a
 * Lay outcome builds an AccessRecord and lays the steps in one drawing change. The finally block
 * hides the tab and drops the jig reference on every exit from the loop.
 */
namespace LandscapeSuite.Drawing.Access
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Input;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using LandscapeSuite.Core;
    using LandscapeSuite.Core.Access;
    using LandscapeSuite.Core.Lay;
    using LandscapeSuite.Core.Types;
    using LandscapeSuite.Drawing.CarParks;
    using LandscapeSuite.UI;
    using ACad = Autodesk.AutoCAD.ApplicationServices.Application;

    /// <summary>
    /// LSSTEPS — steps between two levels: two clicks, the item picked or not, and the fit offered in its
    /// own tab — where the flight stands, its width, and its facing. What the fit cannot hold is said, and
    /// a run that does not fit is refused before a step is made. The item is laid as the item.
    /// </summary>
    public static class StepsPlacer
    {
        /// <summary>
        /// This is the command name, used in every message and when taking the drawing lock.
        /// </summary>
        const string Cmd = "LSSTEPS";
        /// <summary>
        /// Facing is static, so the fixed-facing choice and its angle carry over from one LSSTEPS
        /// run to the next.
        /// </summary>
        public static readonly StepsTabFacts Facing = new StepsTabFacts();
        /// <summary>
        /// This points to the jig now running, so tab presses can poke it to redraw; it is null
        /// outside the loop.
        /// </summary>
        static AccessJig _jig;

        public static void Typed()
        {
            Document doc = ACad.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            if (DrawingLock.Refuse(Cmd)) { return; }
            string unit = ThumbnailService.UnitShortOf(db);
            if (unit == null) { AccessPlace.Say(ed, Cmd, "this drawing has no unit, and neither does the project — steps cannot be laid at true size in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit."); return; }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            Func<double, string> len = v => AccessPlace.Len(v, mmPerU, unit);
            // The steps' own item (pick one, or not).
            AccessPlace.Item item = AccessPlace.PickFirst(doc) ?? AccessPlace.Last("steps");
            if (item == null) { item = AccessPlace.Choose("steps", null, ed, Cmd); }
            if (item == null) { AccessPlace.Say(ed, Cmd, "no item picked — the steps will be their outline and lines only, not counted (Item at the next prompt picks one)."); }
            // TwoClicks may replace the item through ref. A null result means the user backed out,
            // so the command ends quietly.
            AccessPlace.Clicks c = AccessPlace.TwoClicks(doc, "steps", Cmd, mmPerU, unit, ref item);
            if (c == null) { return; }
            string why;
            // Any reason the numbers were resolved a particular way is said, but the run still
            // carries on.
            AccessNumbers numbers = AccessProfile.Resolve(out why);
            if (!string.IsNullOrEmpty(why)) { AccessPlace.Say(ed, Cmd, why + "."); }
            // This is a private ordinal copy of the item's values, so typed widths never alter the
            // item itself.
            Dictionary<string, string> vals = new Dictionary<string, string>(item == null ? new Dictionary<string, string>() : item.Vals, StringComparer.Ordinal);
                        // The typed width is in millimetres, and 0 means none was typed, so the
                        // variant's or profile's width applies.
                        double typedW = 0d;
            string where = "bottom";
            StepsSpec spec = null;
            StepsFit fit = null;
            // The drawing's own across, read once.
            double ucsX = 0d;
            try { ucsX = UcsPlace.RotationOfUcsX(UcsPlace.Ucs(ed)); } catch { }
            LayPt upB = c.B;
            // Relay must run after any change to width, where, facing or values. The tab, the
            // preview lambdas and the final record all read spec, upB and fit from here.
            Action relay = () =>
            {
                // A typed width overrides the values as a round-trip invariant string, so
                // StepsSpec.Of reads the exact number.
                if (typedW > 0) { vals["width"] = typedW.ToString("R", CultureInfo.InvariantCulture); }
                spec = StepsSpec.Of(vals, numbers);
                // The up end can differ from the second click when the facing is fixed; the up end
                // is what gets stored and drawn.
                upB = StepsTab.UpEnd(c.A, c.B, Facing.FacingFixed, Facing.FixedDeg, ucsX);
                fit = StepsEngine.Lay(new StepsInput { A = c.A, B = upB, ZA = c.LA.Mm, ZB = c.LB.Mm, Spec = spec, Where = where }, mm => len(mm));
            };
            relay();
            // A run that does not fit is refused here, before any tab or preview appears.
            if (!fit.Fits) { AccessPlace.Say(ed, Cmd, fit.Why + " — nothing laid."); return; }
            string note = spec.Said(len);
            if (note.Length > 0) { AccessPlace.Say(ed, Cmd, "the variant's: " + note + "."); }

            string levels = AccessPlace.Lv(c.LA.Mm, mmPerU, unit) + " -> " + AccessPlace.Lv(c.LB.Mm, mmPerU, unit);
            LayingTabHost host = new LayingTabHost
            {
                TabId = "LS_STEPS_TAB", Title = "Placing · Between Two Levels", KeyTip = "ST", ActKey = "StFinish", CancelKey = "StCancel"
            };
            // Fill rebuilds the tab's facts from the current fit and spec, so it has to follow
            // relay.
            Action fill = () =>
            {
                StepsTabFacts facts = new StepsTabFacts
                {
                    Name = item != null ? item.Words : "Steps (no item)", CodeLine = "Steps and Ramps",
                    Bottom = AccessPlace.Lv(c.LA.Mm, mmPerU, unit), Top = AccessPlace.Lv(c.LB.Mm, mmPerU, unit),
                    Climb = len(Math.Abs(c.LB.Mm - c.LA.Mm)),
                    Risers = fit.Risers + " × " + MadeUnits.Said(fit.RiserMm), Going = MadeUnits.Said(fit.GoingMm),
                    Width = (spec.W / mmPerU).ToString("0.###", CultureInfo.InvariantCulture),
                    Landings = fit.Landings > 0 ? fit.Landings + " × " + len(spec.Landing.Value) : "none",
                    Rails = fit.Rails.Count > 0 ? "rails " + (fit.Rails.Count == 2 ? "both sides" : "one side") : "no rails",
                    Where = where, FacingFixed = Facing.FacingFixed,
                    FixedDeg = Facing.FixedDeg,
                    Warning = fit.OverMm > 0.5 || fit.Why.Length > 0 ? fit.Why : null
                };
                host.Panels = StepsTab.Panels(facts, 0);
            };
            host.Press = (act, number, step) =>
            {
                try
                {
                    // The position of the act in StandsActs picks the "where" value.
                    int wh = Array.IndexOf(StepsTab.StandsActs, act);
                    if (wh >= 0) { where = StepsTab.WhereOf(wh); }
                    else if (act == "StWidth" && number != null && number.Value > 0) { typedW = number.Value * mmPerU; }
                    else if (act == StepsTab.FacingActs[0]) { Facing.FacingFixed = false; }
                    else if (act == StepsTab.FacingActs[2]) { Facing.FacingFixed = true; }
                    else if (act == "StDeg")
                    {
                        if (number != null) { Facing.FixedDeg = number.Value; }
                        else if (step != 0d) { Facing.FixedDeg = ((Facing.FixedDeg + step) % 360d + 360d) % 360d; }
                    }
                    else if (act == "StProps") { Answer("_Properties "); return; }
                    else if (act == "StFinish") { Answer(" "); return; }
                    else if (act == "StCancel") { Answer("" + (char)3 + (char)3); return; }
                    else { return; }
                    // After any change of state, the fit is recomputed, the tab is refilled and
                    // reshown, and the live jig is nudged to redraw.
                    relay();
                    fill();
                    LayingRibbon.Show(host);
                    if (_jig != null) { _jig.Poke(); }
                }
                catch (Exception ex) { Fault.Note("StepsPlacer — a press on the tab", ex); }
            };
            fill();
            LayingRibbon.ShowNow(host);

            try
            {
                AccessJig.Outcome o;
                // The Properties and Width keywords loop back to a fresh jig; any other outcome
                // leaves the loop.
                while (true)
                {
                fill();
                LayingRibbon.Show(host);
                // The lambdas read fit and upB when they are called, so each preview reflects the
                // latest relay.
                AccessJig jig = new AccessJig(ed, c.Z, mmPerU,
                    () => AccessDraw.Plan.From(fit, c.A, upB),
                    () => "Steps | " + fit.Risers + " risers | " + levels,
                    () =>
                    {
                        List<string> lines = new List<string>();
                        lines.Add(fit.Risers + " x " + MadeUnits.Said(fit.RiserMm) + " rise | " + MadeUnits.Said(fit.GoingMm) + " going | width " + len(spec.W) + (typedW > 0 ? " (typed)" : spec.Width.FromVariant ? " (variant)" : " (profile)"));
                        lines.Add(fit.FlightRisers.Count + " flight" + (fit.FlightRisers.Count == 1 ? "" : "s") + (fit.Landings > 0 ? ", " + fit.Landings + " landing" + (fit.Landings == 1 ? "" : "s") + " " + len(spec.Landing.Value) : "") + " | flight " + len(fit.LengthMm) + " of your path " + len((c.B - c.A).Length));
                        lines.Add("the flight stands " + StepsEngine.WhereWord(fit.Where));
                        lines.Add(fit.Rails.Count > 0 ? "rails " + (fit.Rails.Count == 2 ? "both sides" : "one side") + " " + len(fit.Rails[0]) : "no rails (rise under " + len(spec.RailsFrom) + ")");
                        if (fit.Why.Length > 0) { lines.Add(fit.Why); }
                        return lines;
                    },
                    "Click: lay them | Tab: where the flight stands | W Enter: width | P: Properties… | Esc",
                    () => fit.OverMm > 0.5, () => "Click or Enter to lay the steps (Tab: where they stand)", new[] { "Width", "Properties" });
                // Tab cycles where the flight stands and recomputes at once.
                jig.OnTab = () => { where = StepsEngine.NextWhere(where); relay(); };
                jig.NoHud = true;
                _jig = jig;
                o = jig.Run();
                if (o == AccessJig.Outcome.Keyword && jig.Keyword == "Properties")
                {
                    // When the properties close, the values are replaced with the item's values
                    // and the fit is recomputed. This also drops any width set earlier through the
                    // values.
                    AccessProps.Open(item, ed, Cmd, () => { vals.Clear(); foreach (KeyValuePair<string, string> kv in item.Vals) { vals[kv.Key] = kv.Value; } relay(); });
                }
                else if (o == AccessJig.Outcome.Keyword && jig.Keyword == "Width")
                {
                    PromptDistanceOptions wo = new PromptDistanceOptions("\nThe flight's width, in " + unit + " <" + len(spec.W) + ">: ");
                    // AllowNone lets Enter keep the current width; only an OK result changes it.
                    wo.AllowNegative = false; wo.AllowZero = false; wo.AllowNone = true;
                    PromptDoubleResult r = ed.GetDistance(wo);
                    if (r.Status == PromptStatus.OK) { typedW = r.Value * mmPerU; relay(); }
                }
                else { break; }
                }
                // Any outcome other than Lay, including Esc, ends the command with nothing laid.
                if (o != AccessJig.Outcome.Lay) { AccessPlace.Say(ed, Cmd, "nothing laid."); return; }

                // WidthMm records only a typed width, so it stays 0 when the width came from the
                // variant or profile.
                AccessRecord rec = new AccessRecord { Id = Guid.NewGuid().ToString(), Kind = "steps", Name = AccessDraw.NextName(db, "steps"), JobId = RampPlacer.JobId(), Drawing = System.IO.Path.GetFileName(doc.Name), MmPerUnit = mmPerU, Elev = c.Z, A = c.A, B = upB, ZA = c.LA.Mm, ZB = c.LB.Mm, FromA = c.LA.From, FromB = c.LB.From, WordA = c.LA.Word, WordB = c.LB.Word, Swapped = c.Swapped, FitKind = "steps", Where = fit.Where, WidthMm = typedW };
                if (item != null)
                {
                    rec.BlockId = item.BlockId;
                    rec.VariantKey = item.VariantKey; rec.VariantId = item.VariantId;
                    rec.ItemName = item.Words;
                    foreach (KeyValuePair<string, string> kv in item.Vals) { rec.Vals[kv.Key] = kv.Value; }
                }
                // The resolved numbers are snapshotted into the record alongside the fit's
                // results.
                rec.Snapshot(numbers);
                rec.RiseMm = Math.Abs(rec.ZB - rec.ZA);
                rec.WalkMm = fit.LengthMm;
                rec.AreaMm2 = fit.AreaMm2;
                rec.RailsMm = fit.RailsMm;
                rec.Flights = fit.FlightRisers.Count;
                rec.Risers = fit.Risers;
                rec.RiserMm = fit.RiserMm;
                rec.GoingMm = fit.GoingMm;
                rec.Groove = spec.GrooveWhere;
                rec.Words = fit.Words;
                AccessDraw.Plan plan = AccessDraw.Plan.From(fit, c.A, upB);
                RampPlacer.Label(plan, rec.Name + "  " + fit.Risers + " x " + fit.RiserMm.ToString("0.#", CultureInfo.InvariantCulture) + "  UP");

                List<string> warns;
                // A refused lay keeps nothing and reports that; the warnings are said only after a
                // successful lay.
                bool laid = AccessDraw.Lay(doc, rec, plan, item, mmPerU, c.Z, Cmd, out warns);
                if (!laid)
                {
                    AccessPlace.Say(ed, Cmd, "the steps were not laid — the drawing refused the change (nothing was kept).");
                    return;
                }
                AccessPlace.Say(ed, Cmd, rec.Name + " laid: " + fit.Words + (note.Length > 0 ? " · " + note : "") + (item != null ? " · " + item.Words : "") + " · one Ctrl+Z.");
                if (fit.Why.Length > 0) { AccessPlace.Say(ed, Cmd, fit.Why + "."); }
                foreach (string w in warns) { AccessPlace.Say(ed, Cmd, w); }
            }
            finally { LayingRibbon.Hide(); _jig = null; }
        }

        /// <summary>SendStringToExecute against the live drawing — a prompt the command is waiting on.</summary>
        static void Answer(string keys)
        {
            try
            {
                Document doc = ACad.DocumentManager.MdiActiveDocument;
                if (doc == null) { return; }
                QueuedCommand.Mark();
                // The string is queued to run without echo, after the queued command has been
                // marked.
                doc.SendStringToExecute(keys, true, false, false);
            }
            catch (Exception ex) { Fault.Note("StepsPlacer — the prompt was not answered", ex); }
        }
    }
}
