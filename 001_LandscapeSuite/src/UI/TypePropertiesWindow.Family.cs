using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Properties of one Kerb family — its name and its variants.
    ///
    /// A family is one thing in the drawing; each Variant in it is a piece — a
    /// length, or a quadrant. The window shows an ENGINE PLAN: the family laid
    /// on the normal Kerb rule, so it is what the drawn run looks like.
    /// Host-only — the alignment only exists in the CAD host.
    /// </summary>
    public partial class TypePropertiesWindow : Window
    {
        private LandscapeSuite.Core.Access.AccessNumbers Nums()
        {
            // The profile is resolved once and then cached; if it cannot be read, a profile built
            // from null stands in, so Nums never returns null.
            if (_nums != null) return _nums;
            try { string w; _nums = LandscapeSuite.Core.Access.AccessProfile.Resolve(out w); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the Code Profile was not read", ex); _nums = LandscapeSuite.Core.Access.AccessProfile.From(null, null); }
            return _nums;
        }
        private LandscapeSuite.Core.Access.StepsSpec StepsNow()
        {
            return LandscapeSuite.Core.Access.StepsSpec.Of(_draft.Now(), Nums());
        }
        private LandscapeSuite.Core.Access.RampSpec RampNow()
        {
            return LandscapeSuite.Core.Access.RampSpec.Of(_draft.Now(), Nums());
        }
        /// <summary>The rise a worked flight climbs, and the drawing it was worked in — from a laid flight when there is one (the open drawing's first),
        /// else the fallback rise for this kind.</summary>
        private double RiseForWorked(out string where)
        {
            where = "";
            try
            {
                var mirrors = LandscapeSuite.Drawing.Access.AccessRelay.MirrorsOf(_def.Id, _vk);
                string front = "";
                try { var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (d != null) front = System.IO.Path.GetFileName(d.Name); } catch { front = ""; }
                // Flights in the open drawing are tried first; the others keep their relayed
                // order, because OrderBy is a stable sort.
                foreach (var m in mirrors.OrderBy(x => string.Equals(x.Drawing, front, StringComparison.OrdinalIgnoreCase) ? 0 : 1)) // laid IN THIS drawing first
                {
                    var rec = LandscapeSuite.Core.Access.AccessRecord.FromJson(m.Json);
                    // A record that cannot be read, or that has no positive rise, is passed over,
                    // so the search moves on to the next flight.
                    if (rec == null || rec.RiseMm <= 0) continue;
                    where = System.IO.Path.GetFileNameWithoutExtension(m.Drawing ?? "");
                    return rec.RiseMm;
                }
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the laid flights' rise was not read", ex); }
            // The fallback is reached both when no flight has a rise and when reading the flights
            // throws; in either case where stays empty.
            return IsRampType ? 600 : 750; // the fallback rises for this kind
        }

        // Redraws the runs drawn with the saved types (held until a running command ends); false when nothing wears them
        private bool RedrawWithWearers(string copingId, IList<string> copingKeys, List<Wearer> ws, KeyValuePair<string, IList<string>>? first, string closedWords)
        {
            // The method returns false only when there are no wearers and no first type; a coping
            // id alone does not make it redraw.
            if ((ws == null || ws.Count == 0) && !first.HasValue) return false;
            List<KeyValuePair<string, IList<string>>> types, planters;
            Split(ws, out types, out planters);
            // The first type goes to the head of the list, so it is redrawn before the wearers.
            if (first.HasValue) types.Insert(0, first.Value);
            if (!string.IsNullOrEmpty(copingId)) types.Add(new KeyValuePair<string, IList<string>>(copingId, copingKeys ?? new List<string>()));
            int runs = RunsOfTypes(types);
            if (runs == 0 && planters.Count == 0)
            {
                // Nothing is laid with these types, so only the save is reported, and true is
                // still returned.
                WriteLine(Title + " saved." + closedWords);
                return true;
            }
            string waiting = CommandWaiting();
            // While a command is running, each type key and each planter is held and redrawn once
            // that command ends, not now.
            if (waiting.Length > 0)
            {
                foreach (var t in types)
                    foreach (string k in t.Value)
                        LandscapeSuite.Drawing.Kerbs.KerbRun.HoldRedraw(t.Key, k);
                foreach (var p in planters)
                    LandscapeSuite.Drawing.Kerbs.KerbRun.HoldPlanterRedraw(p.Key, p.Value);
                WriteLine(Title + " saved; the " + runs + (runs == 1 ? " run" : " runs") + " drawn with it follow when " + waiting + " ends." + closedWords);
                return true;
            }
            LandscapeSuite.Drawing.Kerbs.KerbRun.RedrawRunsOfTypes(types, planters, Title);
            // The redraw call reports the redraw itself, so only the closed-drawing words are
            // written here.
            if (closedWords.Length > 0) WriteLine(closedWords.Trim());
            return true;
        }

        // ---- the engine plan --------------------------------------------------
        private UIElement EnginePlan(LandscapeSuite.Core.Kerbs.KerbSpec s)
        {
            var cv = new Canvas { Width = 360, Height = 300, Background = B("HnShot"), ClipToBounds = true };
            Action<double, double, string, Brush> Say = (x, yy, w, br) => { var t = new TextBlock { Text = w, FontSize = 10.5, Foreground = br }; Canvas.SetLeft(t, x); Canvas.SetTop(t, yy); cv.Children.Add(t); };
            try
            {
                var members = Members();
                // With no archived family, or one with no members, the plan lays a single member
                // built from the form, so the preview never shows an empty family.
                if (_family == null || members.Count == 0) members = new List<KerbMember> { new KerbMember { VariantKey = _vk, Code = Code(_vk) ?? "", Spec = s } }; // a not-yet-archived family lays as the form this window edits
                else members = members.Select(m => m.VariantKey == _vk ? new KerbMember { VariantKey = m.VariantKey, VariantId = m.VariantId, Code = m.Code, Spec = s } : m).ToList(); // the edited variant lays as the form, not the saved row
                var fam = new KerbFamily { Members = members, Application = s.Application, Section = s.Section };
                var straight = fam.StraightOr(_vk);
                // One laid length is the straight plus its joint, never under 100, so a zero or
                // tiny straight still gives a plan of usable size.
                double lo = Math.Max(100, straight.Spec.L.Value + straight.Spec.Joint.Value);
                // The first radius-bearing member (radius units before quadrants) with a positive
                // radius sets the corner; with none, the corner falls back to the larger of five
                // laid lengths and 3000.
                double steepR = fam.RadiusUnits.Concat(fam.Quadrants).Select(m => m.Spec.Radius.Value).Where(r => r > 0).DefaultIfEmpty(Math.Max(5 * lo, 3000)).First();
                // Example: a 900 straight with a 10 joint gives lo 910, so seg is the larger of
                // 5460 and 1.4 times the corner radius.
                double seg = Math.Max(6 * lo, steepR * 1.4); // straights long enough to show the member laid in the corner
                double rad = 0.39269908169872414; // 22.5° — a bend a kerb line can hold
                // The path runs east, turns south, rounds the corner by the radius, then runs
                // west; only the vertex after the southward leg carries a bulge, which is minus
                // tan(22.5°).
                var line = new KerbLine(new[] { new LayPt(0, 0), new LayPt(seg, 0), new LayPt(seg, -seg * 0.6), new LayPt(seg - steepR, -seg * 0.6 - steepR), new LayPt(seg - steepR - seg * 0.7, -seg * 0.6 - steepR) }, new[] { 0.0, 0.0, -Math.Tan(rad), 0.0, 0.0 }, false);
                // the ring members lie on the inside of the bend when it is internal
                var anyRing = fam.RadiusUnits.Concat(fam.Quadrants).FirstOrDefault();
                // Side 1 lays ring members on the inside when the first ring member's bend is
                // "internal"; any other bend, or no ring member, uses side -1.
                int ringSide = anyRing != null && anyRing.Spec.Bend == "internal" ? 1 : -1;
                var laid = LandscapeSuite.Core.Kerbs.KerbLayout.Lay(line, fam, new KerbLayOptions { Side = ringSide, PickedKey = _vk });
                // For a coping, CopingRun.Apply reshapes the laid pieces in place before their
                // points are measured for the scale.
                if (IsCoping || s.IsCoping) LandscapeSuite.Core.Kerbs.CopingRun.Apply(laid, fam, false); // a coping family draws its coping proportions
                var allPts = laid.Pieces.SelectMany(p => p.Poly).ToList();
                if (allPts.Count == 0) { Say(8, 6, "the family has no piece to lay", B("HnInk3")); return new Border { Padding = new Thickness(6), Child = cv }; }
                double minX = allPts.Min(p => p.X), maxX = allPts.Max(p => p.X), minY = allPts.Min(p => p.Y), maxY = allPts.Max(p => p.Y);
                // The scale fits the run into a 330 by 220 box and keeps its proportions; the
                // Max(1, …) guards against a run with zero width or height, and ox centres the run
                // across the canvas.
                double k = Math.Min(330 / Math.Max(1, maxX - minX), 220 / Math.Max(1, maxY - minY)), ox = 15 + (330 - (maxX - minX) * k) / 2;
                // Y is flipped, because plan Y rises upward while canvas Y runs downward; the 44
                // leaves room for the two caption lines at the top.
                Func<LayPt, Point> P = p => new Point(ox + (p.X - minX) * k, 44 + (maxY - p.Y) * k);
                foreach (var p in laid.Pieces)
                {
                    bool cut = p.Member != null && p.Member.Piece != "straight";
                    var pg = new Polygon { Fill = cut ? B("HnSelEdge") : B("HnSel"), Stroke = B("HnInk"), StrokeThickness = 0.7, ToolTip = p.Code + " · " + PieceName(p.Member == null ? "" : p.Member.Piece) };
                    foreach (var pt in p.Poly) pg.Points.Add(P(pt));
                    cv.Children.Add(pg);
                }
                var pieces = laid.Pieces.GroupBy(p => p.Member == null ? "" : p.Member.Piece).OrderBy(g => g.Key == "straight" ? 0 : 1).Select(g => PieceName(g.Key) + " ×" + g.Count()).ToArray();
                Say(8, 4, "A run of it on plan · " + MadeUnits.Words(straight.Spec.L.Value) + " + " + MadeUnits.Words(straight.Spec.Joint.Value) + " joints · " + KerbProps.PerMetreWords(straight.Spec).Split(' ')[0] + " a metre", B("HnInk2"));
                Say(8, 18, string.Join(" · ", pieces), B("HnInk3"));
                Say(8, 274, "Straights stay whole down to " + KerbProps.StraightsWords(straight.Spec).Split('(')[0].Trim() + "; tighter, the " + (IsCoping ? "Radius piece" : "Radius Unit") + " is laid.", B("HnInk3"));
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the plan was not laid", ex); Say(8, 6, "the plan could not be laid: " + ex.Message, B("HnInk3")); }
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        // The closed drawings wearing a coping, and the coping's own, go to Health as they are saved
        private void NoteWearersClosed(IEnumerable<Wearer> ws, string copingId, string copingName, IList<string> copingKeys)
        {
            try
            {
                var reaches = new List<LandscapeSuite.Core.SiteElements.CopingPress.Reach>();
                // Wearers are grouped by definition; each group names its codes, using the
                // definition name where a code is empty, and its distinct keys, compared
                // ordinally.
                foreach (var g in (ws ?? new Wearer[0]).GroupBy(t => t.Def.Id))
                    reaches.Add(new LandscapeSuite.Core.SiteElements.CopingPress.Reach { ItemId = g.Key, Codes = string.Join(", ", g.Select(t => t.Code.Length > 0 ? t.Code : t.Def.Name).Distinct().ToArray()), Keys = g.Select(t => t.Key).Distinct(StringComparer.Ordinal).ToList(), Closed = ClosedOf(g.Key, g.First().Def.Name, g.Select(t => t.Key).Distinct(StringComparer.Ordinal).ToList()).Keys.ToList() });
                if (!string.IsNullOrEmpty(copingId) && copingKeys != null) reaches.Add(new LandscapeSuite.Core.SiteElements.CopingPress.Reach { ItemId = copingId, Codes = copingName ?? "", Keys = copingKeys.ToList(), Closed = ClosedOf(copingId, copingName, copingKeys).Keys.ToList() });
                // Health is written only when at least one reach has a closed drawing, so a save
                // that touches no closed drawing leaves Health unchanged.
                if (reaches.All(r => r.Closed.Count == 0)) return;
                TypePropsHealth.Write(LandscapeSuite.Core.SiteElements.CopingPress.ClosedNotes(TypePropsHealth.Read(), reaches, CopingTitle));
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the closed drawings wearing the coping got no Health note", ex); }
        }

        /// <summary>The closed drawings still stranded on the item's keys, by drawing key with their counts — the open drawing is left out,
        /// its key matched through DrawingPath on both sides.</summary>
        private static Dictionary<string, int> ClosedOf(string itemId, string itemName, IEnumerable<string> keys)
        {
            var acc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string front = "";
            // The open drawing's key goes through DrawingPath on its saved path, the same way
            // stranded files are keyed, so the two compare equal; when there is no document,
            // nothing is left out.
            try { var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (d != null) front = LandscapeSuite.Core.DrawingPath.Key(LandscapeSuite.Core.DrawingPath.Saved(d.Name) ?? d.Name); } catch { front = ""; }
            foreach (var k in keys ?? new string[0])
                foreach (var kv in LandscapeSuite.Core.VariantRename.StrandedClosedFiles(itemId, itemName, k))
                {
                    string sk = LandscapeSuite.Core.DrawingPath.Key(kv.Key);
                    // Files whose key is empty, and the open drawing, are skipped; counts for the
                    // same key from several variant keys are summed.
                    if (string.IsNullOrEmpty(sk) || string.Equals(sk, front, StringComparison.OrdinalIgnoreCase)) continue;
                    int sum; acc.TryGetValue(sk, out sum); acc[sk] = sum + kv.Value;
                }
            return acc;
        }

        private bool IsFlight => LandscapeSuite.Core.Types.FlightProps.Takes(_app); // ramp OR step
        private bool IsRampType => LandscapeSuite.Core.Types.FlightProps.IsRamp(_app);
    }
}
