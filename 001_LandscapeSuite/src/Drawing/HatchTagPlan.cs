using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Annotation;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The one plan for tagging the untagged areas: the dry run draws it, the real pass lays it.
    /// The suite's area hatches no tag claims are handed to the tidy engine as area targets, with
    /// the plants and the tags already drawn as obstacles; each engine tag becomes a planned tag.
    /// </summary>
    public static class HatchTagPlan
    {
        private static int _salt = Environment.TickCount & 0x7fffffff;
        private static string _previewFp;

        /// <summary>A fresh per-run rotation for the candidate orderings.</summary>
        public static int NextSalt()
        {
            _salt = (int)((_salt * 1103515245L + 12345L) & 0x7fffffff);
            HatchTagEngine.RunSalt = _salt;
            return _salt;
        }

        /// <summary>Remembers the picture on screen (its fingerprint).</summary>
        public static void RememberPreview(string fingerprint) { _previewFp = fingerprint; }

        /// <summary>The salt a real pass lays with: the previewed one while the picture on screen
        /// still stands for this scope (so the pass lays what was shown), else a fresh one.</summary>
        internal static int SaltForRun(Document doc, HashSet<string> handles)
        {
            if (_previewFp != null && string.Equals(_previewFp, Fingerprint(doc, handles), StringComparison.Ordinal))
            {
                HatchTagEngine.RunSalt = _salt;
                return _salt;
            }
            return NextSalt();
        }

        /// <summary>What the plan would be made from: the untagged areas in scope (handle and
        /// outline) and how many tags stand. Changes when either changes.</summary>
        public static string Fingerprint(Document doc, HashSet<string> handles)
        {
            if (doc == null) return "";
            var words = new List<string>();
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    int all, unread; string why;
                    foreach (HatchRegion r in HatchTagAll.UntaggedRegions(doc.Database, tr, handles, out all, out unread, out why))
                        words.Add(r.SourceHandle + "@" + r.MinX.ToString("0.###", CultureInfo.InvariantCulture) + ","
                            + r.MinY.ToString("0.###", CultureInfo.InvariantCulture) + ","
                            + r.MaxX.ToString("0.###", CultureInfo.InvariantCulture) + ","
                            + r.MaxY.ToString("0.###", CultureInfo.InvariantCulture));
                    words.Add("tags:" + HatchTagAll.TaggedHandles(doc.Database, tr).Count.ToString(CultureInfo.InvariantCulture));
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("HatchTagPlan.Fingerprint", ex); }
            words.Sort(StringComparer.Ordinal);
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", words.ToArray())))).Replace("-", "");
        }

        /// <summary>The plan. handles limits it to those areas (null: every area); spacing, boxW and
        /// boxH, when above 0, seed the anchors from the spot finder instead of the engine's own
        /// choice; preview marks a dry run (nothing is stamped or dealt).</summary>
        public static HatchTagPlanResult Build(Document doc, Transaction tr, HashSet<string> handles,
            double spacing, double boxW, double boxH, int salt, Stopwatch sw, bool preview)
        {
            var res = new HatchTagPlanResult { Salt = salt, BoxW = boxW, BoxH = boxH };
            Database db = doc.Database;
            // The roll call: the areas the tags already drawn claim. A drawing whose tags cannot
            // be read is refused, since tagging could then lay a second tag on a first.
            List<HatchRegion> regions;
            int all, unread; string why;
            regions = HatchTagAll.UntaggedRegions(db, tr, handles, out all, out unread, out why);
            if (why != null) { res.RollCallBroken = true; res.RollCallWhy = why; return res; }
            res.Unreadable = unread;
            res.Covered = all - regions.Count;
            // The tags whose area moved from under them are re-laid: their areas join the plan.
            try
            {
                CalloutPlacer.AdriftRoll roll = CalloutPlacer.FindAdrift(db, tr);
                if (roll.Failed != null) res.AdriftFailed = roll.Failed;
                res.AdriftUnjudged = roll.Unjudged;
                foreach (CalloutPlacer.AdriftTag a in roll.Tags)
                    if (a.IsArea && !a.TagId.IsNull) res.AdriftTags.Add(a.TagId);
            }
            catch (System.Exception ex) { res.AdriftFailed = ex.Message; }
            if (regions.Count == 0)
            {
                res.FillNote = all == 0 ? "no area hatch of the suite's is in this drawing"
                             : handles != null ? "every area picked is already tagged" : "every area is already tagged";
                return res;
            }
            if (unread > 0) res.FillNote = unread + " area(s) could not be read";

            CalloutPlacer.ComputedTagSession sess = CalloutPlacer.BeginComputedTags(doc, db);
            res.Sess = sess;
            TidyUnits tu = TidyBridge.UnitsOf(db);
            LeaderLadder.Geometry geo = HatchTagLadder.Geo(sess, tu.K);
            res.Geo = geo;
            TidyOptions to = TidyBridge.Options(true, sess, geo, tu, () => BlockTagPlan.UserPressedEsc());
            var fr = new TidyBridge.Frame(sess.X, sess.Y);
            var inp = new TidyInput { K = tu.K, M = tu.M, O = to, What = "areas" };
            // Anchors from the spot finder, when asked for: one spot per area.
            var seeds = new Dictionary<string, Point2d>(StringComparer.Ordinal);
            if (spacing > 0 && boxW > 0 && boxH > 0)
                foreach (HatchTagEngine.TagSpot s in HatchTagEngine.Compute(regions, spacing, boxW, boxH, true).Spots)
                    if (s.SourceHandle != null && !seeds.ContainsKey(s.SourceHandle)) seeds[s.SourceHandle] = s.P;
            for (int i = 0; i < regions.Count; i++)
            {
                HatchRegion r = regions[i];
                var t = new TidyTarget { Id = "h" + i.ToString(CultureInfo.InvariantCulture), Code = r.Identity, Kind = TidyKind.Area };
                t.Rings = r.Loops.ConvertAll(l => Array.ConvertAll(l, p => fr.To(p)));
                Point2d seed;
                if (seeds.TryGetValue(r.SourceHandle ?? "", out seed)) { Pt sp = fr.To(seed); t.X = sp.X; t.Y = sp.Y; }
                else { Pt c = fr.To(new Point2d((r.MinX + r.MaxX) / 2, (r.MinY + r.MaxY) / 2)); t.X = c.X; t.Y = c.Y; }
                inp.Targets.Add(t);
            }
            inp.Bounds = TidyBridge.Site(inp.Targets, to);
            var fixB = new List<double[]>(); var fixP = new List<Point3d>(); var fixL = new List<Point3d[]>();
            CalloutPlacer.ExistingTagObstacles(db, sess, fixB, fixP, fixL, null);
            List<BlockInfo> plants = CalloutPlacer.PlantInfos(doc);
            foreach (BlockInfo b in plants) if (b.Hull != null) res.BlockHulls.Add(new KeyValuePair<string, Point2d[]>(b.Owner, b.Hull));
            TidyBridge.Obstacles(inp, fr, plants, fixB, fixL, null);
            TidyBridge.Covers(inp, fr, db, tr);

            TidyResult er = TidyEngine.Run(inp);
            res.Engine = er;
            res.Layout = er.Layout ?? res.Layout;
            res.LimitsLine = TidyBridge.LimitsLine(er.Limits, tu);
            string stop = TidyBridge.SafetyStop(er, inp, db);
            if (stop != null) { res.Stopped = true; res.StopWhy = stop; return res; }
            if (er.Stopped) { res.Stopped = true; res.StopWhy = er.Cut ?? "Esc"; }
            var byId = new Dictionary<string, TidyTag>(StringComparer.Ordinal);
            foreach (TidyTag tt in er.Tags) if (tt != null && tt.Id != null) byId[tt.Id] = tt;
            for (int i = 0; i < regions.Count; i++)
            {
                HatchRegion r = regions[i];
                TidyTag tt;
                if (!byId.TryGetValue("h" + i.ToString(CultureInfo.InvariantCulture), out tt)) { res.EngineSkipped++; continue; }
                LeaderLadder.Candidate cand = TidyBridge.Candidate(fr, tt, geo, er.Layout);
                var p = new HatchPlannedTag
                {
                    Index = res.Tags.Count + 1,
                    Identity = r.Identity, Display = r.Display, SourceHandle = r.SourceHandle,
                    VariantKey = r.VariantKey ?? "",
                    AreaJob = Math.Abs(r.AreaDwg) * CountEngine.JobAreaPerUnitOf(db),
                    Seed = fr.From(new Pt(inp.Targets[i].X, inp.Targets[i].Y)),
                    Anchor = fr.From(tt.Anchor),
                    Engine = true, EngineTag = tt, Geo = geo,
                    Win = tt.Clear ? cand : null,
                    LeastBad = cand,
                    LeastBadHits = tt.Clear ? null : tt.How,
                    Phase = cand == null ? 0 : Math.Max(1, cand.Round),
                };
                p.AnchorCandidates.Add(p.Anchor);
                if (tt.Forced) res.Negotiated++;
                res.Tags.Add(p);
                res.Anchors.Add(p.Anchor);
            }
            if (sw != null) HatchTagLog.Line("plan: " + res.Tags.Count + " area tag(s) in " + sw.ElapsedMilliseconds + " ms" + (preview ? " (dry run)" : ""));
            return res;
        }
    }
}
