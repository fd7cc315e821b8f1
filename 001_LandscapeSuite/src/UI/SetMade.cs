using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Landscape Suite v0.17.0 — Set Up Key Plan.
    ///
    /// Paper, scale and frame of the key plan, the small sheet's parts, the words for
    /// pending changes and re-cuts, and the title pieces between "plan" and "cut".
    /// </summary>
    public static class SetMade
    {
        public const int SmallW = 600, SmallH = 420;     // the small window (samples)
        public const int CutW = 900, CutH = 640;          // the large window (every cut)
        public static readonly string[] Papers = { "A0", "A1", "A2", "A3" };
        public static readonly double[][] Frames = { new[] { 1075.0, 735.0 }, new[] { 760.0, 520.0 }, new[] { 537.0, 368.0 }, new[] { 380.0, 260.0 } };
        public static readonly int[] Scales = { 100, 150, 200, 250, 500, 1000 };

        /// <summary>The footer's words for pending work — the count first, then a few of the
        /// changes themselves, so the eye needs no scroll to see what Save will write.</summary>
        public static string FootWords(IList<string> changes, string idle)
        {
            if (changes == null || changes.Count == 0) return idle ?? "Nothing changed";
            var names = changes.Take(4).ToList();
            // Four changes at most are named. The rest are counted, so 6 changes show four names
            // and then "· +2".
            return changes.Count + (changes.Count == 1 ? " change waits" : " changes wait") + " for Save · "
                + string.Join(" · ", names.ToArray()) + (changes.Count > 4 ? " · +" + (changes.Count - 4) : "");
        }
        public static readonly double[][] Sheets = { new[] { 1189.0, 841.0 }, new[] { 841.0, 594.0 }, new[] { 594.0, 420.0 }, new[] { 420.0, 297.0 } };

        /// <summary>Write a paper name and the size of its frame.  When the paper gives no
        /// size, the frame only turns to the asked direction.  A scale above zero is kept.
        /// </summary>
        public static void SetPaper(SheetSet.KeyPlan k, string paper, bool portrait, double scale)
        {
            string err;
            var size = PaperFrame.Of(paper, portrait, out err);
            if (size != null)
            {
                k.Paper = paper;                       // the sheet's physical size
                k.FrameW = size[0];                    // the pieces lay to the measured frame
                k.FrameH = size[1];
            }
            else if (portrait != (k.FrameH > k.FrameW))
            {
                var half = k.FrameW;                   // same paper turned: swap the frame
                k.FrameW = k.FrameH;
                k.FrameH = half;
            }
            if (scale > 0) k.Scale = scale;
        }

        /// <summary>An independent plan for Cancel and for the large window's working copy.</summary>
        public static SheetSet.KeyPlan CopyKeyPlan(SheetSet.KeyPlan k)
        {
            return SheetSet.Copy(k);
        }

        public static bool Portrait(SheetSet.KeyPlan k) { return k != null && k.FrameH > k.FrameW; }
        public static string Ground(SheetSet.KeyPlan k)
        {
            return k == null
                ? "" : (k.FrameW * k.Scale / 1000.0).ToString("0.0") + " × " + (k.FrameH * k.Scale / 1000.0).ToString("0.0") + " m of ground";
        }
        public static string PaperMmWords(double scale) { return SetUpOnce.PaperMm(scale, "m", 1000.0); }

        /// <summary>What the small sheet shows: the sheet's edge and every frame that lays
        /// there, exactly as the plan will be drawn — named and numbered the same way.</summary>
        public static double[] SheetParts(SheetSet.KeyPlan k)
        {
            if (k == null) return new double[10];
            bool port = Portrait(k);
            int ai = Array.IndexOf(Papers, k.Paper);
            // The frame is held to at least 1 so that a zero or negative frame still gives a
            // drawable preview.
            double frw = Math.Max(1, k.FrameW), frh = Math.Max(1, k.FrameH);
            double sw, sh;
            if (ai >= 0) { sw = port ? Sheets[ai][1] : Sheets[ai][0]; sh = port ? Sheets[ai][0] : Sheets[ai][1]; }
            else { sw = frw + 114; sh = frh + 106; }
            // A frame larger than its named sheet still fits with at least 20 across and 10 down
            // to spare, so fw and fb stay non-negative.
            if (sw < frw + 20) sw = frw + 20;
            if (sh < frh + 10) sh = frh + 10;
            // The margin is a quarter of the spare width, capped at 20, and the frame sits
            // vertically centred. An A3 landscape sheet (420 × 297) with a 380 × 260 frame gives
            // fm = 10 and fb = 18.5.
            double fm = Math.Min(20, (sw - frw) / 4.0), fb = (sh - frh) / 2.0;
            // The side block starts 5 past the frame's right edge and fills the rest, less the
            // same margin. With A3, fx = 395 and fw = 15. It never goes negative.
            double fx = fm + frw + 5, fw = Math.Max(0, sw - fm - fx);
            // Ten values in order: sheet width and height, frame margin, bottom offset, frame
            // width and height, side block x, its bottom, its width and its height.
            return new[] { sw, sh, fm, fb, frw, frh, fx, fb, fw, frh };
        }

        /// <summary>
        /// Where the site lies on SHEET ONE — the whole site, uncut, before any frame —
        /// in that sheet's own first-frame axes (held centre, first frame's spin), which is
        /// exactly where the drawing puts it.
        /// </summary>
        public static List<double[]> GroundOnSheet1(SheetSet.KeyPlan k, out List<double[]> outline)
        {
            outline = new List<double[]>();
            // A zero or negative scale would divide by zero in toAxes, so no result is given.
            if (k == null || k.Scale <= 0) return null;
            var fs = SheetSet.Frames(k);
            if (fs.Count == 0) return null;
            // The sheet-one frame is the lowest I, whatever order Frames returns them in.
            var f0 = fs.OrderBy(x => x.I).First();
            // The spin is the negative of the first frame's angle, so rotating by it turns the
            // site into that frame's axes. Dividing by the scale turns ground units into sheet
            // units.
            double spin = -f0.A * Math.PI / 180.0, ca = Math.Cos(spin), sa = Math.Sin(spin), s = k.Scale;
            Func<double, double, double[]> toAxes = (x, y) => {
                double dx = x - f0.Cx, dy = y - f0.Cy;
                return new[] { (dx * ca - dy * sa) / s, (dx * sa + dy * ca) / s };
            };
            if (k.Site != null) foreach (var p in k.Site) outline.Add(toAxes(p[0], p[1]));
            var poly = new List<double[]>();
            if (k.Pic != null) foreach (var p in k.Pic)
            {
                // Segments with fewer than four numbers cannot give two end points and are
                // dropped.
                if (p == null || p.Length < 4) continue;
                var a = toAxes(p[0], p[1]); var b = toAxes(p[2], p[3]);
                poly.Add(new[] { a[0], a[1], b[0], b[1] });
            }
            return poly;
        }

        /// <summary>The small page's word when no cut is made yet.</summary>
        public static string EmptySheetWords(bool cut)
        {
            return cut ? "The site is not read yet · How the Site Is Cut ▸ Fit to the Site reads it, then its ground shows here"
                       : "Not cut yet · How the Site Is Cut lays the pieces";
        }

        /// <summary>LIVE GROUND: what one more earlier change says now, before anyone SAVES.</summary>
        public static string RecutWords(int before, int after, int lose)
        {
            if (before == after) return "The cut stays " + before + " pieces at this paper and scale";
            return "A change here cuts the site again: " + before + " pieces → " + after + " pieces"
                + (lose > 0 ? " · " + lose + (lose == 1 ? " sheet loses its piece and goes to Needs a Look" : " sheets lose their piece and go to Needs a Look") : "");
        }
        public static SheetSet.KeyPlan Refit(SheetSet.KeyPlan k)
        {
            SheetSet.KeyPlan t = CopyKeyPlan(k);
            // Fitting needs at least three site points. If the fit is refused, a fresh copy of the
            // untouched plan comes back, so the caller never gets a half-fitted plan.
            if (t.Site != null && t.Site.Count >= 3 && SheetSet.FitToSite(t, new List<double[]>(t.Site), 1.0).Refused != null)
                return CopyKeyPlan(k);
            return t;
        }
        public static string WordsBetween(List<SheetSet.Seg> words)
        {
            int ip, ic;
            if (!ThreeParts(words, out ip, out ic)) return null;
            var sb = new StringBuilder();
            for (int i = ip + 1; i < ic; i++) if (words[i].K == "text") sb.Append(words[i].V);
            // The dots become spaces and the ends are trimmed. Only one pass of double-space
            // collapsing is done, so longer runs can still leave double spaces.
            return sb.ToString().Replace("·", " ").Trim().Replace("  ", " ");
        }
        public static bool ThreeParts(List<SheetSet.Seg> words, out int ip, out int ic)
        {
            ip = -1; ic = -1;
            if (words == null) return false;
            for (int i = 0; i < words.Count; i++)
            {
                if (words[i].K == "plan" && ip < 0) ip = i;
                if (words[i].K == "cut") ic = i;
            }
            // The first "plan" and the last "cut" bound the title. A "cut" before the "plan", or
            // none at all, means there is no title to edit.
            if (ip < 0 || ic <= ip) return false;                 // the tab owned just these
            // Anything other than plain text between them marks the words as custom, and
            // WordsBetween and WithTitle leave them alone.
            for (int i = ip + 1; i < ic; i++) if (words[i].K != "text") return false;   // and nothing else
            return true;
        }
        public static List<SheetSet.Seg> WithTitle(List<SheetSet.Seg> words, string between, string style)
        {
            int ip, ic;
            // Each segment is copied field by field, so changing num.F below does not change the
            // caller's list.
            var fresh = words.Select(s => new SheetSet.Seg { K = s.K, V = s.V, F = s.F, Scope = s.Scope, Pad = s.Pad, Per = s.Per, Opt = s.Opt, From = s.From }).ToList();
            if (!ThreeParts(fresh, out ip, out ic)) return fresh;      // custom words: untouched
            var mid = new List<SheetSet.Seg>();
            // A space each side, so a field written in is not stuck to "KEY PLAN" and
            // "CUT" — the number then starts a third word instead of gluing "-012" on. Empty adds none.
            string between0 = (between ?? "").Trim();
            mid.Add(new SheetSet.Seg { K = "text", V = between0.Length > 0 ? " " + between0 + " " : " " });
            var num = fresh[ic];
            // Style "1" numbers the pieces. Any other value gives codes, which matches
            // PieceStyle's "A1" default.
            num.F = style == "1" ? "number" : "code";
            var outv = new List<SheetSet.Seg>();
            // Everything from the "plan" up to the "cut" is replaced by one text segment. Segments
            // before and after are kept in place.
            outv.AddRange(fresh.Take(ip + 1));
            outv.AddRange(mid);
            outv.Add(num);
            outv.AddRange(fresh.Skip(ic + 1));
            return outv;
        }
        public static string PieceStyle(List<SheetSet.Seg> words)
        {
            var cut = words == null ? null : words.FirstOrDefault(s => s.K == "cut");
            return cut != null && cut.F == "number" ? "1" : "A1";
        }
    }

    internal static class SetMadeFrames
    {
        /// <summary>The plan's pieces, so the window can draw them a set of steps from the dialog.</summary>
        internal static void Follow(SheetSet.KeyPlan k)
        {
            Follow(k, false, null);
        }
        /// <summary>
        /// The plan re-settles at once: its pieces redraw and its record saves.
        /// - <c>first</c>: draw even when nothing has been drawn yet — a sheet set begun just
        ///   now should hold its plan at once
        /// - <c>done</c>: runs when the settling is done — draw, save — with the
        ///   error text or null. A "draw it" the user asked for is not complete until its
        ///   pieces are on the sheet. It always runs, error or not.
        /// </summary>
        internal static void Follow(SheetSet.KeyPlan k, bool first, Action<string> done)
        {
            // An undrawn plan is only drawn when first is set. Otherwise the call returns without
            // running done.
            if (k == null || (!k.Drawn && !first)) return;
            // A path layout cannot be cut from fewer than two points, so done gets the reason and
            // nothing is drawn.
            if (k.Mode == "path" && k.Path.Count < 2)
            {
                if (done != null) done("Along a Path has no path picked yet");
                return;
            }
            try
            {
                ActCommands.Run("LSKEYPLANDRAW", () =>
                {
                    string msg;
                    try { msg = KeyPlanDraw.Draw(k); }
                    catch (Exception ex) { Fault.Note("SetMade.Frames.Follow — the pieces were not drawn", ex); msg = ex.Message; }
                    // The plan is saved and the stale flag cleared only after a successful draw. A
                    // failed draw leaves the saved record as it was.
                    if (msg == null)
                    {
                        try { Db.SetSetting("pj_keyplan_stale", ""); } catch { }
                        SheetSet.SaveKeyPlan(k);
                    }
                    // A failing callback is swallowed so that it cannot be reported as a draw
                    // fault.
                    if (done != null) { try { done(msg); } catch { } }
                });
            }
            catch (Exception ex)
            {
                Fault.Note("SetMade.Frames.Follow", ex);
                if (done != null) { try { done(ex.Message); } catch { } }
            }
        }
    }
}
