/*
 * Lays a ramp in the drawing. It first checks the drawing lock and the unit, then gets the item
 * (picked first, last used, or chosen), two clicked ends with their levels, and the profile
 * numbers. RampEngine then finds the fits around nearby obstacles, and the user cycles through
 * them in an AccessJig preview. The jig's lambdas read the captured variables sel and res each
 * time they run, so Tab, F and a Properties save change what is previewed. Once a fit is clicked,
 * it fills an AccessRecord, labels the plan and hands both to AccessDraw.Lay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcGeom = Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>
    /// LSRAMP — a ramp: its item picked first or chosen; then its two ends, each with a level;
    /// then the fit — Tab steps through them, F folds a switchback the other way, P opens the
    /// item's Properties. The fit clicked is laid in the drawing as one undo step.
    /// </summary>
    public static class RampPlacer
    {
        private const string Cmd = "LSRAMP";

        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            // Refuses before any prompt when the drawing lock says no.
            if (DrawingLock.Refuse(Cmd)) return;
            var unit = ThumbnailService.UnitShortOf(db);
            if (unit == null)
            {
                AccessPlace.Say(ed, Cmd,
                    "this drawing has no unit, and neither does the project — a ramp cannot be laid at true size in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            var mm = ThumbnailService.MmPerUnitOf(db);
            Func<double, string> len = v => AccessPlace.Len(v, mm, unit);

            var item = AccessPlace.PickFirst(doc) ?? AccessPlace.Last("ramp");
            // With no item, the user is offered a choice; if they still pick none, the command
            // goes on and the ramp is drawn without an item.
            if (item == null)
            {
                item = AccessPlace.Choose("ramp", null, ed, Cmd);
                if (item == null) AccessPlace.Say(ed, Cmd,
                    "no item picked — the ramp will be its outline and lines only, not counted (Item at the next prompt picks one).");
            }
            var pick = AccessPlace.TwoClicks(doc, "ramp", Cmd, mm, unit, ref item);
            if (pick == null) return;

            string profileName;
            var numbers = AccessProfile.Resolve(out profileName);
            if (!string.IsNullOrEmpty(profileName)) AccessPlace.Say(ed, Cmd, profileName + ".");

            var spec = RampSpec.Of(item?.Vals, numbers);
            double span = pick.LB.Mm - pick.LA.Mm;
            double width = spec.LandL + spec.TurnL + Math.Abs(span) * (spec.Gradients.Count > 0 ? spec.Gradients.Max() : 20) / 2
                           + spec.W * 2;
            var inp = new RampInput
            {
                A = pick.A, B = pick.B, ZA = pick.LA.Mm, ZB = pick.LB.Mm,
                Spec = spec,
                Obstacles = AccessPlace.Obstacles(db, pick.A, pick.B, width, mm),
            };

            var res = RampEngine.Fits(inp, len);
            // With no fits there is nothing to preview, so the command ends before the jig is
            // built.
            if (res.Fits.Count == 0)
            {
                AccessPlace.Say(ed, Cmd, res.None + " — nothing laid.");
                return;
            }
            var said = spec.Said(len);
            if (said.Length > 0) AccessPlace.Say(ed, Cmd, "the variant's: " + said + ".");
            // Only notes that start with "your path itself" are shown here; the other notes are
            // left out of this command's output.
            foreach (var n in res.Notes.Where(x => x.StartsWith("your path itself", StringComparison.Ordinal)))
                AccessPlace.Say(ed, Cmd, n + ".");

            // Captured by the jig's lambdas; OnTab and OnF change it while the jig runs, so the
            // preview and prompts follow the newly selected fit.
            int sel = 0;
            // The first listed gradient, or Gentle when the list is empty; it is used only for the
            // "a straight … needs" line of the preview.
            double gentle = spec.Gradients.Count > 0 ? spec.Gradients[0] : spec.Gentle;
            var straightG = RampEngine.Straight(inp, gentle, len);
            string levels = AccessPlace.Lv(pick.LA.Mm, mm, unit) + " -> " + AccessPlace.Lv(pick.LB.Mm, mm, unit);

            // Each pass builds a new jig. Properties loops back with the updated result, Lay
            // breaks out, and any other outcome ends the command.
            while (true)
            {
                var jg = new AccessJig(ed, pick.Z, mm,
                    () => AccessDraw.Plan.From(res.Fits[sel], pick.A, pick.B),
                    () => $"Ramp | along your path | {res.Fits[sel].Name}",
                    () =>
                    {
                        var f = res.Fits[sel];
                        // Lines that come out empty, such as the straight figure when straightG is
                        // null, are dropped at the end. The first " · " part of Words is skipped
                        // and the rest are joined with " | ".
                        var lines = new List<string>
                        {
                            $"your path {len(res.PathMm)}, {levels} ({pick.LA.From}, {pick.LB.From})",
                            straightG == null ? "" : $"a straight {RampEngine.Slope(gentle)} needs {len(RampPlacer.StraightNeed(straightG, spec))}",
                            f.IsSwitchback
                                ? $"too short: folds into a switchback, turn {f.Turn}" + (f.Hits.Count > 0 ? " - stands on " + string.Join(", ", f.Hits) : " - room")
                                : "straight, on your path - fits",
                            string.Join(" | ", f.Words.Split(new[] { " · " }, StringSplitOptions.None).Skip(1)),
                            $"fit {sel + 1} of {res.Fits.Count}",
                        };
                        return lines.Where(x => x.Length > 0).ToList();
                    },
                    "Click: lay it | Tab: next fit | F: fold the other way | P: Properties… | Esc",
                    () => res.Fits[sel].Hits.Count > 0,
                    () => $"Click or Enter to lay {res.Fits[sel].Name} (Tab: next fit)",
                    new[] { "Properties" });
                // Wraps around: with 3 fits, sel goes 0, 1, 2, 0.
                jg.OnTab = () => sel = (sel + 1) % res.Fits.Count;
                jg.OnF = () =>
                {
                    var f = res.Fits[sel];
                    if (!f.IsSwitchback) return;
                    // Looks for a switchback with the same gradient N (within 1e-6) on the other
                    // side; if there is none, the selection stays where it is.
                    int o = res.Fits.FindIndex(x => x.IsSwitchback && Math.Abs(x.N - f.N) < 1e-6 && x.Side != f.Side);
                    if (o >= 0) sel = o;
                };
                var outcome = jg.Run();

                // After a save, the spec is rebuilt from the item's values and the fits are
                // recomputed on the same ends and obstacles. Fits that are found replace the old
                // ones and reset the selection to the first; if none are found, the earlier fits
                // are kept.
                if (outcome == AccessJig.Outcome.Keyword && jg.Keyword == "Properties")
                {
                    AccessProps.Open(item, ed, Cmd, () =>
                    {
                        spec = RampSpec.Of(item.Vals, numbers);
                        inp.Spec = spec;
                        var again = RampEngine.Fits(inp, len);
                        if (again.Fits.Count > 0) { res = again; sel = 0; }
                        else AccessPlace.Say(ed, Cmd, again.None + " — the fits shown are the ones before the save.");
                    });
                    continue;
                }
                if (outcome != AccessJig.Outcome.Lay)
                {
                    AccessPlace.Say(ed, Cmd, "nothing laid.");
                    return;
                }
                break;
            }

            var f2 = res.Fits[sel];
            var rec = new AccessRecord
            {
                Id = Guid.NewGuid().ToString(),
                Kind = "ramp",
                Name = AccessDraw.NextName(db, "ramp"),
                JobId = JobId(),
                Drawing = Path.GetFileName(doc.Name),
                MmPerUnit = mm,
                Elev = pick.Z,
                A = pick.A, B = pick.B,
                ZA = pick.LA.Mm, ZB = pick.LB.Mm,
                FromA = pick.LA.From, FromB = pick.LB.From, WordA = pick.LA.Word, WordB = pick.LB.Word,
                Swapped = pick.Swapped,
                FitKind = f2.Kind, N = f2.N, Side = f2.Side,
            };
            // Copies the item, the numbers and the chosen fit's quantities onto the record before
            // anything is drawn.
            Fill(rec, item, numbers, f2, len);

            var plan = AccessDraw.Plan.From(f2, pick.A, pick.B);
            // The label is the name, the fit's slope, and the rise with its spaces removed,
            // followed by "UP"; for example, a rise shown as "600 mm" is printed as "600mm".
            Label(plan, rec.Name + "  " + RampEngine.Slope(f2.N) + "  " + len(rec.RiseMm).Replace(" ", "") + " UP");

            // A false return means the drawing refused the change and nothing was kept, so no
            // success line is printed.
            if (!AccessDraw.Lay(doc, rec, plan, item, mm, pick.Z, Cmd, out var extra))
            {
                AccessPlace.Say(ed, Cmd, "the ramp was not laid — the drawing refused the change (nothing was kept).");
                return;
            }
            AccessPlace.Say(ed, Cmd, rec.Name + " laid: " + f2.Words + (item != null ? " · " + item.Words : "") + " · one Ctrl+Z.");
            // Any further messages that Lay returned are printed after the laid line.
            foreach (var e in extra) AccessPlace.Say(ed, Cmd, e);
        }

        private static double StraightNeed(RampFit f, RampSpec sp)
        {
            // One landing length, plus the ramp length, plus one landing for each landing between
            // flights; for example, LandL 1500, RampMm 12000 and one landing between give 15000.
            return sp.LandL + f.RampMm + f.LandingsBetween * sp.LandL;
        }

        internal static void Fill(AccessRecord rec, AccessPlace.Item item, AccessNumbers numbers, RampFit fit,
            Func<double, string> len)
        {
            if (item != null)
            {
                rec.BlockId = item.BlockId;
                rec.VariantKey = item.VariantKey;
                rec.VariantId = item.VariantId;
                rec.ItemName = item.Words;
                // The item's values are written over any record values with the same key.
                foreach (var kv in item.Vals) rec.Vals[kv.Key] = kv.Value;
            }
            rec.Snapshot(numbers);
            // The absolute value, so the rise does not depend on which end was clicked first.
            rec.RiseMm = Math.Abs(rec.ZB - rec.ZA);
            rec.WalkMm = fit.WalkMm;
            rec.AreaMm2 = fit.AreaMm2;
            rec.RailsMm = fit.RailsMm;
            rec.Flights = fit.Flights;
            // Taken from a spec rebuilt from the item's values and the numbers; with no item, the
            // numbers alone decide it.
            rec.Groove = RampSpec.Of(item == null ? null : item.Vals, numbers).GrooveWhere;
            rec.Words = fit.Words;
        }

        internal static void Label(AccessDraw.Plan plan, string text)
        {
            // Only texts whose role is "label" take the text; a plan with no such text is left
            // unchanged.
            foreach (var t in plan.Texts)
                if (t.Role == "label") t.Text = text;
        }

        internal static string JobId()
        {
            // Any exception from the project lookup gives an empty job id, so laying still goes
            // on.
            try { return Db.CurrentProjectId(); } catch { return ""; }
        }
    }
}
