using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// The recorded choice of one floor, as written back: true size or hatch, direction,
    /// start, edge, start point, joint, gap, mix, what it is laid on, seed and edge following.
    /// </summary>
    public sealed class LayChoiceData
    {
        public bool TrueSize = true;
        public string Dir = "0";
        public double DirValue;
        public string Start = "edge";
        public int Edge = -1;
        public LayPt? Point;
        public string Joint;
        public double? Gap;
        public LayMixChoice Mix;
        public string LaidOn;
        public int? Seed;
        public bool FollowEdges;
        public FollowChoice Follow;

        public override string ToString()
        {
            // Custom and hand directions print their angle to at most one decimal, invariant
            // culture; a seed of 1234 is left out of the line, so a run with that seed reads like
            // one with none.
            return (TrueSize ? "true" : "hatch") + " dir " + Dir
                + (Dir == "custom" || Dir == "hand"
                   ? " " + DirValue.ToString("0.#", CultureInfo.InvariantCulture) : "")
                + " start " + Start + (Edge >= 0 ? " edge " + Edge.ToString(CultureInfo.InvariantCulture) : "")
                + (Joint != null ? " joint " + Joint : "")
                + (Gap.HasValue ? " gap " + Gap.Value.ToString("0.#", CultureInfo.InvariantCulture) : "")
                + (LaidOn != null ? " on " + LaidOn : "")
                + (Seed.HasValue && Seed.Value != 1234
                   ? " seed " + Seed.Value.ToString(CultureInfo.InvariantCulture) : "");
        }
    }

    /// <summary>
    /// One write the run makes when OK is pressed: areas made, shapes cut or removed, the
    /// band, a floor, or a note of what is held back. <see cref="Words"/> says it for the
    /// afterword.
    /// </summary>
    public sealed class LayWriteStep
    {
        public LayWriteKind Kind;
        public List<string> Areas = new List<string>();
        public LayChoiceData Choice;
        public bool OnOutline;
        public bool Writes = true;
        public string Words = "";

        /// <summary>
        /// The kind of step, its areas, its choice and whether it writes anything.
        /// </summary>
        public override string ToString()
        {
            return Kind + " [" + string.Join(",", Areas) + "]"
                + (Choice != null ? " " + Choice : "") + (OnOutline ? " on the outline" : "")
                + (Writes ? "" : " (nothing written)");
        }
    }

    /// <summary>
    /// What a run has written back so far: areas made and their area, whether the band is
    /// placed and moved, and the signatures the band was placed with and the run now has.
    /// </summary>
    public sealed class LayWriteNow
    {
        public int Made;
        public double MadeM2;
        public bool BandPlaced;
        public bool BandMoved;
        public string PlacedSignature = "";
        public string RunSignature = "";
        public double MmPerU = 1.0;
    }

    /// <summary>
    /// The plan of one run's OK (<see cref="LayingWrite.Plan"/>, <see cref="LayingWrite.Said"/>).
    /// <para>
    /// <see cref="Steps"/> holds what the press writes, in the order it is written — areas
    /// made, shapes cut or removed, the band, then each floor, then the shapes held back.
    /// <see cref="Writes"/> is false when no step writes anything.
    /// </para>
    /// </summary>
    public sealed class LayWritePlan
    {
        public readonly List<LayWriteStep> Steps = new List<LayWriteStep>();
        public int Transactions = 1;

        /// <summary>Any step writes something.</summary>
        public bool Writes => Steps.Any(s => s.Writes);
        /// <summary>
        /// Relies on the band kinds being declared before FieldLay in the enum; reordering it would
        /// make this return a floor step or nothing.
        /// </summary>
        public LayWriteStep Band => Steps.FirstOrDefault(s => s.Kind < LayWriteKind.FieldLay);
        public IEnumerable<LayWriteStep> Fields =>
            Steps.Where(s => s.Kind == LayWriteKind.FieldLay || s.Kind == LayWriteKind.FieldHatch);

        public override string ToString()
        {
            return string.Join(" → ", Steps.Select(s => s.ToString()));
        }
    }

    /// <summary>
    /// Reading one run for what a press of OK will write back, and the words of it for the
    /// dialog.
    /// </summary>
    public static class LayingWrite
    {
        /// <summary>
        /// What the afterword says when a run moves the band back to lie on the outline.
        /// </summary>
        public const string BandOnOutline = "the band laid again on the outline";

        public const string BandOnOutlineAsSet = "the band laid again on the outline, as set";

        /// <summary>
        /// A run's recorded choice, taken from its current values.
        /// </summary>
        public static LayChoiceData ChoiceOf(LayingRun run, double mmPerU = 1.0)
        {
            // Reads a snapshot of the run's values, so later edits to the run do not reach the
            // returned choice.
            return ChoiceOf(run.Snapshot(), mmPerU);
        }

        /// <summary>
        /// <see cref="ChoiceOf(LayingRun, double)"/> of one floor's values.
        /// </summary>
        public static LayChoiceData ChoiceOf(LayFloorValues v, double mmPerU = 1.0)
        {
            LayFieldValues f = v.Field;
            LayPieceValues p = v.Piece;
            LayChoiceData c = new LayChoiceData
            {
                TrueSize = v.TrueSize,
                Dir = f.DirCode,
                DirValue = f.Angle,
                Start = f.Start == LayStart.OnATree ? "edge" : f.StartCode,
                Point = f.Point.HasValue ? (LayPt?)(f.Point.Value * (mmPerU > 0 ? mmPerU : 1.0)) : null,
                Edge = f.Direction == LayDirection.AlongAnEdge ? f.DirEdge : f.Edge,
                Mix = f.Mix != null ? f.Mix.Copy() : null,
                LaidOn = f.LaidOn,
                Seed = f.RlSeed,
                FollowEdges = LayFieldValues.IsFollow(f.Direction),
                Follow = LayFieldValues.IsFollow(f.Direction) ? (f.Follow != null ? f.Follow.Copy() : new FollowChoice()) : null
            };
            if (f.Direction == LayDirection.AlongAnEdge && f.DirEdge < 0)
            {
                c.Edge = f.Edge;
            }

            // A joint set on the piece wins; a gap set alone implies two lines. The gap is only
            // recorded for two lines, e.g. an own joint of one line with a gap gives "joint one"
            // and no gap.
            if (p.JointOwn.HasValue)
            {
                c.Joint = p.JointOwn.Value == LayJoint.TwoLines ? "two" : "one";
                if (p.JointOwn.Value == LayJoint.TwoLines)
                {
                    c.Gap = p.Gap;
                }
            }
            else if (p.GapOwn.HasValue)
            {
                c.Joint = "two";
                c.Gap = p.Gap;
            }
            return c;
        }

        /// <summary>
        /// What the press on this run would write, step by step.
        /// </summary>
        public static LayWritePlan Plan(LayingRun run, LayWriteNow now)
        {
            LayWritePlan plan = new LayWritePlan();
            if (run == null)
            {
                return plan;
            }
            // A missing state counts as nothing written yet: no areas made, no band placed, both
            // signatures empty.
            now = now ?? new LayWriteNow();

            List<LayShapeValues> cut = ToCut(run);
            List<LayShapeValues> removed = run.Shapes.Where(s => s.Placed && s.Removing).ToList();
            // Placed shapes among those to cut are changed ones cut again; the rest are new, e.g.
            // 3 to cut with 1 placed gives 2 new and 1 again.
            int chopped = cut.Count(s => s.Placed);
            int made = cut.Count - chopped;

            if (now.Made > 0)
            {
                plan.Steps.Add(new LayWriteStep
                {
                    Kind = LayWriteKind.AreasMade,
                    Areas = new List<string>(run.Areas),
                    Words = now.Made.ToString(CultureInfo.InvariantCulture)
                        + (now.Made == 1 ? " new area" : " new areas") + " written ("
                        + now.MadeM2.ToString("#,##0.00", CultureInfo.InvariantCulture) + " m²)"
                });
            }

            if (cut.Count + removed.Count > 0)
            {
                List<string> words = new List<string>();
                if (made > 0)
                {
                    words.Add(made.ToString(CultureInfo.InvariantCulture)
                                  + (made == 1 ? " shape cut into the field" : " shapes cut into the field"));
                }
                if (chopped > 0)
                {
                    words.Add(chopped.ToString(CultureInfo.InvariantCulture)
                                  + (chopped == 1 ? " shape changed, cut again" : " shapes changed, cut again"));
                }
                if (removed.Count > 0)
                {
                    // Shapes held by 2 take their band with them when removed; only a count of
                    // them reaches the words.
                    int odd = removed.Count(s => s.HeldBy == 2);
                    words.Add(removed.Count.ToString(CultureInfo.InvariantCulture)
                                  + (removed.Count == 1 ? " shape removed, its hole closed" : " shapes removed, their holes closed")
                                  + (odd > 0 ? " (removes its band too)" : ""));
                }
                plan.Steps.Add(new LayWriteStep
                {
                    Kind = LayWriteKind.ShapesCut,
                    Areas = new List<string>(run.Areas),
                    Words = string.Join(" · ", words)
                });
            }

            LayWriteStep band = new LayWriteStep { Areas = new List<string>(run.Areas) };
            bool hasBand = run.Band.HasBand;
            // Any cut or removed shape forces a placed band to be laid again, since the holes it
            // runs round change.
            bool replaced = now.BandPlaced && cut.Count + removed.Count > 0;
            bool moved = hasBand && now.BandPlaced && now.BandMoved;
            band.OnOutline = moved;
            if (hasBand && !now.BandPlaced)
            {
                band.Kind = LayWriteKind.BandPlace;
                band.Words = "the band placed";
            }
            else if (hasBand
                && (replaced || !string.Equals(now.PlacedSignature ?? "", now.RunSignature ?? "", StringComparison.Ordinal)))
            {
                band.Kind = LayWriteKind.BandReplace;
                band.Words = replaced ? "the band laid again round the holes the shapes leave"
                             : moved ? BandOnOutlineAsSet
                                     : "the band laid again as set";
            }
            else if (moved)
            {
                band.Kind = LayWriteKind.BandReplace;
                band.Words = BandOnOutline;
            }
            else if (!hasBand && now.BandPlaced)
            {
                band.Kind = LayWriteKind.BandRemove;
                band.Words = "the band taken away, the field grown back to the outline";
            }
            else
            {
                band.Kind = LayWriteKind.BandKeep;
                // A band step is always added, even when it writes nothing, so the band is always
                // a step of the plan.
                band.Writes = false;
                band.Words = hasBand ? "the band as it is" : "no band";
            }
            plan.Steps.Add(band);

            // With no floors recorded each area is laid as its own floor; empty or null floors are
            // skipped.
            foreach (List<string> floor in (run.Floors.Count > 0 ? run.Floors : run.Areas.Select(a => new List<string> { a }).ToList()))
            {
                if (floor == null || floor.Count == 0)
                {
                    continue;
                }
                // A floor with no values is laid with defaults, which means true size.
                LayFloorValues fv = run.ValuesOf(floor) ?? new LayFloorValues();
                plan.Steps.Add(new LayWriteStep
                {
                    Kind = fv.TrueSize ? LayWriteKind.FieldLay : LayWriteKind.FieldHatch,
                    Areas = new List<string>(floor),
                    Choice = ChoiceOf(fv, now.MmPerU),
                    Words = fv.TrueSize ? (floor.Count > 1 ? "one floor of " + floor.Count.ToString(CultureInfo.InvariantCulture) + " areas laid on one grid" : "the field laid at true size") : "the field as a hatch"
                });
            }

            // Shapes not placed and not to be cut are the ones with no outline of three points, or
            // refused; they only add a note.
            int held = run.Shapes.Count(s => !s.Placed && !cut.Contains(s));
            if (held > 0)
            {
                plan.Steps.Add(new LayWriteStep
                {
                    Kind = LayWriteKind.ShapesHeld,
                    Writes = false,
                    Words = held.ToString(CultureInfo.InvariantCulture)
                        + (held == 1 ? " shape" : " shapes") + " not cut (no outline inside the field): nothing drawn"
                });
            }

            // A refused change on a placed shape is noted and not cut, since ToCut leaves refused
            // shapes out.
            foreach (LayShapeValues s in run.Shapes.Where(s => s.Placed && s.Changed && !s.Removing && s.Refused != null))
            {
                plan.Steps.Add(new LayWriteStep
                {
                    Kind = LayWriteKind.ShapesHeld,
                    Writes = false,
                    Words = (s.Name ?? "a shape") + ": the change is refused (" + LayingShapes.KeptWords(s.Refused) + ")"
                });
            }

            return plan;
        }

        /// <summary>
        /// The shapes a press of OK would cut into the field: those not placed yet, or placed
        /// and changed without being removed, not refused, and with a drawing or an outline of
        /// at least three points.
        /// </summary>
        public static List<LayShapeValues> ToCut(LayingRun run)
        {
            // A shape needs at least three points in its drawing or its loop to be cut; fewer is
            // never cut.
            return run == null ? new List<LayShapeValues>()
                : run.Shapes.Where(s => (!s.Placed || (s.Changed && !s.Removing)) && s.Refused == null
                                        && ((s.Drawn != null && s.Drawn.Count >= 3)
                                            || (s.Loop != null && s.Loop.Count >= 3)))
                    .ToList();
        }

        /// <summary>
        /// What the dialog says when OK closes it — the words of the steps that write.
        /// </summary>
        public static string Said(LayWritePlan plan)
        {
            // An empty plan or one with nothing that writes says nothing is to be written, with no
            // undo note.
            if (plan == null || !plan.Writes)
            {
                return "nothing to write.";
            }
            // Equal words are said once, so the same step on several floors gives one line.
            var lines = plan.Steps.Where(s => s.Writes).Select(s => s.Words).Distinct().ToList();
            return string.Join(" · ", lines) + " — one Ctrl+Z takes it all back.";
        }
    }
}
