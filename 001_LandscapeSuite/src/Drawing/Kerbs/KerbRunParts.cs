namespace LandscapeSuite.Drawing.Kerbs
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;
    using LandscapeSuite.Core;
    using LandscapeSuite.Core.Access;
    using LandscapeSuite.Core.Lay;
    using LandscapeSuite.Core.Placing;
    using LandscapeSuite.Core.SiteElements;
    using LandscapeSuite.Core.Types;
    using LandscapeSuite.Data;
    using LandscapeSuite.Core.Kerbs;

    /// <summary>
    /// One selected kerb or edging run: which member each part runs with, and what else the run supplies.
    /// </summary>
    internal static class KerbRunParts
    {
        // The part role of a fence's gates — "gate" alone, or "gate:<item>:<variant>" on a hand piece.
        internal const string GateMark = "gate";

        // The hand-piece key a channel's connection blocks are picked under.
        internal const string ConnectionMark = "connection";

        /// <summary>Lay the run and settle its site bill, with no other walls or fences to meet.</summary>
        internal static KerbLaid Lay(KerbLine line, KerbFamily fam, KerbRule rule, out List<KerbTally> extra)
        {
            return Lay(line, fam, rule, out extra, null);
        }

        /// <summary>
        /// Lay the run, then settle its SITE bill (a wall's seat/cladding, a fence's posts/infill/rails/gates)
        /// and its MEETINGS with <paramref name="others"/>, the walls and fences already on this site
        /// (SiteMeet.Others). A meeting that cannot be judged never refuses the run: it lays as counted.
        /// </summary>
        internal static KerbLaid Lay(KerbLine line, KerbFamily fam, KerbRule rule, out List<KerbTally> extra, IList<MeetOther> others)
        {
            KerbLaid laid = LayOnly(line, fam, rule, out extra);
            // The meetings run after the run is fully laid and its bill set, because
            // SiteMeet.Apply adds to that bill. Any failure is noted and the laid run is returned
            // unchanged.
            try { Meetings(laid, line, fam, rule, others); }
            catch (Exception ex) { Fault.Note("KerbRunParts — the run's meetings were not judged; its count stands without them", ex); }
            return laid;
        }

        /// <summary>
        /// Add what the run MEETS to its site bill (SiteMeet) and a note for each meeting. Only a wall or a
        /// fence run is judged; a run with no others keeps what it had.
        /// </summary>
        private static void Meetings(KerbLaid laid, KerbLine line, KerbFamily fam, KerbRule rule, IList<MeetOther> others)
        {
            if (laid == null || others == null || others.Count == 0) return;
            KerbMember st = fam.StraightOr(rule.PickedKey);
            string sort = HardKind.RunSort(rule.ItemId, st.VariantKey);
            // A sort with no site card is neither a wall nor a fence, so nothing is met.
            if (SiteCards.CardOf(sort, "") == "") return;             // not a wall or a fence: no meeting to judge
            string kind;
            var vals = Db.VariantValsOf(rule.ItemId, rule.PickedKey, out kind);
            string buildOf = "";
            // A run that is neither wall nor fence would be judged by its structural width, but
            // the card check above has already returned for those.
            double mine = st.Spec.W.Value;                            // no variant card: its structural thickness
            string jointEvery = "";                                   // a tile joint every what (a wall's own card)
            if (string.Equals(sort, "Wall", StringComparison.OrdinalIgnoreCase))
            {
                var wc = SiteRead.Wall(st.VariantKey, vals);
                buildOf = wc.BuiltOf;
                mine = wc.T;
                jointEvery = wc.JointsEvery > 0 ? "every " + MadeUnits.Short(wc.JointsEvery) : "";
            }
            else if (string.Equals(sort, "Fence", StringComparison.OrdinalIgnoreCase))
                mine = FenceCard.Of(st.VariantKey, vals).Post;        // a fence is judged by its posts
            // a run set ON a wall meets no wall
            if (rule.Way == "onwall")
                others = others.Where(x => !string.Equals(x.Sort, "Wall", StringComparison.OrdinalIgnoreCase)).ToList();
            if (others.Count == 0) return;
            // The 50 is passed unchanged to SiteMeet.Find together with the run's own thickness.
            List<Meet> found = SiteMeet.Find(line, sort, buildOf, others, mine, 50, rule.Meets);
            if (found.Count == 0) return;
            SiteMeet.Apply(laid.Bill, found, jointEvery);             // the bonded blocks / fixings, and a wall's joint work
            foreach (var meet in found) laid.Notes.Add(SiteMeet.Words(meet));
        }

        private static KerbLaid LayOnly(KerbLine line, KerbFamily fam, KerbRule rule, out List<KerbTally> extra)
        {
            extra = new List<KerbTally>();
            KerbMember st = fam.StraightOr(rule.PickedKey);
            // The variant's SORT sets the run's site bill; with none, the member's own application stands.
            string sort = HardKind.RunSort(rule.ItemId, st.VariantKey);
            // An empty sort falls back to the member's application; a null application becomes
            // empty, which matches no sort and lays as plain kerb.
            if (sort.Length == 0) sort = st.Spec.Application ?? "";
            bool edging = string.Equals(sort, "Edging", StringComparison.OrdinalIgnoreCase);
            bool channel = string.Equals(sort, "Channel", StringComparison.OrdinalIgnoreCase);

            // A FENCE or a WALL along a path: its site work is a set of posts (with infill or rails) and its own
            // bill, not a row of kerb blocks — handled apart. (The read is best-effort: a run whose parts will
            // not read still lays.)
            Dictionary<string, string> vals;
            // A read failure leaves an empty value set, so fence, wall and channel cards are built
            // from defaults rather than refusing the run.
            try { string kindOfVariant; vals = Db.VariantValsOf(rule.ItemId, rule.PickedKey, out kindOfVariant); }
            catch (Exception ex) { Fault.Note("KerbRunParts — the run's parts were not read", ex); vals = new Dictionary<string, string>(); }
            if (string.Equals(sort, "Fence", StringComparison.OrdinalIgnoreCase))
                return LayFence(line, rule, st, vals, extra);
            if (string.Equals(sort, "Wall", StringComparison.OrdinalIgnoreCase))
                return LayWall(line, rule, st, vals, extra);

            KerbLaid laid = KerbLayout.Lay(line, fam, rule.Options());
            // A COPING run settles its copings over the laid run.
            if (string.Equals(sort, "Coping", StringComparison.OrdinalIgnoreCase))
                CopingRun.Apply(laid, fam, line.Closed);
            if (edging)
            {
                // An edging run supplies stakes for its main blocks.
                int mains = laid.Pieces.Count(p => p.Member != null && p.Member.VariantKey == st.VariantKey);
                int stakesOf = RunParts.Stakes(mains, st.Spec.Stakes);
                if (stakesOf > 0)
                    extra.Add(new KerbTally
                    {
                        VariantKey = st.VariantKey, VariantId = st.VariantId ?? "", Code = st.Mark,
                        Cuts = { new KeyValuePair<string, int>("stakes (supply)", stakesOf) }
                    });
            }
            // A channel sets an END CAP at every open end.
            int caps = 0;
            if (channel && fam.EndCap != null)
            {
                // EndCaps is given only whether the line is closed, so a closed channel can come
                // back with zero caps and add no row.
                int capsOf = RunParts.EndCaps(line.Closed);
                if (capsOf > 0)
                    extra.Add(new KerbTally { VariantKey = fam.EndCap.VariantKey, VariantId = fam.EndCap.VariantId ?? "", Code = fam.EndCap.Mark, Whole = capsOf });
                caps = capsOf;
            }
            if (channel)
            {
                // The channel's bill: every outlet laid on the run and every hand-picked connection counts as an
                // outlet, with the end caps, the outlet's length and its sump.
                var ch = ChannelCard.Of(st.VariantKey, vals);
                // Outlets laid on the run and hand-picked connection blocks are counted together
                // as outlets for the bill.
                int outlets = laid.Pieces.Count(p => p.Member != null && p.Member.Piece == "outlet")
                            + rule.Hand.Count(h => (h.VariantKey ?? "") == ConnectionMark);
                double lLen = fam.Outlet == null ? 0 : fam.Outlet.Spec.L.Value;
                double sumpLen = 0;
                if (fam.Outlet != null)
                {
                    // Any failure reading the outlet's sump leaves the sump length at 0, and the
                    // bill is still built.
                    try { string k2; var v2 = Db.VariantValsOf(rule.ItemId, fam.Outlet.VariantKey, out k2); sumpLen = ChannelCard.Of(fam.Outlet.VariantKey, v2).Num("chan_sump").Value; }
                    catch { sumpLen = 0; }
                }
                // The channel's bill replaces whatever bill the layout gave the run.
                laid.Bill = ch.Bill(outlets, caps, lLen, sumpLen);
            }
            return laid;
        }

        /// <summary>Every wall and fence run already placed on the drawing — the site the meetings are judged
        /// against (SiteMeet.Others). Each other kerb run is read back with its sort and its width (a wall's
        /// thickness, a fence's post, else its kerb width); runs of any other sort and this run itself are
        /// skipped. A read that fails leaves the list as far as it got.</summary>
        internal static List<MeetOther> Others(Database db, Transaction tr, string selfRunId, double mmPerU)
        {
            var list = new List<MeetOther>();
            try
            {
                foreach (var r in RunRecords.ReadAll(db, tr))
                {
                    // The run being laid is skipped by its id, so it never meets itself.
                    if (r == null || r.Kind != "kerb" || r.Id == selfRunId) continue;
                    var other = KerbRule.Parse(r.Extra ?? "");
                    string sort = HardKind.RunSort(other.ItemId, other.PickedKey);
                    if (SiteCards.CardOf(sort, "") == "") continue;     // a path or an area: not one a run meets
                    var oid = RunRecords.ByHandle(db, r.EdgeHandle);
                    // A record whose edge is gone or erased is skipped, not counted.
                    if (oid.IsNull || oid.IsErased) continue;
                    var crv = tr.GetObject(oid, OpenMode.ForRead) as Curve;
                    KerbLine oline = crv == null ? null : KerbRun.LineOf(crv, mmPerU);
                    if (oline == null) continue;
                    // its width off its variant card
                    string okind; Dictionary<string, string> ovals = Db.VariantValsOf(other.ItemId, other.PickedKey, out okind);
                    var m = new MeetOther { Sort = sort, Line = oline, Name = other.ItemName ?? "" };
                    if (string.Equals(sort, "Wall", StringComparison.OrdinalIgnoreCase))
                    {
                        var wc = SiteRead.Wall(other.PickedKey, ovals);
                        m.BuiltOf = wc.BuiltOf; m.WidthMm = wc.T;
                    }
                    else if (string.Equals(sort, "Fence", StringComparison.OrdinalIgnoreCase))
                        m.WidthMm = FenceCard.Of(other.PickedKey, ovals).Post;
                    else
                        m.WidthMm = KerbSpec.Of(other.PickedKey, ovals).W.Value;       // a kerb or an edging: its kerb width
                    list.Add(m);
                }
            }
            catch (Exception ex) { Fault.Note("KerbRunParts — the other runs were not read for the meetings", ex); }
            return list;
        }

        private static KerbTally Part(RunPart p)
        {
            string code = null;
            // Any failure reading the code leaves it empty rather than stopping the count.
            try { var it = Db.BlockJobFirst(p.ItemId); if (it != null) code = VariantCode.Of(it, p.VariantKey); }
            catch { code = null; }
            return new KerbTally { ItemId = p.ItemId, VariantKey = p.VariantKey, Code = code ?? "" };
        }

        /// <summary>A fence along a path: its posts (swept to the gate openings), its infill panels (the cut
        /// ones counted apart), its rails, each gate part its own count, and its own bill with the gates'
        /// openings and the longest panel.</summary>
        private static KerbLaid LayFence(KerbLine line, KerbRule rule, KerbMember st, Dictionary<string, string> vals, List<KerbTally> extra)
        {
            var laid = new KerbLaid { LengthMm = line.Length };
            // The rule's own fence rows sit OVER the variant's values (FenceTab).
            vals = FenceTab.Over(vals, rule.Fence, rule.Way == "onwall");
            var fence = FenceCard.Of(st.VariantKey, vals);
            fence.OnWall = rule.Way == "onwall";      // the fence stands ON a wall
            // how the posts are fixed to the wall: "core" drilled into it, "side" at its side, else a base plate
            if (fence.OnWall && rule.Fence != null) fence.WallFix = rule.Fence.WallFix ?? "";
            if (fence.OnWall)
                laid.Notes.Add(fence.WallFix == "core" ? "on a wall: every post core drilled into it"
                    : fence.WallFix == "side" ? "on a wall: every post fixed to its side" : "on a wall: every post on a base plate");
            // With no spacing on the card, posts fall every 2500 mm. Example: 10 m straight gives
            // 4 bays and 5 posts.
            double sp = fence.Spacing > 0 ? fence.Spacing : 2500;
            // With no post size on the card, a 60 mm square post is drawn.
            double postD = fence.Post > 0 ? fence.Post : 60;
            var gates = new Dictionary<string, KeyValuePair<RunPart, int>>(StringComparer.Ordinal);
            var openings = new List<FenceGate>();
            RunPart gatePart = RunParts.PartOf(vals, GateMark);
            foreach (var h in rule.Hand)
            {
                var g = GateOf(h, gatePart);
                if (g == null) continue;
                double gw = GateWidthMm(g);
                if (gw > 0) openings.Add(new FenceGate { Chainage = h.Chainage, WidthMm = gw });
                else laid.Notes.Add("a gate with no width: its variant's size says none, so no panel is cut for it");
                if (g.Set)
                {
                    KeyValuePair<RunPart, int> rec;
                    // Gates are tallied per part value, so two hand gates of the same part give
                    // one row counting 2.
                    gates[g.Value] = gates.TryGetValue(g.Value, out rec)
                        ? new KeyValuePair<RunPart, int>(rec.Key, rec.Value + 1) : new KeyValuePair<RunPart, int>(g, 1);
                }
            }

            // The gate openings are passed so stations are swept around them. The last flag is the
            // inverse of LastCut, so a fence whose last panel is cut keeps that panel short.
            var stations = FenceStations.Of(line, sp, openings, !fence.LastCut);
            // each gate opening is drawn as a thin strip along its line
            foreach (var gseg in stations.Gates)
            {
                var g0 = gseg.Key[0]; var g1 = gseg.Key[1];
                var d = g1 - g0; double dn = d.Length;
                // A zero-length gate or panel segment has no direction to take a normal from, so
                // it is skipped rather than divided by zero.
                if (dn < 1e-6) continue;
                // This is a unit normal scaled to 5 mm, so a gate strip is drawn 10 mm deep,
                // centred on its line.
                var pn = new LayPt(-d.Y / dn * 5, d.X / dn * 5);
                laid.Pieces.Add(new KerbPiece { Poly = new List<LayPt> { g0 - pn, g1 - pn, g1 + pn, g0 + pn }, LengthMm = gseg.Value });
            }
            foreach (var sq in stations.Posts)
            {
                double h = postD / 2;
                laid.Pieces.Add(new KerbPiece { Poly = new List<LayPt> { new LayPt(sq.X - h, sq.Y - h), new LayPt(sq.X + h, sq.Y - h), new LayPt(sq.X + h, sq.Y + h), new LayPt(sq.X - h, sq.Y + h) } });
            }
            foreach (var seg in stations.Panels)
            {
                var a = seg.Key[0]; var b = seg.Key[1];
                var d = b - a; double dn = d.Length;
                if (dn < 1e-6) continue;
                var pn = new LayPt(-d.Y / dn * 10, d.X / dn * 10);      // a panel's drawn depth, centred on its line
                laid.Pieces.Add(new KerbPiece { Poly = new List<LayPt> { a - pn, b - pn, b + pn, a + pn }, LengthMm = seg.Value });
            }

            // The fence's own parts: its post row (one per station), its infill row (the cut panels counted
            // apart), each gate part its own count, and its rails by length.
            int openCount = rule.Hand.Count(h => IsGate(h));
            var fenceTally = RunParts.FenceOf(vals, stations, openCount);
            var postPart = RunParts.PartOf(vals, "post");
            var infillPart = RunParts.PartOf(vals, "infill");
            var railPart = RunParts.PartOf(vals, "rail");
            if (postPart.Set) { var t = Part(postPart); t.Whole = stations.Posts.Count; extra.Add(t); }
            if (infillPart.Set)
            {
                var t = Part(infillPart);
                // The whole panels are all panels less the cut ones, floored at zero so a cut
                // count larger than the total never gives a negative whole.
                t.Whole = Math.Max(0, fenceTally.Panels - fenceTally.CutPanels); t.Cut = fenceTally.CutPanels;
                extra.Add(t);
            }
            foreach (var gp in gates.Values) { var t = Part(gp.Key); t.Whole = gp.Value; extra.Add(t); }
            if (railPart.Set && fenceTally.RailsMm > 0)
            {
                var t = Part(railPart);
                t.LengthMm = fenceTally.RailsMm; extra.Add(t);
            }
            laid.Notes.Add(RunParts.FenceWords(fenceTally));

            laid.Bill = fence.Bill(stations.Stretches);
            if (stations.GatesMm > 0)
                laid.Bill.Add(new SiteBillLine { Key = "_less", Words = "gates' openings", Unit = "m", Qty = stations.GatesMm / 1000 });
            // the longest drawn panel in metres
            double panelMax = stations.Panels.Count == 0 ? 0 : stations.Panels.Max(pn => pn.Value);
            if (panelMax > 0) laid.Bill.Add(new SiteBillLine { Key = "_panelmax", Words = "longest panel", Unit = "m", Qty = panelMax / 1000 });
            return laid;
        }

        /// <summary>Does this hand piece name a fence gate (the "gate" part or "gate:&lt;item&gt;:&lt;variant&gt;")?</summary>
        internal static bool IsGate(KerbHandPiece h)
        {
            return h != null && (h.VariantKey == GateMark || (h.VariantKey ?? "").StartsWith("gate:", StringComparison.Ordinal));
        }

        /// <summary>A hand gate's own part when it names one, else the run's chosen gate; null for a piece that is no gate.</summary>
        internal static RunPart GateOf(KerbHandPiece h, RunPart gatePart)
        {
            if (!IsGate(h)) return null;
            string key = h.VariantKey ?? "";
            // A key longer than "gate:" carries its own item and variant after the colon; a bare
            // "gate" falls back to the run's chosen gate part.
            if (key.Length > GateMark.Length + 1) return RunPart.Parse(GateMark, key.Substring(GateMark.Length + 1));
            // With no chosen gate part the role alone is returned. Such a part is not set, so its
            // width reads 0 and it adds no gate count.
            return gatePart ?? new RunPart { Role = GateMark };
        }

        /// <summary>A gate's clear opening width (mm): its own variant's "gate_w", else its item's own size.</summary>
        internal static double GateWidthMm(RunPart gate)
        {
            if (gate == null || !gate.Set) return 0;
            try
            {
                string kind; var vals = Db.VariantValsOf(gate.ItemId, gate.VariantKey, out kind);
                double w = KerbVals.Num(vals, "gate_w");
                // A NaN or non-positive gate_w falls through to the item's size, and its first
                // dimension is used when positive.
                if (!double.IsNaN(w) && w > 0) return w;
                double a, b;
                return Db.SizeOfVariant(gate.ItemId, gate.VariantKey, out a, out b) && a > 0 ? a : 0;
            }
            catch (Exception ex) { Fault.Note("KerbRunParts — a gate's width was not read", ex); return 0; }
        }

        /// <summary>A wall along a path: laid as one whole piece along the path, then its site rows (coping or
        /// seat top by length, cladding by face area), its site bill and its notes.</summary>
        private static KerbLaid LayWall(KerbLine line, KerbRule rule, KerbMember st, Dictionary<string, string> vals, List<KerbTally> extra)
        {
            // The wall's own card gives its thickness (else the member's width); the run is laid as a single
            // unjointed piece along the whole path.
            var card = SiteRead.Wall(st.VariantKey, vals);
            double t = card.T > 0 ? card.T : st.Spec.W.Value;
            var spec = KerbSpec.Of(st.VariantKey, vals);
            spec.W = new KerbNum(t, "variant");
            // A piece length of 1e9 mm keeps the whole path as one unjointed piece, and the zero
            // joint leaves no gaps to subtract. Example: a 12 m open wall lays as a single piece
            // of 12000 mm.
            spec.L = new KerbNum(1e9, "start");
            spec.Joint = new KerbNum(0, "start");
            // The curve joint is pushed just as far so a curved wall is never broken where its
            // plan bends.
            spec.CurveJoint = new KerbNum(1e9, "start");
            var member = new KerbMember { VariantKey = st.VariantKey, VariantId = st.VariantId, Code = st.Code, Spec = spec };
            var fam = new KerbFamily { Members = { member }, Application = spec.Application, Section = spec.Section };
            var opts = rule.Options();
            opts.CurvesWhole = true;                  // its plan is a drawn curve — never cut into straight bits
            var laid = KerbLayout.Lay(line, fam, opts);
            // Clearing the member leaves every piece unattributed, so no count keyed on a member
            // picks these pieces up as blocks.
            foreach (var p in laid.Pieces) p.Member = null;           // one piece list, not a mix of two members
            double len = laid.LengthMm;
            // Each open end adds a face of thickness times face height, so both ends give
            // 2·T·FaceH. Example: T 215 and FaceH 900 give 387000 mm², and each cladding side
            // takes half of it when its ends are clad.
            double deck = line.Closed ? 0 : 2 * card.T * card.FaceH;  // the two end faces of an open wall

            // The site rows, each by the run's length.
            if (!card.Seat && card.CopingPart.Set)
            {
                var t0 = Part(card.CopingPart); t0.LengthMm = len; extra.Add(t0);
            }
            if (card.Seat && card.SeatTop.Set)
            {
                var t1 = Part(card.SeatTop); t1.LengthMm = len; extra.Add(t1);
            }
            if (card.CladA.Set)
            {
                // Face A's area is the run length times its own face height, plus its half of the
                // end faces. Example: 12000 × 900 + 193500 = 10993500 mm².
                var t2 = Part(card.CladA); t2.AreaMm2 = len * card.FaceAH + (card.EndsClad ? deck / 2 : 0); extra.Add(t2);
            }
            if (card.CladB.Set)
            {
                var t3 = Part(card.CladB); t3.AreaMm2 = len * card.FaceBH + (card.EndsClad ? deck / 2 : 0); extra.Add(t3);
            }
            laid.Bill = card.Bill(len, line.Closed, SiteRead.PartWords);
            // The note counts the lines the bill writes under its row.
            laid.Notes.Add((SiteBill.RowLines(SiteBill.Text(laid.Bill)).Count) + " lines under its row · " + card.Summary);
            if (card.Retaining) laid.Notes.Add("Have an engineer size it: the suite draws and counts a retaining wall, never sizes it.");
            return laid;
        }
    }
}
