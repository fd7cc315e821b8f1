using System;
using System.Collections.Generic;
using System.Globalization;

// Row combing: one way laid down.
namespace LandscapeSuite.Annotation.Tidy {
    internal static partial class TE {
        // Lays one way to comb a row group: each member in `ord` (its order along the row) takes
        // the side `per[m]` of the row, its leader running out square to the row along
        // (rdx, rdy) past its own target, its bubble landing to the side `stag[m]` where the
        // combing runs across (null: the preferred side); the whole trial is then scored as
        // CombBetter reads it. Null where a leader would fold back or run through its own bubble.
        // Touches no shared state, so ways can be laid in parallel.
        static CombTry LayComb(Ctx c, List<TTag> tags, List<int> ord, int[] per, int[] stag,
                               double rdx, double rdy, double ux, double uy) {
            var trial = new List<TTag>(tags);
            double reachBase = c.Stub > 0 ? c.Stub : c.Landing;
            var name = new System.Text.StringBuilder();
            for (int m = 0; m < ord.Count; m++) {
                int i = ord[m];
                TTag t = tags[i];
                if (t.Anchor == null) return null;
                int side = per[m] >= 0 ? 1 : -1;
                double dx = side * rdx, dy = side * rdy;
                double dist = ExitAlong(t, dx, dy) + reachBase;
                int land = rdx == 0 ? (stag != null ? (stag[m] >= 0 ? 1 : -1) : (c.Pref != 0 ? c.Pref : 1)) : side;
                var h = new Head { Mode = "bend", Fixed = true, Side = land, Land = c.Landing, Stacked = true };
                Asm a = Assemble(c, t.Anchor.X + dx * dist, t.Anchor.Y + dy * dist, t.Anchor, h);
                if (a.Fold || a.Self) return null;
                TTag u = t.Clone();
                u.X = a.B.X; u.Y = a.B.Y; u.Side = a.S; u.Land = a.Land; u.Bend = a.K;
                u.Leader = new List<Pt>(new Pt[] { a.E, a.K, a.A });
                u.How = t.How + "; combed along its row";
                trial[i] = u;
                name.Append(side > 0 ? '+' : '-');
                if (stag != null) name.Append(stag[m] >= 0 ? 'r' : 'l');
            }
            var ct = new CombTry { Trial = trial, Name = name.ToString() };
            List<int> near = NearOf(c, tags, trial, ord);
            RedPairs(c, trial, near, out ct.Red, out ct.Pairs);
            foreach (int i in ord) {
                TTag u = trial[i];
                ct.Look += LookOf(c, u);
                ct.Areas += AreasOf(c, u);
                if (PastTo(c, u)) ct.Amber++;
                if (Straight(u, rdx, rdy)) ct.Neat++;
                ct.Len += G.PolyLen(u.Leader);
            }
            return ct;
        }
    }
}
