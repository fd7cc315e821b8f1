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
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Annotation
{
    /// <summary>
    /// The plan for tagging the untagged plants: the plants no standing tag speaks for, gathered
    /// into clumps of the same plant where Group the Same Plant is on, handed to the tidy engine
    /// with the plants and the standing tags as obstacles; each engine tag becomes a planned tag.
    /// </summary>
    public static class BlockTagPlan
    {
        private static readonly Dictionary<Database, double> _mPerUnit = new Dictionary<Database, double>();
        private static string _shownFp;
        private static int _shownTags = -1;

        /// <summary>Esc (or Cancel on the progress strip) was pressed.</summary>
        public static bool UserPressedEsc()
        {
            if (UI.TagProgress.StopNow) return true;
            bool esc = ActPulse.EscPressed();
            if (esc) UI.TagProgress.EscSeen();
            return esc;
        }

        /// <summary>Metres in one unit of the drawing (kept per drawing once read).</summary>
        public static double MetersPerUnit(Database db)
        {
            double m;
            lock (_mPerUnit)
                if (db != null && _mPerUnit.TryGetValue(db, out m)) return m;
            double mm = 1.0;
            try { mm = ThumbnailService.MmPerUnitOf(db); } catch { mm = 1.0; }
            m = (mm > 1e-12 ? mm : 1.0) / 1000.0;
            if (db != null) lock (_mPerUnit) _mPerUnit[db] = m;
            return m;
        }

        /// <summary>What a plan would be made from: the untagged plants in scope and where they
        /// stand, and how many plants the standing tags speak for.</summary>
        public static string Fingerprint(Document doc, HashSet<ObjectId> scope)
        {
            var words = new List<string>();
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    int lost;
                    HashSet<string> claimed = CalloutPlacer.TaggedPlantHandles(doc.Database, tr, out lost);
                    foreach (BlockInfo b in CalloutPlacer.PlantInfos(doc))
                    {
                        if (claimed.Contains(b.Owner)) continue;
                        words.Add(b.Owner + "@" + b.P.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + b.P.Y.ToString("0.###", CultureInfo.InvariantCulture));
                    }
                    words.Add("claimed:" + claimed.Count.ToString(CultureInfo.InvariantCulture));
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("BlockTagPlan.Fingerprint", ex); }
            if (scope != null) words.Add("scope:" + string.Join(",", scope.Select(i => i.Handle.ToString()).OrderBy(h => h, StringComparer.Ordinal)));
            words.Sort(StringComparer.Ordinal);
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", words.ToArray())))).Replace("-", "");
        }

        /// <summary>What changed since the plan last shown (the at-once plan), in words; null when
        /// nothing did or none was shown.</summary>
        public static string WhatChangedSincePreview(string fingerprintNow, int tagsNow)
        {
            if (_shownFp == null || fingerprintNow == null) return null;
            if (string.Equals(_shownFp, fingerprintNow, StringComparison.Ordinal) && _shownTags == tagsNow) return null;
            if (_shownTags >= 0 && _shownTags != tagsNow)
                return "the plan now has " + tagsNow + " tag(s) where it showed " + _shownTags;
            return "the untagged plants";
        }

        /// <summary>The plan. scope limits it to those plants (null: all); many plans every untagged
        /// plant (clumps included) rather than the one given; code and qty are the words a single
        /// tag will print (its bubble is sized to them); driftCheck re-lays the tags whose arrow
        /// left the plant they name; bedLook is the bed tags' look for this run.</summary>
        public static TagPlan Build(Document doc, Transaction tr, Stopwatch sw, HashSet<ObjectId> scope, bool many,
            string code, string qty, bool driftCheck, BedLook? bedLook = null)
        {
            var plan = new TagPlan { NameOf = new Dictionary<string, string>(StringComparer.Ordinal) };
            Database db = doc.Database;
            HashSet<string> claimed;
            try
            {
                int lost;
                claimed = CalloutPlacer.TaggedPlantHandles(db, tr, out lost);
                plan.RollCallLost = lost;
            }
            catch (Exception ex) { plan.RollCallBroken = true; plan.RollCallWhy = ex.Message; return plan; }
            if (driftCheck)
            {
                try
                {
                    CalloutPlacer.AdriftRoll roll = CalloutPlacer.FindAdrift(db, tr);
                    plan.AdriftFailed = roll.Failed;
                    plan.AdriftUnjudged = roll.Unjudged;
                    foreach (CalloutPlacer.AdriftTag a in roll.Tags)
                    {
                        if (a.IsArea || a.TagId.IsNull) continue;
                        if (scope != null && !scope.Contains(a.SubjectId)) { plan.AdriftHeldBack++; continue; }
                        plan.AdriftTags.Add(a.TagId);
                        if (!string.IsNullOrEmpty(a.SubjectHandle)) claimed.Remove(a.SubjectHandle);
                    }
                }
                catch (Exception ex) { plan.AdriftFailed = ex.Message; }
            }
            List<BlockInfo> all = CalloutPlacer.PlantInfos(doc);
            var ids = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (BlockInfo b in all)
            {
                ObjectId id;
                if (b.Owner != null && CalloutPlacer.TryHandle(db, b.Owner, out id)) ids[b.Owner] = id;
            }
            var todo = all.Where(b => b.Owner != null && !claimed.Contains(b.Owner)
                && (scope == null || (ids.ContainsKey(b.Owner) && scope.Contains(ids[b.Owner])))).ToList();
            plan.Processed = todo.Count;
            if (todo.Count == 0) return plan;
            foreach (BlockInfo b in todo)
                if (!plan.NameOf.ContainsKey(b.Pid))
                {
                    string nm = b.Pid;
                    try { var bd = Data.Db.GetJobBlock(b.Pid); if (bd != null && !string.IsNullOrEmpty(bd.Name)) nm = bd.Name; } catch { }
                    plan.NameOf[b.Pid] = nm;
                }

            // The bed law, where many are planned: in bedLook (the setting where none is given) a
            // bed is boxed, or each species with two or more unclaimed plants in it gets one leader
            // (a clump stamped with its bed); plants a bed tag takes or a standing stamp covers
            // get no tag of their own.
            if (many)
            {
                Dictionary<string, string> bedOf = CalloutPlacer.BedOfPlants(db, tr);
                HashSet<string> bedClaims = CalloutPlacer.ClaimsFor(db, tr);
                var byHandle = new Dictionary<string, BlockInfo>(StringComparer.OrdinalIgnoreCase);
                var plants = new List<BedTagLaw.Plant>();
                foreach (BlockInfo b in all)
                {
                    string bed;
                    if (b.Owner == null || !bedOf.TryGetValue(b.Owner, out bed)) continue;
                    if (scope != null && !(ids.ContainsKey(b.Owner) && scope.Contains(ids[b.Owner]))) continue;
                    byHandle[b.Owner] = b;
                    plants.Add(new BedTagLaw.Plant { Handle = b.Owner, Pid = b.Pid, Bed = bed, Untagged = !claimed.Contains(b.Owner), Claimed = bedClaims.Contains(b.Owner) });
                }
                BedTagLaw.Plan bp = BedTagLaw.Groups(plants, CalloutPlacer.BedTagKeys(db, tr), bedLook ?? CalloutPlacer.BedLookNow());
                plan.BedBoxes.AddRange(bp.Boxes);
                foreach (BedTagLaw.Group g in bp.Leaders)
                {
                    var c = new Clump { Pid = g.Pid, Bed = g.Bed, Vk = byHandle[g.Members[0]].Vk ?? "" };
                    foreach (string h in g.Members) c.Members.Add(byHandle[h]);
                    plan.Clumps.Add(c);
                }
                plan.BedLeaders = bp.Leaders.Count;
                todo.RemoveAll(b => bp.Taken.Contains(b.Owner) || bp.Credited.Contains(b.Owner));
                if (todo.Count == 0 && plan.Clumps.Count == 0) return plan;
            }

            // Clumps of the same plant, where asked for.
            double mpu = MetersPerUnit(db);
            var singles = new List<BlockInfo>();
            if (many && AnnoSettings.Flag(AnnoSettings.ClumpEnabled, true))
            {
                int minCount = Math.Max(2, AnnoSettings.Int(AnnoSettings.ClumpMinCount, 3, 2, 1000));
                double distDu = AnnoSettings.Num(AnnoSettings.ClumpDistanceM, 3, 0.01, 10000) / mpu;
                double maxDu = AnnoSettings.Num(AnnoSettings.ClumpMaxExtentM, 30, 0, 100000) / mpu;
                foreach (Clump c in ClumpBuilder.Build(todo, all, distDu, minCount, maxDu))
                {
                    if (c.Members.Count >= minCount) plan.Clumps.Add(c);
                    else singles.AddRange(c.Members);
                }
                var inClumps = new HashSet<BlockInfo>(plan.Clumps.SelectMany(c => c.Members));
                foreach (BlockInfo b in todo) if (!inClumps.Contains(b) && !singles.Contains(b)) singles.Add(b);
            }
            else singles.AddRange(todo);

            CalloutPlacer.ComputedTagSession sess = CalloutPlacer.BeginComputedTags(doc, db);
            plan.Sess = sess;
            TidyUnits tu = TidyBridge.UnitsOf(db);
            LeaderLadder.Geometry geo = HatchTagLadder.Geo(sess, tu.K);
            plan.Geo = geo;
            TidyOptions to = TidyBridge.Options(false, sess, geo, tu, UserPressedEsc);
            if (to.Bubble != null && (code != null || qty != null))
                to.Bubble.HW = Math.Max(to.Bubble.HW, CalloutPlacer.BubbleHalfWFor(sess, code, qty));
            var fr = new TidyBridge.Frame(sess.X, sess.Y);
            var inp = new TidyInput { K = tu.K, M = tu.M, O = to, What = "plants" };
            var seats = new List<KeyValuePair<BlockInfo, Clump>>();
            foreach (Clump c in plan.Clumps)
            {
                var t = new TidyTarget { Id = "t" + seats.Count.ToString(CultureInfo.InvariantCulture), Code = c.Pid, Kind = TidyKind.Group, Members = new List<TidyMember>() };
                foreach (BlockInfo m in c.Members) { Pt p = fr.To(m.P); t.Members.Add(new TidyMember { Id = m.Owner, X = p.X, Y = p.Y, R = TidyBridge.RadiusOf(m) }); }
                Pt c0 = fr.To(c.Members[0].P); t.X = c0.X; t.Y = c0.Y;
                inp.Targets.Add(t);
                seats.Add(new KeyValuePair<BlockInfo, Clump>(c.Members[0], c));
            }
            foreach (BlockInfo b in singles)
            {
                Pt p = fr.To(b.P);
                inp.Targets.Add(new TidyTarget { Id = "t" + seats.Count.ToString(CultureInfo.InvariantCulture), Code = b.Pid, Kind = TidyKind.Plant, X = p.X, Y = p.Y, R = TidyBridge.RadiusOf(b) });
                seats.Add(new KeyValuePair<BlockInfo, Clump>(b, null));
            }
            inp.Bounds = TidyBridge.Site(inp.Targets, to);
            var fixB = new List<double[]>(); var fixP = new List<Point3d>(); var fixL = new List<Point3d[]>();
            CalloutPlacer.ExistingTagObstacles(db, sess, fixB, fixP, fixL,
                plan.AdriftTags.Count == 0 ? null : (Func<MLeader, bool>)(ml => plan.AdriftTags.Contains(ml.ObjectId)));
            TidyBridge.Obstacles(inp, fr, all, fixB, fixL, null);
            TidyBridge.Covers(inp, fr, db, tr);

            TidyResult er = TidyEngine.Run(inp);
            plan.Engine = er;
            plan.Layout = er.Layout ?? plan.Layout;
            plan.LimitsLine = TidyBridge.LimitsLine(er.Limits, tu);
            string stop = TidyBridge.SafetyStop(er, inp, db);
            if (stop != null) { plan.Stopped = true; plan.StopWhy = stop; return plan; }
            if (er.Stopped) { plan.Stopped = true; plan.StopWhy = er.OutOfTime ? "time budget" : (er.Cut ?? "Esc"); }
            var byId = new Dictionary<string, TidyTag>(StringComparer.Ordinal);
            foreach (TidyTag tt in er.Tags) if (tt != null && tt.Id != null) byId[tt.Id] = tt;
            for (int i = 0; i < seats.Count; i++)
            {
                TidyTag tt;
                if (!byId.TryGetValue("t" + i.ToString(CultureInfo.InvariantCulture), out tt)) continue;
                BlockInfo seat = seats[i].Key; Clump c = seats[i].Value;
                // The tag is laid from the engine's anchor: the member it chose, at the point it chose.
                if (c != null && !string.IsNullOrEmpty(tt.AnchorId))
                    foreach (BlockInfo m in c.Members) if (string.Equals(m.Owner, tt.AnchorId, StringComparison.OrdinalIgnoreCase)) { seat = m; break; }
                seat = new BlockInfo { P = fr.From(tt.Anchor), Owner = seat.Owner, Pid = seat.Pid, Vk = seat.Vk, Hull = seat.Hull, Rect = seat.Rect };
                LeaderLadder.Candidate cand = TidyBridge.Candidate(fr, tt, geo, er.Layout);
                var pt = new PlannedTag
                {
                    Index = plan.Tags.Count + 1,
                    Pid = seat.Pid,
                    Display = plan.NameOf.ContainsKey(seat.Pid) ? plan.NameOf[seat.Pid] : seat.Pid,
                    Clump = c, Seat = seat, Geo = geo,
                    Win = tt.Clear ? cand : null, LeastBad = cand,
                    LeastBadHits = tt.Clear ? null : tt.How,
                    Negotiated = tt.Forced,
                    Vk = c != null ? (c.Vk ?? "") : (seat.Vk ?? ""),
                    EngineTag = tt,
                };
                if (pt.Negotiated) plan.Negotiated++;
                plan.Tags.Add(pt);
            }
            if (many && !driftCheck)
            {
                _shownFp = Fingerprint(doc, scope);
                _shownTags = plan.Tags.Count;
            }
            if (sw != null) AnnoLog.Line("plan: " + plan.Tags.Count + " tag(s) for " + plan.Processed + " plant(s) in " + sw.ElapsedMilliseconds + " ms");
            return plan;
        }
    }
}
