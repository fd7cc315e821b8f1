using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
    // The audit's policy, named. Everything in this class is pure: no AutoCAD, no drawing, no
    // document handle. The command gathers the drawing's facts, asks the judge here, and writes
    // the verdict's act.
    public static class AuditRules
    {
        // Whether a finding of this kind can be redrawn from what the drawing still holds.
        public static bool CanRedraw(string kind, string current, bool allocatedSymbolExists)
        {
            var k = kind ?? "";
            switch (k)
            {
                case "sym": return allocatedSymbolExists;   // a placed plant redraws from its symbol
                case "h1": case "h2": case "ph":
                    return !string.IsNullOrEmpty(current);  // an anchored area re-sweeps its fill; without its anchor there is nothing to sweep
                case "code": return true;                   // a placed tag re-generates its text
                default: return false;                      // anything else does not redraw
            }
        }

        // The family a delta kind writes into its verdict, or null for a kind that has no act.
        public static string DeltaFamilyOf(string kind, bool currentEmpty)
        {
            switch (kind ?? "")
            {
                case "sym": return "style";
                case "h1": case "h2": case "ph": return currentEmpty ? "gap" : "style";
                case "notalloc": case "miss": return "gap";
                case "cob": case "c1": case "c2": case "code": case "cobw": case "tagfp2": case "wirestyle":
                    return "code";
                case "ovr": case "layer": case "scale": case "share": return "fault";
                case "lay": return "fault";
                case "border": return "fault";
                case "wiremoved": return "fault";
                case "codestyle": return "codes";
                case "unread": return "unread";
                case "unit": return "unit";
                default: return null;                               // never an act for an item that has none
            }
        }

        /// <summary>
        /// The single extent a faulty scale (<see cref="ScaleFault"/>) is restated to. False when the
        /// scale has no fault.
        /// </summary>
        public static bool ScaleResetTo(double x, double y, out double s)
        {
            // s is set before any return because it is an out parameter; it stays 1 when there is
            // no fault or the scale collapsed.
            s = 1;
            if (ScaleFault(x, y).Length == 0) return false;    // nothing here to restate
            if (Math.Abs(x) < 1e-9 || Math.Abs(y) < 1e-9) return true;   // collapsed: restated to 1
            // The larger axis wins, so (2, 1.5) restates to 2 on both axes; a negative axis
            // restates to its magnitude, so a mirror is lost.
            s = Math.Max(Math.Abs(x), Math.Abs(y));
            return true;
        }

        public static string ScaleFault(double x, double y)
        {
            // Either axis within 1e-9 of zero is a collapse, reported before any ratio so that the
            // division below never sees a zero divisor.
            if (Math.Abs(x) < 1e-9 || Math.Abs(y) < 1e-9) return "collapsed to zero";
            var hi = Math.Max(Math.Abs(x), Math.Abs(y));
            var lo = Math.Min(Math.Abs(x), Math.Abs(y));
            if (lo <= 0) return "";
            // The ratio of the larger axis to the smaller, so the result does not depend on which
            // axis is stretched: (2, 1) and (1, 2) both give 2. Anything up to 2% counts as
            // uniform.
            var r = hi / lo;
            // Invariant culture keeps the decimal point a dot on every machine: x=3, y=2 gives
            // "stretched 1.5:1 on one axis".
            return (r <= 1.02) ? "" : "stretched " + r.ToString("0.##", CultureInfo.InvariantCulture) + ":1 on one axis";
        }

        // The orphan judgement's verdict: a tag with no home claim, or already on its home, stays;
        // one within the move range nudges there; one past it is removed.
        public static Orphan OrphanVerdict(bool haveOwn, double nearestOwn, double onTol, double moveR)
        {
            if (!haveOwn) return Orphan.Leave;
            if (nearestOwn <= onTol) return Orphan.Leave;
            // A tag at exactly the move range still nudges; only a distance beyond it removes.
            // With onTol 0.5 and moveR 10, a distance of 10 nudges and 10.01 removes.
            return (nearestOwn <= moveR) ? Orphan.Nudge : Orphan.Remove;
        }

        // The re-style cascade's verdict: a tag still naming its own plant is left alone; otherwise
        // the nearer of the stored and the live plant decides, as for an orphan.
        public static Orphan RestyleVerdict(bool namesOwnPlant, bool haveOwn, double nearestStoredPlan, double nearestLivePlan, double onTol, double moveR)
        {
            if (namesOwnPlant) return Orphan.Leave;
            // Whichever of the stored and live positions lies nearer decides, so a tag near either
            // one is not removed.
            return OrphanVerdict(haveOwn, Math.Min(nearestStoredPlan, nearestLivePlan), onTol, moveR);
        }

        public static double PlanDistance(double ax, double ay, double bx, double by)
        {
            var dx = ax - bx;
            var dy = ay - by;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // A re-style re-points a tag whose stamped owner is gone when a plant stands within tolerance.
        public static bool RestyleRepoint(bool hasOwnerStamp, bool ownerAlive, double nearestPlan, double onTol)
        {
            // All three must hold: a tag with no stamp, or whose owner still stands, is never
            // re-pointed.
            return hasOwnerStamp && !ownerAlive && nearestPlan <= onTol;
        }

        // The clump heal's trust verdict: never on a scan with a handle warning, and never when the
        // scan resolved none of the clump's members.
        public static bool MayAutoHealClump(bool handleWarning, int resolved, int members)
        {
            if (handleWarning) return false;
            // A clump with no members may still heal; the bar applies only when the scan resolved
            // members and none of them was found.
            if (members > 0 && resolved == 0) return false;
            return true;
        }

        // True when every detail row of a group is a connector.
        public static bool ConnectorOnly(List<string[]> detail)
        {
            if (detail == null || detail.Count == 0) return false;
            foreach (var d in detail)
                if (d == null || d.Length == 0 || !string.Equals(d[0], "connector", StringComparison.Ordinal)) return false;
            return true;
        }

        // The nearest reading decides; past the reach, or not one of the own items, there is no relink.
        public static int RelinkPick(double[] planDist, bool[] ownItem, double reach)
        {
            if (planDist == null || ownItem == null || planDist.Length != ownItem.Length) return -1;
            int nearest = -1;
            double nd = double.MaxValue;
            for (int i = 0; i < planDist.Length; i++)
                if (planDist[i] < nd) { nd = planDist[i]; nearest = i; }
            // The negated comparison also rejects a NaN distance; every reading being NaN leaves
            // nearest at -1.
            if (nearest < 0 || !(nd <= reach)) return -1;   // no readings, or the nearest past reach
            // Only the single nearest reading is checked for ownership; a farther own item never
            // stands in for a nearer foreign one.
            return ownItem[nearest] ? nearest : -1;
        }

        // The drawing path inside a member key: what follows the first colon, cut at the first '|',
        // with any leading "id:" wrappings stripped. A volume letter ("C:\...") is never stripped.
        // Returns null when what is left holds no path separator.
        public static string PathInKey(string key)
        {
            string s = key ?? "";
            int c1 = s.IndexOf(':');
            // A colon as the last character leaves nothing to read, so the key holds no path.
            if (c1 < 0 || c1 == s.Length - 1) return null;                 // no path, or an empty remainder
            var rest = s.Substring(c1 + 1);
            int bar = rest.IndexOf('|');
            if (bar >= 0) rest = rest.Substring(0, bar);                   // the remainder after '|' is not a path
            while (true)
            {
                int c = rest.IndexOf(':');
                // A colon at index 1 is a drive letter and index 0 is an empty head; both stop the
                // stripping. For "id:x:C:\a\b.dwg", after the first cut "x:" is stripped and
                // "C:\a\b.dwg" is returned.
                if (c <= 1) break;                                         // end, or a volume letter ("C:\...") - never stripped
                var head = rest.Substring(0, c);
                // A head holding a slash is part of the path itself, so a colon further into a
                // path is never treated as a wrapping.
                if (head.IndexOf('\\') >= 0 || head.IndexOf('/') >= 0) break;   // part of a path, not a wrapping
                rest = rest.Substring(c + 1);
            }
            // A bare name such as "abc" is not a path, which is why the method returns null here.
            if (rest.IndexOf('\\') < 0 && rest.IndexOf('/') < 0) return null;       // no separator: no path
            return rest;
        }

        // One job string's value ("J:" + value), or null when the text does not carry one.
        public static string JobTagValue(string s)
        {
            // Length must exceed 2, so "J:" alone has no value; the check is case-sensitive and
            // "j:x" is rejected.
            if (s == null || s.Length <= 2 || s[0] != 'J' || s[1] != ':') return null;
            var v = s.Substring(2);
            return v.Length > 0 ? v : null;
        }

        // Which reference a walk roots at: the drawing's own job wins, then the open job.
        public static JobRef ReferenceKind(string drawingJob, string openJob)
        {
            // A job made only of whitespace counts as no job at all, the same as in ReferenceJob.
            if (!string.IsNullOrEmpty((drawingJob ?? "").Trim())) return JobRef.Drawing;
            if (!string.IsNullOrEmpty((openJob ?? "").Trim())) return JobRef.OpenJob;
            return JobRef.None;
        }

        // The job a reference is made to, trimmed: the drawing's stamp, else the open job.
        public static string ReferenceJob(string drawingJob, string openJob)
        {
            var d = (drawingJob ?? "").Trim();
            if (d.Length > 0) return d;
            return (openJob ?? "").Trim();
        }

        // Whose an object is, against the job that is open.
        public static Whose WhoseVerdict(string jobOnObject, string jobYouAreIn)
        {
            var on = (jobOnObject ?? "").Trim();
            if (on.Length == 0) return Whose.DoesNotSay;   // the object says nothing
            var here = (jobYouAreIn ?? "").Trim();
            if (here.Length == 0) return Whose.NoJobOpen;  // no job to compare against
            // Ordinal and case-sensitive after trimming: " A1 " matches "A1", but "a1" does not.
            return string.Equals(on, here, StringComparison.Ordinal) ? Whose.ThisJob : Whose.AnotherJob;
        }

        public enum Whose { DoesNotSay, ThisJob, AnotherJob, NoJobOpen }
        public enum JobRef { Drawing, OpenJob, None }

        // An open drawing is read live when there is no snapshot, or it was modified since its save.
        public static bool WalkOpenDrawingLive(bool hasSnapshot, bool modifiedSinceSave)
        {
            if (!hasSnapshot) return true;
            return modifiedSinceSave;
        }

        // The block's own tags decide: the mapped attribute if the block has it, else the literal
        // role name; the quantity never takes the tag the code already took.
        public static void ResolveTagRoles(IList<string> tags, string codeAttr, string qtyAttr,
            out string codeTag, out string qtyTag)
        {
            codeTag = Pick(tags, codeAttr, "CODE", null);
            // The code tag is passed as taken, so when the mapped quantity tag is the same as the
            // code tag the quantity falls back to the literal "QTY", or to null.
            qtyTag = Pick(tags, qtyAttr, "QTY", codeTag);
        }

        private static string Pick(IList<string> tags, string mapped, string literal, string taken)
        {
            if (tags == null) return null;
            if (!string.IsNullOrEmpty(mapped))
                foreach (var t in tags)
                    if (t != null && string.Equals(t, mapped, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(t, taken, StringComparison.OrdinalIgnoreCase)) return t;
            foreach (var t in tags)
                if (t != null && string.Equals(t, literal, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(t, taken, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        // A tag's landing, read neutrally: field 0 is replaced by "0", the rest kept.
        public static string LandingNeutral(string fields)
        {
            if (string.IsNullOrEmpty(fields)) return fields;
            int i = fields.IndexOf('\u001f');
            return i < 0 ? fields : "0" + fields.Substring(i);
        }

        // A geometry fingerprint without its leading bubble path: from the first '|' on.
        public static string GeoSansLanding(string geoFp)
        {
            if (string.IsNullOrEmpty(geoFp)) return geoFp;
            int i = geoFp.IndexOf('|');
            return i < 0 ? geoFp : geoFp.Substring(i);             // drop bubble path name: "|p1^u1|pX;pY;..."
        }

        // Two landings that are the same extent said in two unit spellings: fields 1 and 3 equal,
        // fields 0 and 2 in one common ratio, and that ratio one of the standard unit factors.
        public static bool IsUnitSpellingOf(string got, string want)
        {
            try
            {
                if (string.IsNullOrEmpty(got) || string.IsNullOrEmpty(want)) return false;
                // Limiting the split to four keeps any further separators inside field 3, so the
                // style is compared whole.
                var g = got.Split(new[] { '\u001f' }, 4);
                var w = want.Split(new[] { '\u001f' }, 4);
                if (g.Length < 4 || w.Length < 4) return false;
                if (!string.Equals(g[1], w[1], StringComparison.Ordinal)) return false;   // unit word must match
                if (!string.Equals(g[3], w[3], StringComparison.Ordinal)) return false;   // tag style too
                var iv = System.Globalization.CultureInfo.InvariantCulture;
                double r = 0;           // the factor ratio g/w must agree across both fields
                foreach (int f in new[] { 0, 2 })
                {
                    double gv, wv;
                    // NumberStyles.Any in invariant culture accepts thousands commas, so "1,000"
                    // reads as 1000.
                    if (!double.TryParse(g[f], System.Globalization.NumberStyles.Any, iv, out gv)) return false;
                    if (!double.TryParse(w[f], System.Globalization.NumberStyles.Any, iv, out wv)) return false;
                    if (gv == 0 && wv == 0) continue;                  // identical zero
                    if (gv == 0 || wv == 0) return false;             // one collapsed, other scaled: not a spelling
                    var q = gv / wv;
                    // Field 0 fixes the ratio and field 2 must agree with it to within one part in
                    // a million: 25.4/1 and 50.8/2 both give 25.4 and agree.
                    if (r == 0) r = q; else if (Math.Abs(q - r) > Math.Abs(r) * 1e-6) return false;   // factors proportional
                }
                // Both numeric fields zero leaves no ratio to judge from.
                if (r == 0) return false;
                if (Math.Abs(r - 1.0) < 1e-9) return false;       // unity carries no unit story to alias
                double[] ladder = { 1, 10, 1000, 25.4, 304.8 };
                foreach (var a in ladder)
                    foreach (var b in ladder)
                    {
                        if (a == b) continue;
                        // Each ordered pair of factors gives a ratio, including inverses: 1000/10
                        // = 100 and 10/1000 = 0.01, so the direction of the conversion does not
                        // matter.
                        var std = a / b;
                        if (Math.Abs(r - std) < Math.Abs(std) * 1e-6) return true;   // same extent, different spelling
                    }
                return false;
            }
            catch { return false; }
        }

        // Whether a tag's paths show on a tile. With no tile and not paperwork, every tag shows;
        // on paperwork only tags without any path show.
        public static bool ShowsOnTile(IList<string> paths, string tile, bool tileIsPaperwork)
        {
            // With a tile set and not paperwork, only a tag naming that tile shows; a tag with no
            // paths then never shows.
            if (tile == null && !tileIsPaperwork) return true;
            bool any = false;
            if (paths != null)
                foreach (var x in paths)
                    if (!string.IsNullOrEmpty(x))
                    {
                        any = true;
                        if (!tileIsPaperwork && string.Equals(x, tile, StringComparison.OrdinalIgnoreCase)) return true;
                    }
            return tileIsPaperwork && !any;
        }

        // The saved prefs' look against the drawing's: stale when they differ beyond a landing,
        // a bubble path, or a unit spelling of the same extent.
        public static bool PrefsStyleStale(string gotFields, string expectFields)
        {
            // Missing fields on either side mean there is nothing to compare, which counts as not
            // stale.
            if (string.IsNullOrEmpty(gotFields) || string.IsNullOrEmpty(expectFields)) return false;
            // The landing and the bubble path are neutralised on both sides before comparing, so a
            // difference in either alone is never stale.
            var got = TagStyleWords.BubblePathNeutral(LandingNeutral(gotFields));
            var want = TagStyleWords.BubblePathNeutral(LandingNeutral(expectFields));
            if (string.Equals(got, want, StringComparison.Ordinal)) return false;
            return !IsUnitSpellingOf(got, want);
        }

        // How a heal of this kind is told: with a receipt, silently, or as a notice.
        public static HealAct HealActFor(string kind)
        {
            switch (kind ?? "")
            {
                case "miscount": return HealAct.Receipt;
                case "text": return HealAct.Receipt;
                case "drift": return HealAct.Receipt;
                case "orphan": return HealAct.Receipt;
                case "item": return HealAct.Receipt;
                case "relink": return HealAct.Receipt;
                case "follow": return HealAct.Silent;
                case "linegone": return HealAct.Notice;
                case "wireorphan": return HealAct.Notice;
                default: return HealAct.Notice;
            }
        }

        // Kinds that say the audit could not judge are not counted as faults.
        public static bool CountsAsFault(string kind)
        {
            switch (kind ?? "")
            {
                case "":
                case "canttell":
                case "unjudged":
                case "scanfailed":
                case "unlisted":
                    return false;
                default:
                    return true;
            }
        }

        public static bool MayEraseTag(string kind)
        {
            return string.Equals(kind, "orphan", StringComparison.Ordinal);
        }

        // A transient is dropped once its document is closed, kept while its document is not the
        // current one or its erase failed, and freed otherwise.
        public static Transient MayFreeTransient(bool documentStillOpen, bool isCurrentDocument, bool eraseSucceeded)
        {
            // A closed document drops the transient whatever its erase did. While the document is
            // open, a failed erase or a non-current document keeps it for a later try.
            if (!documentStillOpen) return Transient.Drop;
            if (!isCurrentDocument) return Transient.Keep;
            if (!eraseSucceeded) return Transient.Keep;
            return Transient.Free;
        }

        public static TagRows TagRowsFor(bool styleDiffers, bool nonBubbleDiffers, bool wornOther)
        {
            // A differing style is stale unless the only difference is the bubble and the tag is
            // worn by another, in which case it reads as worn.
            if (styleDiffers && (nonBubbleDiffers || !wornOther)) return TagRows.Stale;
            if (wornOther) return TagRows.Worn;
            return TagRows.None;
        }

        // Which of the two layer slots is short, and by how many.
        public static bool MissingLayer(int h1, int h2, int laid, out int slot, out int n)
        {
            slot = -1;
            n = 0;
            // Placed items reduce slot 0's count, clamped at zero. For h1=5, h2=1, laid=2: open is
            // 3, which exceeds h2, so slot 1 is short by 2.
            int open = Math.Max(0, h1 - laid);
            if (open > h2)
            {
                slot = 1;
                n = open - h2;
                return true;
            }
            // This branch is reached only when slot 1 is not short; it compares the raw h1, not
            // the open count.
            if (h2 > h1)
            {
                slot = 0;
                n = h2 - h1;
                return true;
            }
            return false;
        }

        private const int WM_KEYDOWN = 0x0100;
        private const long VK_ESCAPE = 0x1B;

        public static bool IsEscKeyDown(int message, long wParam)
        {
            // This matches the Win32 WM_KEYDOWN message with the Escape virtual-key code.
            return message == WM_KEYDOWN && wParam == VK_ESCAPE;
        }

        public enum HealAct { Notice, Silent, Receipt }
        public enum Orphan { Leave, Nudge, Remove }
        public enum TagRows { None, Stale, Worn }
        public enum Transient { Free, Keep, Drop }
    }
}
