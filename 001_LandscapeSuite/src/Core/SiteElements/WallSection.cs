/*
 * Builds a wall's cross-section from a WallCard as a list of role-tagged outlines, plus a one-line
 * text summary of the same card. Of stacks parts upward from a footing below the base line to the
 * full height. It then adds the seat or coping, damp-proof rows and a ground line each side. A
 * retaining wall also gets soil, fill, membrane, a drain ring and a weep line on its retained
 * side. Both methods return an empty result for a null card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
namespace LandscapeSuite.Core.SiteElements {
// THE SECTION. One height × width picture: footing, body, cladding, coping or seat,
// a precast coping outline when there is one, DPC rows, the ground each side, and
// the soil on a retained side. Geometry only — drawing brings the lines.
public sealed class SectionPart {
    public string Role = "";                 // footing | body | clad | seat | coping | dpc | dpcbricks | basedpc | ground | soil | fill | membrane | drain | weep
    public System.Collections.Generic.List<LayPt> Pts = new System.Collections.Generic.List<LayPt>();
    /// <summary>
    /// False makes an open polyline, as used for the dpc, ground, membrane and weep lines.
    /// </summary>
    public bool Closed = true;
    public SectionPart(string role, bool closed, params LayPt[] pts) { Role = role; Closed = closed; Pts.AddRange(pts); }
}
public static class WallSection {
    public const double CladT = 20;          // cladding thickness
    public const double GroundPast = 400;
    /// <summary>
    /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), giving an axis-aligned rectangle.
    /// </summary>
    static SectionPart Box(string role, double x0, double y0, double x1, double y1) =>
        new SectionPart(role, true, new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1));
    public static System.Collections.Generic.List<SectionPart> Of(WallCard w) {
        var P = new System.Collections.Generic.List<SectionPart>();
        if (w == null) return P;
        // done is where the body stops and the seat or coping starts: H 900 with TopT 100 gives a
        // body top at 800.
        double t = Math.Max(1, w.T), H = Math.Max(1, w.H), top = w.TopT, done = H - top;
        // The body starts 150 below the ground line at y 0, and the footing hangs below that.
        double yBase = -150;
        double fw = Math.Max(t, w.FootingW), fd = Math.Max(1, w.FootingD);
        bool retL = w.Retains == "a", retR = w.Retains == "b";
        // Centres the footing under the body: t 215 and FootingW 600 give fx -192.5, so the
        // footing spans -192.5 to 407.5.
        double fx = t / 2 - fw / 2;
        P.Add(Box("footing", fx, yBase - fd, fx + fw, yBase));
        P.Add(Box("body", 0, yBase, t, done));
        if (w.CladA.Set) P.Add(Box("clad", -CladT, 0, 0, done));
        if (w.CladB.Set) P.Add(Box("clad", t, 0, t + CladT, done));
        // The seat overhangs each face by CladT, plus another CladT on a clad side: t 100 with
        // only side A clad spans -40 to 120.
        if (w.Seat) { if (w.SeatTop.Set) P.Add(Box("seat", -CladT * (w.CladA.Set ? 1 : 0) - CladT, done, t + CladT * (w.CladB.Set ? 1 : 0) + CladT, H)); }
        else if (w.CopingPart.Set && top > 0) {
            // Without a spec the coping is a centred box, CladT-free, defaulting to t + 50 wide.
            var spec = w.Coping?.Spec;
            if (spec != null) {
                double cw = spec.W;
                double dx = t / 2 - cw / 2;
                // Shifts the spec outline so it is centred on the wall and sits on done.
                var outline = LandscapeSuite.Core.Kerbs.CopingSection.Outline(spec).Select(p => new LayPt(p.X + dx, p.Y + done)).ToList();
                // An outline with fewer than three points adds no coping.
                if (outline.Count >= 3) { var sp = new SectionPart("coping", true); sp.Pts.AddRange(outline); P.Add(sp); }
            } else { double cw = w.Coping != null && w.Coping.W > 0 ? w.Coping.W : t + 50; P.Add(Box("coping", t / 2 - cw / 2, done, t / 2 + cw / 2, H)); }
        }
        // The DPC runs 5 below done and 5 past each body face; a seat with no top thickness gets
        // none.
        if (w.Dpc) { if (top > 0 || !w.Seat) P.Add(new SectionPart("dpc", false, new LayPt(-5, done - 5), new LayPt(t + 5, done - 5))); }
        // Two 75-high brick courses fill 0 to 150.
        if (w.BaseKind == "bricks") { P.Add(Box("dpcbricks", 0, 0, t, 75)); P.Add(Box("dpcbricks", 0, 75, t, 150)); }
        else if (w.BaseKind == "sheet") P.Add(new SectionPart("basedpc", false, new LayPt(-(w.CladA.Set ? CladT : 0) - 5, 150), new LayPt(t + (w.CladB.Set ? CladT : 0) + 5, 150)));
        double soilH = w.SoilH;
        double yL = retL ? soilH : 0, yR = retR ? soilH : 0;
        double xL = -(w.CladA.Set ? CladT : 0), xR = t + (w.CladB.Set ? CladT : 0);
        P.Add(new SectionPart("ground", false, new LayPt(xL - GroundPast, yL), new LayPt(xL, yL)));
        if (!retR) P.Add(new SectionPart("ground", false, new LayPt(xR, yR), new LayPt(xR + GroundPast, yR)));
        // A left ground line always starts below x 0, so a retained left side loses it.
        if (retL) P.RemoveAll(p => p.Role == "ground" && p.Pts[0].X < 0);
        if (w.Retaining && soilH > 0) {
            bool R = retR;
            // d points away from the wall on the retained side.
            double x0 = R ? xR : xL, d = R ? +1 : -1;
            // Soil starts 300 out and runs to at least 700, or 300 + FootingW if that is wider.
            double soilD = 300, soilOut = soilD + Math.Max(GroundPast, w.FootingW);
            P.Add(new SectionPart("soil", true, new LayPt(x0 + d * soilD, yBase), new LayPt(x0 + d * soilOut, yBase), new LayPt(x0 + d * soilOut, soilH), new LayPt(x0 + d * soilD, soilH)));
            if (w.Drain || w.Membrane) P.Add(new SectionPart("fill", true, new LayPt(x0, yBase), new LayPt(x0 + d * soilD, yBase), new LayPt(x0 + d * soilD, soilH), new LayPt(x0, soilH)));
            if (w.Membrane) P.Add(new SectionPart("membrane", false, new LayPt(x0 + d * 3, yBase), new LayPt(x0 + d * 3, soilH)));
            if (w.Drain) {
                var at = new LayPt(x0 + d * 90, yBase + 50 + 10);
                var ring = new SectionPart("drain", true);
                // Sixteen points at 22.5° steps make a ring of radius 50, centred 90 out and 60
                // above yBase.
                for (int a = 0; a < 16; a++) { double th = a * Math.PI / 8; ring.Pts.Add(new LayPt(at.X + Math.Cos(th) * 100 / 2, at.Y + Math.Sin(th) * 100 / 2)); }
                P.Add(ring);
            }
            // The weep sits 10 higher at the retained face and 75 at the open face.
            if (w.Weeps) { double yW = 75; P.Add(new SectionPart("weep", false, new LayPt(xL, yW + (R ? 0 : 10)), new LayPt(xR, yW + (R ? 10 : 0)))); }
        }
        return P;
    }
    public static string Words(WallCard w, string copingCode) {
        if (w == null) return "";
        string s = SiteVals.Word(WallVals.Builds, WallVals.BuildWords, w.BuiltOf) + " " + MadeUnits.Box(w.T) + " · " + MadeUnits.Words(w.H) + " high";
        // The coping overhang appears only when a positive coping width is set.
        if (w.Seat) s += " · seat " + (w.SeatTop.Set ? "top" : "(no top yet)");
        else if (w.CopingPart.Set) s += " · coping " + (string.IsNullOrEmpty(copingCode) ? "" : copingCode + " ") + (w.Coping != null && w.Coping.W > 0 ? MadeUnits.Box(w.Coping.Overhang) + " over each side" : "");
        if (w.Dpc) s += " · DPC";
        return s;
    }
}
}
