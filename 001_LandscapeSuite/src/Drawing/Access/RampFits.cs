/*
 * Reports which ramp fits between two clicked points at two levels, and whether a flight of steps
 * would fit there instead, without drawing anything. Typed checks the drawing's unit and gets the
 * item and the two clicks. It resolves the Code Profile numbers and builds a ramp spec and a steps
 * spec from them. It then runs RampEngine.Fits, with obstacles found in a band around the path,
 * and StepsEngine.Lay on the same ends, and prints a header line followed by the lines Report
 * returns. Report turns those results into plain strings, so the wording can be checked apart from
 * the editor.
 */
using System;
using System.Collections.Generic;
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
    /// LSRAMPFITS — the ramp fits between two clicked levels side by side, and whether steps
    /// would fit there instead. Nothing is laid.
    /// </summary>
    public static class RampFits
    {
        private const string Cmd = "LSRAMPFITS";

        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            var unit = ThumbnailService.UnitShortOf(db);
            // Stops before any prompt, because the ramp is judged in millimetres and the drawing's
            // unit is needed to convert to and from them.
            if (unit == null)
            {
                AccessPlace.Say(ed, Cmd,
                    "this drawing has no unit, and neither does the project — a ramp cannot be judged in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            var mm = ThumbnailService.MmPerUnitOf(db);

            // An item picked before the command wins; otherwise the last ramp item is used, and
            // TwoClicks may still replace it through the ref argument.
            var item = AccessPlace.PickFirst(doc) ?? AccessPlace.Last("ramp");
            var pick = AccessPlace.TwoClicks(doc, "ramp", Cmd, mm, unit, ref item);
            if (pick == null) return;

            string profileName;
            var numbers = AccessProfile.Resolve(out profileName);
            var rs = item?.Vals;
            var spec = RampSpec.Of(rs, numbers);
            var walk = StepsSpec.Of(rs, numbers);
            Func<double, string> L = v => AccessPlace.Len(v, mm, unit);

            // Signed as B minus A, so a downhill pair of clicks gives a negative span; only its
            // magnitude feeds the width below.
            double span = pick.LB.Mm - pick.LA.Mm;
            // Width of the band searched for obstacles: the landing and turn lengths, plus half of
            // the rise times the largest gradient value (20 when there are none), plus two ramp
            // widths. For example, LandL 1500, TurnL 1500, rise 600, largest gradient 20 and W
            // 1200 give 1500 + 1500 + 6000 + 2400 = 11400.
            double width = spec.LandL + spec.TurnL + Math.Abs(span) * (spec.Gradients.Count > 0 ? spec.Gradients.Max() : 20) / 2
                           + spec.W * 2;
            var res = RampEngine.Fits(new RampInput
            {
                A = pick.A, B = pick.B, ZA = pick.LA.Mm, ZB = pick.LB.Mm,
                Spec = spec,
                Obstacles = AccessPlace.Obstacles(db, pick.A, pick.B, width, mm),
            }, L);
            // The steps get the same ends and levels but no obstacles, so their answer ignores
            // what stands on the path.
            var steps = StepsEngine.Lay(new StepsInput
            {
                A = pick.A, B = pick.B, ZA = pick.LA.Mm, ZB = pick.LB.Mm,
                Spec = walk,
            }, L);

            AccessPlace.Say(ed, Cmd,
                $"rise {L(res.RiseMm)} ({AccessPlace.Lv(pick.LA.Mm, mm, unit)} {pick.LA.From} → {AccessPlace.Lv(pick.LB.Mm, mm, unit)} {pick.LB.From}) over a path of {L(res.PathMm)}"
                + (item == null ? " · no item: the Code Profile's numbers" : $" · {item.Words}"));
            if (!string.IsNullOrEmpty(profileName)) AccessPlace.Say(ed, Cmd, profileName + ".");
            foreach (var line in Report(res, steps, spec, walk, numbers, L))
                AccessPlace.Say(ed, Cmd, line);
            AccessPlace.Say(ed, Cmd, "nothing drawn — LSRAMP lays one of these, LSSTEPS the flight.");
        }

        /// <summary>The engine's answer as the words the place prints (testable).</summary>
        public static List<string> Report(RampResult res, StepsFit steps, RampSpec rs, StepsSpec ss,
            AccessNumbers numbers, Func<double, string> len)
        {
            var out_ = new List<string>();
            // A null spec counts as saying nothing, so no "the variant's" line appears.
            var said = rs == null ? "" : rs.Said(len);
            if (said.Length > 0) out_.Add("the variant's: " + said);
            // With no fits, the engine's None reason takes the place of the numbered list, and the
            // notes still follow it.
            if (res.Fits.Count == 0) out_.Add(res.None);
            for (int i = 0; i < res.Fits.Count; i++)
                out_.Add($"{i + 1}. {res.Fits[i].Words}");
            foreach (var n in res.Notes) out_.Add("not: " + n);

            if (steps != null)
            {
                var said2 = ss == null ? "" : ss.Said(len);
                // When the steps fit, their words are printed with any Why after a dash; when they
                // do not, only the Why is printed.
                out_.Add("steps here: " + (steps.Fits ? steps.Words + (steps.Why.Length > 0 ? " — " + steps.Why : "") : steps.Why)
                         + (said2.Length > 0 ? " · " + said2 : ""));
            }

            if (numbers != null)
            {
                // Counts both the profile's own keys and its reused keys that are still marked
                // Yours to Fill; for example, 3 such keys out of 12 in total prints "(3 of 12)".
                var ph = AccessProfile.Keys.Concat(AccessProfile.ReusedKeys).Where(numbers.YoursToFill).ToList();
                if (ph.Count > 0)
                    out_.Add($"the Code Profile {numbers.ProfileName}'s numbers are placeholders, Yours to Fill ({ph.Count} of "
                             + (AccessProfile.Keys.Length + AccessProfile.ReusedKeys.Length) + ").");
            }
            return out_;
        }
    }
}
